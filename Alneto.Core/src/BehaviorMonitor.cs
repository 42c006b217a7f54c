using System.Text.Json;

namespace Alneto.Core;

/// <summary>
/// Polls the process table and feeds new processes into the rules.
/// </summary>
public sealed class BehaviorMonitor(IShellRunner shell, AuditLog audit,
    string? windir = null, int? selfPid = null)
{
    // Wrapping the result in @() and passing it with -InputObject keeps a
    // single process a one-element array under Windows PowerShell 5.1.
    private const string Script =
        """
        $p = @(Get-CimInstance Win32_Process | Select-Object ProcessId,ParentProcessId,Name,ExecutablePath,CommandLine,@{n='Created';e={if($_.CreationDate){$_.CreationDate.ToString('o')}else{''}}})
        ConvertTo-Json -InputObject $p -Depth 2
        """;

    private readonly string _windir = windir
        ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private bool _baselined;
    private readonly int _selfPid = selfPid ?? Environment.ProcessId;
    private readonly HashSet<string> _seen = [];

    /// <summary>True when the process is this instance or a descendant of it
    /// (up to ten levels).</summary>
    private bool IsOurs(ProcessEvent e, IReadOnlyDictionary<int, ProcessEvent> byPid)
    {
        int pid = e.Pid;
        for (int i = 0; i < 10; i++)
        {
            if (pid == _selfPid) return true;
            if (!byPid.TryGetValue(pid, out var p) || p.ParentPid == pid
                || p.ParentPid == 0) return false;
            pid = p.ParentPid;
        }
        return false;
    }

    /// <summary>One poll → the alerts this cycle produced.</summary>
    public IReadOnlyList<BehaviorAlert> Poll()
    {
        var r = shell.RunPowerShell(Script);
        if (!r.Success) throw new InvalidOperationException("Could not read processes: " + r.StdErr);
        return Process(ParseProcesses(r.StdOut));
    }

    /// <summary>Feeds one snapshot and returns the alerts it produced.</summary>
    public IReadOnlyList<BehaviorAlert> Process(IReadOnlyList<ProcessEvent> snapshot)
    {
        var byPid = snapshot.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
        var fresh = snapshot.Where(p => _seen.Add(p.Key)).ToList();

        // No baseline yet: everything that is running now would fire the
        // burst rule on startup.
        if (!_baselined) { _baselined = true; return []; }

        fresh = [.. fresh.Where(e => !IsOurs(e, byPid))];
        var alerts = new List<BehaviorAlert>();
        foreach (var e in fresh)
            alerts.AddRange(BehaviorRules.Evaluate(e, pid => byPid.TryGetValue(pid, out var p) ? p : null, _windir));

        foreach (var g in fresh.GroupBy(e => e.ParentPid).Where(g => g.Count() >= 15))
            alerts.Add(new(Severity.Medium, "Burst of new processes",
                $"{g.Count()} processes started within one sample under parent PID {g.Key} (installers do this too)",
                g.Key, byPid.TryGetValue(g.Key, out var par) ? par.Name : null));

        foreach (var a in alerts)
            audit.Write("behavior.alert", a.Severity.ToString(),
                new() { ["rule"] = a.Rule, ["pid"] = a.Pid.ToString(), ["process"] = a.ProcessName });
        return alerts;
    }

    public static IReadOnlyList<ProcessEvent> ParseProcesses(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        using var doc = JsonDocument.Parse(json);
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : [doc.RootElement];
        var list = new List<ProcessEvent>();
        foreach (var o in items.Where(x => x.ValueKind == JsonValueKind.Object))
        {
            string? S(string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            int Int(string n) => o.TryGetProperty(n, out var v) && v.TryGetInt32(out int i) ? i : 0;
            int pid = Int("ProcessId");
            // The creation timestamp is what keeps a recycled PID in a later
            // session from looking like the same process.
            list.Add(new(pid, Int("ParentProcessId"), S("Name") ?? "", S("ExecutablePath"),
                S("CommandLine"), pid + ":" + S("Created")));
        }
        return list;
    }
}
