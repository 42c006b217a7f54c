using System.Net.NetworkInformation;

namespace Alneto.Core;

/// <summary>One toggleable web-protection setting.</summary>
public sealed record WebSettingState(
    WebSettingId Id,
    string Name,
    string Description,
    string? Raw,
    bool? IsOn,
    string Display,
    bool ManagedByPolicy);

/// <summary>One applied change, with the value it replaced.</summary>
public sealed record WebChangeRecord(
    string Id,
    DateTimeOffset Time,
    WebChangeKind Kind,
    string Title,
    string Target,
    string? Original,
    string? Applied,
    ChangeStatus Status,
    string? Note);

/// <summary>State of the ad/tracker blocklist.</summary>
public sealed record BlocklistStatus(bool Active, int Count, string? Source, DateTimeOffset? Updated, string Id);
