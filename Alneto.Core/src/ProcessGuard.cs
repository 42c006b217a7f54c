/*
 * Decides whether a process may be killed, and then kills it. Terminate looks up the process name
 * and refuses protected processes. It then asks the confirmer, calls the process API and writes
 * one audit record for whichever outcome is reached. IsCritical is static, so other code can apply
 * the same rule without an instance.
 */
namespace Alneto.Core;

/// <summary>Gates process termination behind a critical-process blocklist and explicit consent.</summary>
public sealed class ProcessGuard
{
    private readonly IProcessApi _api;
    private readonly AuditLog _audit;

    public ProcessGuard(IProcessApi api, AuditLog audit)
    {
        _api = api;
        _audit = audit;
    }

    /// <summary>Processes that would cripple the OS, or are this app itself, if killed.</summary>
    public static readonly IReadOnlySet<string> Critical = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "svchost", "explorer", "dwm", "fontdrvhost", "lsaiso",
        "sihost", "taskhostw", "ctfmon", "msmpeng", "nissrv",
        "mpdefendercoreservice", "securityhealthservice", "memory compression",
        "spoolsv", "wudfhost",
    };

    /// <summary>
    /// A pid of 4 or lower, this app's own pid, or a case-insensitive match in Critical counts as
    /// critical. For example, pid 4 is blocked whatever its name, and a null name is judged by pid
    /// alone.
    /// </summary>
    public static bool IsCritical(string? name, int pid)
        => pid <= 4 || pid == Environment.ProcessId
           || (name is not null && Critical.Contains(name));

    public void Terminate(int pid, IConfirmer confirmer)
    {
        var name = _api.GetProcessName(pid);
        // An unknown pid throws before any audit record is written.
        if (name is null)
            throw new InvalidOperationException($"No process with id {pid}.");

        if (IsCritical(name, pid))
        {
            _audit.Write("process.terminate", "blocked-critical",
                new Dictionary<string, string?> { ["pid"] = pid.ToString(), ["name"] = name });
            throw new InvalidOperationException(
                $"'{name}' (PID {pid}) is a protected process and will not be terminated.");
        }

        // Consent is asked only after the blocklist check, so a protected process is never offered
        // to the user.
        if (!confirmer.Confirm($"Terminate process '{name}' (PID {pid})? Unsaved data in it will be lost."))
        {
            _audit.Write("process.terminate", "declined",
                new Dictionary<string, string?> { ["pid"] = pid.ToString(), ["name"] = name });
            throw new OperationCanceledException("Termination declined by user.");
        }

        _api.Kill(pid);
        // The ok record follows Kill, so if Kill throws, this call leaves no audit record.
        _audit.Write("process.terminate", "ok",
            new Dictionary<string, string?> { ["pid"] = pid.ToString(), ["name"] = name });
    }
}
