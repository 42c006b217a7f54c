/*
 * Lists every feature the gate can decide on, each with an id, a display name, a description and
 * whether a license is needed; Find looks one up by its id.
 */
namespace Alneto.Core;

/// <summary>A feature the gate knows: Pro ones need a license, the rest are always free.</summary>
public sealed record FeatureInfo(string Id, string Name, string Description, bool RequiresLicense);

/// <summary>Every feature, free and Pro, that <see cref="FeatureGate"/> decides on.</summary>
public static class FeatureCatalog
{
    /// <summary>
    /// Three entries, whose ids come from Features, require a license, and the six with literal ids
    /// are free.
    /// </summary>
    public static IReadOnlyList<FeatureInfo> All { get; } =
    [
        new(Features.Ai, "AI explanations", "Plain-language explanations of a scan's findings.", true),
        new(Features.Watch, "behaviour watch", "Watches processes and file activity for suspicious behaviour.", true),
        new(Features.Reports, "reports", "Markdown and HTML reports of a scan.", true),
        new("scan", "scanning", "The security check, Defender threats and scans.", false),
        new("quarantine", "quarantine", "Moves a file into the quarantine and restores it.", false),
        new("fixes", "fixes", "Removes flagged startup entries.", false),
        new("undo", "undo", "Puts back any change ALNETO made.", false),
        new("audit", "the audit log", "The tamper-evident record of every action.", false),
        new("updates", "updates", "Checks for and downloads signed ALNETO updates.", false),
    ];

    /// <summary>
    /// Ids match case-insensitively, so "SCAN" finds the scan entry; an unknown id gives null.
    /// </summary>
    public static FeatureInfo? Find(string id) =>
        All.FirstOrDefault(f => f.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
