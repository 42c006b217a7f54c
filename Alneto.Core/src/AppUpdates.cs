namespace Alneto.Core;

/// <summary>An app on this machine with an update available through winget.</summary>
public sealed record AppUpdate(
    string Name,
    string Id,
    string Installed,
    string Available,
    string Source,
    bool SecuritySensitive)
{
    /// <summary>The exact command for this one app.</summary>
    public string Command => $"winget upgrade --id {Id} --exact";
}

public sealed record AppUpdateResult(bool Ok, IReadOnlyList<AppUpdate> Updates, string Message);
