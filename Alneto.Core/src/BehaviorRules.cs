/*
 * Checks one newly seen process against a fixed set of suspicious-behaviour rules and returns an
 * alert for each rule it matches, so one process can raise several alerts. The caller supplies the
 * process and a lookup for its parent, so the rules are pure. Names are normalised by Norm and
 * paths and command lines are lowercased before being compared with the lowercase lists at the
 * bottom of the class.
 */
namespace Alneto.Core;

/// <summary>One new process, named and pathed by the caller, so the rules are pure functions
/// over values and can be tested without watching a real process list.</summary>
public sealed record ProcessEvent(int Pid, int ParentPid, string Name, string Path, string CommandLine, string Key);

public static class BehaviorRules
{
    /// <summary>
    /// Turns a process name into the form the lists hold. For example, " WINWORD.EXE" becomes
    /// "winword"; null becomes an empty string.
    /// </summary>
    public static string Norm(string name)
    {
        var n = (name ?? "").Trim().ToLowerInvariant();
        return n.EndsWith(".exe", StringComparison.Ordinal) ? n[..^4] : n;
    }

    /// <summary>
    /// findParent returns null when the parent PID is not known. In that case parentName stays null
    /// and the three parent-based rules are skipped, while the path and command-line rules still
    /// run.
    /// </summary>
    public static IReadOnlyList<BehaviorAlert> Evaluate(
        ProcessEvent e, Func<int, ProcessEvent?> findParent, string windir)
    {
        var alerts = new List<BehaviorAlert>();
        static void Add(List<BehaviorAlert> a, ProcessEvent e, Severity s, string rule, string desc) =>
            a.Add(new BehaviorAlert(s, rule, desc, e.Pid, e.Name));

        string child = Norm(e.Name);
        var parent = findParent(e.ParentPid);
        string? parentName = parent == null ? null : Norm(parent.Name);
        string line = e.CommandLine ?? "";
        string cmd = line.ToLowerInvariant();
        string path = (e.Path ?? "").ToLowerInvariant();

        if (parentName != null && Office.Contains(parentName) && ShellHosts.Contains(child))
            Add(alerts, e, Severity.High, "Office spawned a command/script host",
               $"{parent!.Name} started {e.Name}; this is a common malicious-document pattern");

        // The `is "cmd" or "powershell" or "pwsh"` is a single pattern, so the shell check is
        // joined to the other two tests as a whole.
        if (parentName != null && ScriptParents.Contains(parentName) && child is "cmd"
            or "powershell" or "pwsh")
            Add(alerts, e, Severity.Medium, "Script host spawned a shell", $"{parent!.Name} started {e.Name}");

        if (parentName != null && ReadersAndBrowsers.Contains(parentName) && ReaderChildren.Contains(child))
            Add(alerts, e, Severity.Medium, "Browser or PDF reader spawned a shell", $"{parent!.Name} started {e.Name}");

        if (path.Length > 0 && RiskyDirs.Any(d => path.Contains(d)))
            Add(alerts, e, Severity.Medium, "Started from a risky folder",
               $"{e.Name} runs from {e.Path}");

        if ((child is "powershell" or "pwsh") && line.Length > 0 && StartupScanner.IsRiskyPowerShell(line))
            Add(alerts, e, Severity.High, "PowerShell with hidden, encoded or download options", Trim(line));

        // A name every Windows process wears, outside System32, is an old malware trick:
        // lsass.exe in a user folder is not a spelling mistake. The directory comparison is
        // case-insensitive, since the real casing of the Windows folder varies between machines.
        if (SystemNames.Contains(child) && path.Length > 0
            && !path.StartsWith(windir.TrimEnd('\\') + "\\system32\\", StringComparison.OrdinalIgnoreCase))
            Add(alerts, e, Severity.High, "System process name from an unexpected location",
               $"{e.Name} is running from {e.Path}; real Windows files of this name live in System32");
        // Only the exact path of explorer.exe in the Windows folder passes. Trimming the trailing
        // backslash first means "C:\Windows\" and "C:\Windows" both give
        // "C:\Windows\explorer.exe".
        if (child == "explorer" && path.Length > 0
            && !string.Equals(path, windir.TrimEnd('\\') + "\\explorer.exe", StringComparison.OrdinalIgnoreCase))
            Add(alerts, e, Severity.High, "explorer.exe from an unexpected location", $"Running from {e.Path}");

        // && binds tighter than ||, so the bcdedit case needs all three of its substrings. Each of
        // the first three phrases fires on its own.
        if (cmd.Contains("delete shadows") || cmd.Contains("shadowcopy delete")
            || cmd.Contains("wbadmin delete") || cmd.Contains("bcdedit") && cmd.Contains("recoveryenabled") && cmd.Contains(" no"))
            Add(alerts, e, Severity.High, "Backup/recovery destruction command",
               Trim(line) + " (typical ransomware preparation; also used by some admin tools)");
        return alerts;
    }

    /// <summary>
    /// Long command lines are cut to their first 200 characters, followed by "...".
    /// </summary>
    private static string Trim(string s) => s.Length <= 200 ? s : s[..200] + "...";

    /// <summary>
    /// These sets use the default case-sensitive comparer, so names must be passed through Norm
    /// before they are looked up.
    /// </summary>
    private static readonly HashSet<string> Office = new() { "winword", "excel", "powerpnt", "outlook", "msaccess", "onenote", "mspub", "visio" };
    private static readonly HashSet<string> ShellHosts = new() { "cmd", "powershell", "pwsh", "wscript", "cscript", "mshta", "regsvr32", "certutil", "bitsadmin", "msbuild", "installutil" };
    private static readonly HashSet<string> ScriptParents = new() { "wscript", "cscript", "mshta" };
    private static readonly HashSet<string> ReadersAndBrowsers = new() { "acrord32", "acrobat", "foxitreader", "chrome", "msedge", "firefox", "iexplore" };
    private static readonly HashSet<string> ReaderChildren = new() { "powershell", "pwsh", "cmd", "wscript", "cscript", "mshta" };
    private static readonly HashSet<string> SystemNames = new() { "svchost", "lsass", "csrss", "winlogon", "services", "smss", "wininit", "spoolsv" };
    private static readonly string[] RiskyDirs = { "\\appdata\\local\\temp\\", "\\windows\\temp\\", "\\downloads\\", "\\users\\public\\", "\\$recycle.bin\\" };
}
