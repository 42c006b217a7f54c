namespace Alneto.App;

/// <summary>
/// A row in the feature table.
/// </summary>
/// <param name="Name">The feature name.</param>
/// <param name="Tier">The tier the feature belongs to.</param>
/// <param name="Availability">How available the feature is in this build.</param>
/// <param name="Description">A plain-language description of the feature.</param>
public sealed record FeatureRow(string Name, string Tier, string Availability, string Description);

/// <summary>
/// A row on the Changes tab.
/// </summary>
/// <param name="Id">The change record's id.</param>
/// <param name="When">When the change was made.</param>
/// <param name="What">A short note about the change.</param>
/// <param name="Status">The change status.</param>
/// <param name="Note">The change record's note.</param>
/// <param name="Source">The channel tag the row was read from; defaults to
/// <c>fix</c>.</param>
public sealed record ChangeRow(string Id, string When, string What, string Status, string Note, string Source = "fix");

/// <summary>
/// A row in the Network Activity panel.
/// </summary>
/// <param name="Process">The process owning the connection.</param>
/// <param name="Pid">The process identifier.</param>
/// <param name="Remote">The remote endpoint of the connection.</param>
/// <param name="Flags">Signal flags attached to the connection.</param>
public sealed record ConnectionRow(string Process, int Pid, string Remote, string Flags);

/// <summary>
/// A row in the behaviour watch's alert list.
/// </summary>
/// <param name="Severity">The alert severity.</param>
/// <param name="Rule">The rule identifier raising the alert.</param>
/// <param name="Description">A plain-language description of the
/// alert.</param>
/// <param name="Pid">The process identifier involved in the alert.</param>
/// <param name="Process">The process name involved in the alert.</param>
public sealed record AlertRow(string Severity, string Rule, string Description, int Pid, string Process);

/// <summary>
/// A row in the quarantine vault index.
/// </summary>
/// <param name="Id">The quarantine record identifier.</param>
/// <param name="OriginalPath">The path the file was quarantined from.</param>
/// <param name="Sha256">The SHA-256 hash of the quarantined file.</param>
/// <param name="When">The date and time of the quarantine.</param>
/// <param name="Reason">The detection that triggered the quarantine.</param>
public sealed record QuarantineRow(string Id, string OriginalPath, string Sha256, string When, string Reason);

/// <summary>
/// A label and value pair for plain settings state.
/// </summary>
/// <param name="Label">The setting label.</param>
/// <param name="Value">The setting value.</param>
public sealed record KeyValueRow(string Label, string Value);

/// <summary>
/// The outcome of asking Windows to start this process elevated.
/// </summary>
public enum RelaunchResult
{
    /// <summary>The prompt was accepted; a fresh elevated process is
    /// starting and this instance should close.</summary>
    Started,

    /// <summary>The prompt was declined or dismissed; nothing
    /// started.</summary>
    UacDeclined,

    /// <summary>The relaunch failed for any other reason.</summary>
    Failed,
}

/// <summary>
/// What this process concluded about its own privilege.
/// </summary>
public enum ElevationOutcome
{
    /// <summary>This process already holds administrator rights.</summary>
    AlreadyElevated,

    /// <summary>The operator accepted the relaunch prompt and this
    /// process is handing off to a fresh elevated one.</summary>
    RelaunchStarted,

    /// <summary>No relaunch is offered; this run carries on without
    /// administrator rights.</summary>
    ContinuingWithoutAdmin,

    /// <summary>The operator dismissed or declined the prompt, or the
    /// relaunch attempt failed; this run continues without
    /// administrator.</summary>
    ElevationNotGranted,
}
