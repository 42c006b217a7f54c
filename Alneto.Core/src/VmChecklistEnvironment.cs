using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>Whether this computer looks like a virtual machine, and the values that said so.</summary>
public sealed record VmDetection(bool IsVirtualMachine, string Evidence);

/// <summary>One checklist item's outcome (V01..V13).</summary>
public sealed record CheckResult(string Id, string Title, CheckOutcome Outcome, string Detail);

/// <summary>A whole checklist run: when, where, "dry-run" or "vm", and each result in Id order.</summary>
public sealed record ChecklistReport(DateTimeOffset Time, string MachineName, string Mode, IReadOnlyList<CheckResult> Results);

/// <summary>A confirmer that gives one fixed answer and records every prompt it was asked.</summary>
public sealed class ScriptedConfirmer(bool answer) : IConfirmer
{
    public List<string> Prompts { get; } = [];

    public bool Confirm(string prompt)
    {
        Prompts.Add(prompt);
        return answer;
    }
}

/// <summary>How the checklist runs. A real run's sample is the antivirus test file (EICAR);
/// a dry run's is a harmless text that no antivirus flags.</summary>
public sealed record VmChecklistOptions
{
    public bool DryRun { get; init; }

    /// <summary>The operator confirmed (by typing the machine's name) that a machine not
    /// recognised as a VM is disposable.</summary>
    public bool ConfirmedDisposable { get; init; }

    /// <summary>A fresh, empty folder the run works in.</summary>
    public required string WorkDir { get; init; }

    /// <summary>How long V05 waits for Defender to report the sample.</summary>
    public TimeSpan DetectionTimeout { get; init; } = TimeSpan.FromSeconds(60);

    // Kept in two parts so this program's own file never contains the test string.
    private static readonly string[] EicarParts = ["X5O!P%@AP[4\\PZX54(P^)7CC)7}$", "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"];

    public byte[] Sample() => Encoding.ASCII.GetBytes(DryRun
        ? "ALNETO dry-run sample: a harmless text file.\r\n"
        : string.Concat(EicarParts));
}

/// <summary>
/// What the checklist touches on this machine: PowerShell, the process API, the clock, the
/// machine's identity (Win32_ComputerSystem) and a harmless sleeper process to end.
/// </summary>
public sealed class VmChecklistEnvironment(IShellRunner shell, IProcessApi processes)
{
    private const string ComputerScript =
        "$c = Get-CimInstance Win32_ComputerSystem -ErrorAction Stop | Select-Object Manufacturer,Model\n" +
        "ConvertTo-Json -InputObject $c -Depth 2";

    // Manufacturer or model words that hypervisors put into the firmware tables.
    private static readonly string[] VmMarkers =
        ["virtual machine", "vmware", "virtualbox", "innotek", "qemu", "kvm", "xen", "parallels", "bochs", "bhyve"];

    private readonly List<Process> _sleepers = [];

    public IShellRunner Shell { get; } = shell;
    public IProcessApi Processes { get; } = processes;
    public string MachineName => Environment.MachineName;

    public VmDetection DetectVm()
    {
        var r = Shell.RunPowerShell(ComputerScript);
        if (!r.Success) return new(false, "Win32_ComputerSystem could not be read: " + r.StdErr.Split('\n')[0].Trim());
        try
        {
            using var doc = JsonDocument.Parse(r.StdOut);
            string S(string n) => doc.RootElement.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : "";
            var (maker, model) = (S("Manufacturer"), S("Model"));
            var all = (maker + " " + model).ToLowerInvariant();
            return new(VmMarkers.Any(m => all.Contains(m, StringComparison.Ordinal)),
                $"manufacturer \"{maker}\", model \"{model}\"");
        }
        catch (JsonException) { return new(false, "Win32_ComputerSystem's answer could not be read"); }
    }

    public void Sleep(TimeSpan time) => Thread.Sleep(time);

    public int? FindPid(string processName)
    {
        var found = Process.GetProcessesByName(processName);
        try { return found.Length == 0 ? null : found[0].Id; }
        finally { foreach (var p in found) p.Dispose(); }
    }

    /// <summary>Starts a PowerShell that only sleeps for two minutes, and returns its id.</summary>
    public int StartSleeper()
    {
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("Start-Sleep -Seconds 120"));
        var p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + encoded)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })
            ?? throw new InvalidOperationException("Could not start the sleeper process.");
        _sleepers.Add(p); // kept, so an ended sleeper is reaped rather than lingering
        return p.Id;
    }
}
