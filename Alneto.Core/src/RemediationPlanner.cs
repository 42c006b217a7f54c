namespace Alneto.Core;

/// <summary>
/// The result of planning one startup entry: exactly one of Action (ALNETO removes/disables it) or
/// ManualReason is set — never both, never neither, for any entry kind. ALNETO will never guess and
/// change something it isn't sure about.
/// </summary>
public sealed record PlanResult(RemediationAction? Action, string? ManualReason, string Summary);

/// <summary>
/// Pure "what would remediating this need?" decision, no I/O and no Windows calls.
///
///  • Registry Run key → Remove value (RemediationKind.RunValue)
///  • Startup folder → move the file (RemediationKind.StartupFile)
///  • Scheduled task → disable it (RemediationKind.ScheduledTask)
///  • Image File Execution Options debugger → remove that one value (RemediationKind.IfeoDebugger)
/// Winlogon, AppInit_DLLs and every other source → ManualReason.
/// </summary>
public static class RemediationPlanner
{
    public static PlanResult Plan(StartupItem item) => item.Source switch {
        "Registry Run key" => Registry(item, RemediationKind.RunValue, item.Name,
            $"Remove the startup entry '{item.Name}'"),
        // Location is the folder path, Name the file.
        "Startup folder" => new PlanResult(
            Action: new RemediationAction(RemediationKind.StartupFile, Hive: "", SubKey: "", Name: item.Name,
                Path: System.IO.Path.Combine(item.Location, item.Name)),
            ManualReason: null,
            Summary: $"Move '{item.Name}' out of the Startup folder"),
        "Scheduled task" => new PlanResult(
            Action: new RemediationAction(RemediationKind.ScheduledTask, Hive: "", SubKey: item.Location, Name: item.Name, Path: null),
            ManualReason: null,
            Summary: $"Disable the scheduled task '{item.Name}'"),
        "Image File Execution Options" => Registry(item, RemediationKind.IfeoDebugger, "Debugger",
            "Remove the debugger setting for " + item.Name),
        "Winlogon" or "AppInit_DLLs" => ManualOnly(item,
            "This is a core Windows logon setting. A wrong change can stop Windows from starting properly, so ALNETO will not change it. Investigate it manually (or with Microsoft support) and consider a full Defender offline scan."),
        _ => ManualOnly(item, "ALNETO does not know how to change this kind of entry safely."),
    };

    /// Build a registry-value RemediationAction by splitting item.Location
    /// ("HKLM\Software\...\Run") at the first backslash into hive + sub key. Falls back to
    /// ManualOnly if the location doesn't have a hive prefix.
    static PlanResult Registry(StartupItem item, RemediationKind kind, string valueName, string summary)
    {
        int sep = item.Location.IndexOf('\\');
        if (sep <= 0) return ManualOnly(item, "ALNETO does not know how to change this kind of entry safely.");
        return new PlanResult(
            Action: new RemediationAction(kind, Hive: item.Location[..sep], SubKey: item.Location[(sep + 1)..], Name: valueName, Path: null),
            ManualReason: null,
            Summary: summary);
    }

    static PlanResult ManualOnly(StartupItem item, string why) =>
        new(Action: null, ManualReason: why, Summary: item.Name);
}
