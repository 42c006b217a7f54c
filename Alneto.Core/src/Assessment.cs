using System.Text.Json;

namespace Alneto.Core;

/// <summary>Everything one scan gathered: the scores input plus the report's detail.</summary>
public sealed record AssessmentData(
    DateTimeOffset Time,
    IReadOnlyList<ThreatInfo> Threats,
    IReadOnlyList<StartupItem> Startup,
    IReadOnlyList<NetConnection> Connections,
    IReadOnlyList<BehaviorAlert> Alerts,
    SecurityPosture? Posture,
    IReadOnlyList<string> Notes)
{
    public RiskInputs ToInputs() => new(Threats, Startup, Connections, Alerts, Posture);
}

/// <summary>Runs every scanner in turn and assembles an AssessmentData. Each scan is tolerant
/// at the call site too — a tool that isn't there shows up as a note ("Defender threats could
/// not be read"), never a crash and never hidden.</summary>
public sealed class AssessmentRunner
{
    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;
    private readonly IRegistryReader? _registry;
    private readonly IEnumerable<string>? _startupFolders;

    public AssessmentRunner(IShellRunner shell, AuditLog audit, IRegistryReader? registry,
        IEnumerable<string>? startupFolders = null)
    {
        _shell = shell;
        _audit = audit;
        _registry = registry;
        _startupFolders = startupFolders;
    }

    public AssessmentData Run(IReadOnlyList<BehaviorAlert>? alerts = null)
    {
        var notes = new List<string>();

        // A scanner that throws (tool missing, PowerShell not checkable here, a folder the
        // user can't read) becomes a graded note instead of tearing the whole scan down.
        T Step<T>(string what, Func<T> f, T fallback)
        {
            try { return f(); }
            catch (Exception e) when (e is InvalidOperationException or JsonException or IOException)
            {
                notes.Add(what + " could not be read: " + e.Message.Split('\n')[0]);
                return fallback;
            }
        }

        var threats = Step("Defender threats", () => new DefenderService(_shell, _audit).GetThreats(), Array.Empty<ThreatInfo>());
        var startup = Step("Startup entries", () => new StartupScanner(_registry, _startupFolders).Scan(), Array.Empty<StartupItem>());
        var tasks = Step("Scheduled tasks", () => new TaskScanner(_shell).Scan(), Array.Empty<StartupItem>());
        if (tasks.Count > 0)
            startup = startup.Concat(tasks)
                .OrderByDescending(i => i.Flags.Count).ThenBy(i => i.Source, StringComparer.Ordinal).ThenBy(i => i.Name, StringComparer.Ordinal)
                .ToList();
        var conns = Step("Network connections", () => new NetworkMonitor(_shell, _audit).Snapshot(), Array.Empty<NetConnection>());
        var posture = Step<SecurityPosture?>("Protection status", () => new PostureChecker(_shell, _audit).Check(), null);

        _audit.Write("assessment.run", "ok", new() { ["notes"] = notes.Count.ToString() });
        return new AssessmentData(DateTimeOffset.Now, threats, startup, conns,
            alerts ?? Array.Empty<BehaviorAlert>(), posture, notes);
    }
}
