namespace Alneto.Core;

/// <summary>
/// One change ALNETO has made to this PC, with enough detail to put it back: what was changed
/// (hive, sub key, value name or path), the value it held before (<see cref="OriginalData"/>/
/// <see cref="OriginalKind"/>), an optional backup file and whether it is still applied.
/// </summary>
public sealed record ChangeRecord(
    string Id,
    DateTimeOffset Time,
    RemediationKind Kind,
    string Title,
    string? Hive,
    string? SubKey,
    string? Name,
    string? Path,
    string? OriginalData,
    string? OriginalKind,
    string? BackupFile,
    ChangeStatus Status,
    string? Note);

/// <summary>The current data and kind of a registry value ALNETO is about to change.</summary>
public sealed record RegistryValueSnapshot(string Data, string Kind);
