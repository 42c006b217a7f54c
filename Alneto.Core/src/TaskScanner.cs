/*
 * Scan runs a PowerShell script that lists the actions of every scheduled task as JSON, then hands
 * that output to Parse. Parse builds one StartupItem per action object and reuses StartupScanner's
 * target extraction and analysis. A failed script throws instead of returning an empty list, so
 * "no tasks" and "could not read tasks" stay distinct.
 */
using System.Text.Json;

namespace Alneto.Core;

/// <summary>Scheduled tasks as startup entries: each action a task runs, with the same risk flags as the Run keys.</summary>
public sealed class TaskScanner
{
    /// <summary>
    /// Only actions with an Execute value are listed, and Command joins the executable and its
    /// arguments, then trims it. An empty result prints "[]" so Parse sees an empty array.
    /// </summary>
    private const string Script =
        "$r = @(Get-ScheduledTask -ErrorAction Stop | ForEach-Object { $t=$_; foreach($a in @($t.Actions)){ if($a.Execute){\n" +
        "  [pscustomobject]@{Path=[string]$t.TaskPath;Name=[string]$t.TaskName;Command=([string]$a.Execute+' '+[string]$a.Arguments).Trim()} } } })\n" +
        "if($r.Count -eq 0){'[]'}else{ConvertTo-Json -InputObject $r -Depth 3}";

    private readonly IShellRunner _shell;

    public TaskScanner(IShellRunner shell) => _shell = shell;

    public IReadOnlyList<StartupItem> Scan()
    {
        var result = _shell.RunPowerShell(Script);
        if (!result.Success)
            throw new InvalidOperationException("Could not read scheduled tasks: " + result.StdErr);
        // File.Exists is passed in so that tests can call Parse with their own existence check.
        return Parse(result.StdOut, File.Exists);
    }

    /// <summary>Parse PowerShell JSON output (exposed for testing).</summary>
    public static IReadOnlyList<StartupItem> Parse(string? json, Func<string, bool> fileExists)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<StartupItem>();
        using var doc = JsonDocument.Parse(json);
        // A lone object at the root is treated as a one-item list, so both shapes parse the same
        // way.
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };

        // Missing or non-string properties become "", so StartupItem never receives null.
        string S(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

        var list = new List<StartupItem>();
        foreach (var e in items.Where(e => e.ValueKind == JsonValueKind.Object))
        {
            var command = S(e, "Command");
            // The expanded command is used for analysis, but the raw command is what gets stored,
            // e.g. "%SystemRoot%\x.exe" is checked as its real path yet shown as written.
            var expanded = Environment.ExpandEnvironmentVariables(command);
            var target = StartupScanner.ExtractTarget(expanded);
            list.Add(new StartupItem("Scheduled task", S(e, "Path"), S(e, "Name"), command, target,
                StartupScanner.Analyze(expanded, target, fileExists)));
        }
        return list;
    }
}
