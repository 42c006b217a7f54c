using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>One auto-start entry: something that runs without being opened by hand.</summary>
public sealed record StartupItem(
    string Source,          // "Registry Run key", "Startup folder", "Winlogon", "Image File Execution Options", "AppInit_DLLs"
    string Location,        // e.g. "HKCU\...\Run" or the folder path
    string Name,            // value name / file name
    string Command,         // what it runs
    string? TargetPath,     // the executable it points at, if recognizable
    IReadOnlyList<string> Flags)   // risk reasons; empty means nothing notable
{
    public bool IsFlagged => Flags.Count > 0;
}

public sealed class StartupScanner
{
    private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string IfeoKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    private const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";

    private static readonly string[] RunKeys =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
    };

    private static readonly string[] ScriptExtensions = { ".vbs", ".vbe", ".js", ".jse", ".bat", ".cmd", ".ps1", ".hta", ".scr", ".wsf" };

    // Leading executable path: a quoted path, or unquoted text up to the first known executable extension.
    private static readonly Regex TargetRegex = new(@"^\s*(?:""(?<q>[^""]+)""|(?<u>[^""]+?\.(?:exe|bat|cmd|ps1|vbs|vbe|js|jse|hta|scr|dll|com|wsf|lnk)))(?:\s|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly string[] RiskyDirs = { @"\appdata\local\temp\", @"\windows\temp\", @"\downloads\", @"\users\public\", @"\$recycle.bin\" };
    private static readonly string[] LolBins = { "mshta", "wscript", "cscript", "regsvr32", "rundll32", "msbuild", "installutil", "certutil", "bitsadmin" };
    private static readonly Regex DoubleExt = new(@"\.(pdf|docx?|xlsx?|jpe?g|png|txt)\.(exe|scr|bat|cmd|com)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PsRisk = new(@"(-enc\w*\b|-e\s+[A-Za-z0-9+/=]{20,}|-w(indowstyle)?\s+hidden|downloadstring|downloadfile|invoke-expression|\biex\b|frombase64string|https?://)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IRegistryReader _reg;
    private readonly IEnumerable<string> _startupFolders;
    private readonly System.Func<string, bool> _fileExists;

    public StartupScanner(IRegistryReader reg, IEnumerable<string>? startupFolders = null, System.Func<string, bool>? fileExists = null)
    {
        _reg = reg;
        _startupFolders = startupFolders
            ?? new[]
            {
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartup),
            };
        _fileExists = fileExists ?? File.Exists;
    }

    public IReadOnlyList<StartupItem> Scan()
    {
        var items = new List<StartupItem>();

        foreach (var hive in new[] { "HKLM", "HKCU" })
        {
            foreach (var key in RunKeys)
                foreach (var (name, raw) in _reg.GetValues(hive, key))
                    items.Add(Build("Registry Run key", $"{hive}\\{key}", name, raw));
        }

        // Winlogon: Shell and Userinit should be the stock values; anything else is a classic persistence point.
        var logon = _reg.GetValues("HKLM", WinlogonKey);
        CheckWinlogon(items, logon, "Shell", v => v.Trim().Equals("explorer.exe", System.StringComparison.OrdinalIgnoreCase));
        CheckWinlogon(items, logon, "Userinit", v => v.Trim().TrimEnd(',').EndsWith(@"system32\userinit.exe", System.StringComparison.OrdinalIgnoreCase)
            && v.Count(c => c == ',') <= 1 && !v.Trim().TrimEnd(',').Contains(','));

        // AppInit_DLLs: these get loaded into every process that loads user32.dll.
        var windows = _reg.GetValues("HKLM", WindowsKey);
        if (windows.TryGetValue("AppInit_DLLs", out var appInit) && !string.IsNullOrWhiteSpace(appInit))
            items.Add(new StartupItem("AppInit_DLLs", @"HKLM\" + WindowsKey, "AppInit_DLLs", appInit, null,
                new[] { "AppInit_DLLs is set: these DLLs load into many processes (rarely legitimate today)" }));

        // Image File Execution Options: a Debugger below it hijacks the exe (the classic way apps are blocked or silently replaced).
        foreach (var sub in _reg.GetSubKeyNames("HKLM", IfeoKey))
        {
            var opts = _reg.GetValues("HKLM", IfeoKey + "\\" + sub);
            if (opts.TryGetValue("Debugger", out var dbg) && !string.IsNullOrWhiteSpace(dbg))
                items.Add(new StartupItem("Image File Execution Options", @"HKLM\" + IfeoKey + "\\" + sub, sub, dbg, null,
                    new[] { $"A 'Debugger' is attached to {sub}: running it launches something else instead" }));
        }

        foreach (var folder in _startupFolders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
            foreach (var file in Directory.EnumerateFiles(folder))
                items.Add(Build("Startup folder", folder, Path.GetFileName(file), file));

        return items.OrderByDescending(i => i.Flags.Count).ThenBy(i => i.Source).ThenBy(i => i.Name).ToList();
    }

    private static void CheckWinlogon(List<StartupItem> items, IReadOnlyDictionary<string, string> values, string name, System.Func<string, bool> isDefault)
    {
        if (!values.TryGetValue(name, out var v)) return;
        if (!isDefault(v))
            items.Add(new StartupItem("Winlogon", @"HKLM\" + WinlogonKey, name, v, null,
                new[] { $"Winlogon {name} differs from the Windows default" }));
    }

    private StartupItem Build(string source, string location, string name, string rawCommand)
    {
        var expanded = System.Environment.ExpandEnvironmentVariables(rawCommand);
        var target = ExtractTarget(expanded);
        return new StartupItem(source, location, name, rawCommand, target, Analyze(expanded, target, _fileExists));
    }

    /// <summary>Pull the executable path out of a command line: a quoted path, or unquoted and ending at a known executable extension.</summary>
    public static string? ExtractTarget(string command)
    {
        var m = TargetRegex.Match(command);
        if (!m.Success) return null;
        return m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["u"].Value;
    }

    /// <summary>Whether a command line carries hidden, encoded or download-and-run options of the kind risky PowerShell uses.</summary>
    public static bool IsRiskyPowerShell(string commandLine) => PsRisk.IsMatch(commandLine);

    /// <summary>
    /// Cheap, local risk reasons for one entry. Deliberately conservative-sounding but non-alarmist:
    /// these are "worth a closer look" flags, not verdicts.
    /// </summary>
    public static IReadOnlyList<string> Analyze(string expandedCommand, string? target, System.Func<string, bool> fileExists)
    {
        var reasons = new List<string>();
        var lower = expandedCommand.ToLowerInvariant();
        var targetLower = (target ?? "").ToLowerInvariant();

        if (RiskyDirs.Any(d => targetLower.Contains(d) || lower.Contains(d)))
            reasons.Add("Runs from a temporary, downloads, public or recycle-bin folder");

        foreach (var lol in LolBins)
        {
            if (Regex.IsMatch(lower, $@"(^|[\\/\s""])" + lol + @"(\.exe)?([\s""]|$)"))
            {
                reasons.Add($"Uses {lol}, a built-in tool often abused to run malicious code");
                break;
            }
        }

        if (Regex.IsMatch(lower, @"(^|[\\/\s""])(powershell|pwsh)(\.exe)?([\s""]|$)") && PsRisk.IsMatch(expandedCommand))
            reasons.Add("PowerShell with hidden, encoded or download-and-run options");

        if (Regex.IsMatch(lower, @"(^|[\\/\s""])cmd(\.exe)?\s+/c\b"))
        {
            if (lower.Contains("http") || lower.Contains("powershell")) reasons.Add("cmd /c launching a download or PowerShell");
        }

        if (DoubleExt.IsMatch(expandedCommand))
            reasons.Add("Double file extension (e.g. .pdf.exe) used to disguise an executable");

        if (target is not null && ScriptExtensions.Contains(Path.GetExtension(target), System.StringComparer.OrdinalIgnoreCase)
            && RiskyDirs.Any(d => targetLower.Contains(d)))
            reasons.Add("Script file in an unusual location");

        if (target is not null && Path.IsPathRooted(target) && !fileExists(target))
            reasons.Add("Points to a file that no longer exists (possible leftover or removed malware)");

        return reasons;
    }
}
