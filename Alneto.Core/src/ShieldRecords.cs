/*
 * Records for shield status and single block events; IsOn treats On and BlockDiskOnly as on, and a
 * null Mode as off.
 */
namespace Alneto.Core;

public sealed record ShieldStatus(
    ShieldMode? Mode,
    IReadOnlyList<string> ProtectedFolders,
    IReadOnlyList<string> AllowedApps,
    string? Error)
{
    public bool IsOn => Mode is ShieldMode.On or ShieldMode.BlockDiskOnly;
}

public sealed record ShieldBlock(DateTimeOffset Time, bool Blocked, string Program, string Target);
