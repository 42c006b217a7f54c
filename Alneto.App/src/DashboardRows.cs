/*
 * Declares immutable positional records whose fields are mostly preformatted text, with
 * value-based equality. Some also keep a typed value beside that text.
 */
using Alneto.Core;

namespace Alneto.App;

public sealed record VpnServerRow(
    string Name,
    string Endpoint,
    string Speed,
    string InUse);

public sealed record TrackerRow(
    string Company,
    string Domain,
    string Category,
    int Times,
    string LastSeen,
    string Status);

public sealed record WebSettingRow(
    WebSettingId Id,
    string Name,
    string Now,
    string Description,
    bool CanEnable);

/// <summary>
/// FullPath defaults to an empty string, so callers can omit it.
/// </summary>
public sealed record DownloadRow(string When, string File, string Source, string Result, string Detail, string FullPath = "");

public sealed record ThreatRow(
    string Name,
    string Severity,
    string State,
    string Items);

/// <summary>
/// Item defaults to null when no StartupItem is supplied.
/// </summary>
public sealed record StartupRow(
    string Source,
    string Name,
    string Command,
    string Flags,
    StartupItem? Item = null);
