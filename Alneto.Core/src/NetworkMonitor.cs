using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>A live TCP connection with its owning process.</summary>
public sealed record NetConnection(int Pid, string? ProcessName, string? ProcessPath,
    int LocalPort, string RemoteAddress, int RemotePort, string State, IReadOnlyList<string> Flags)
{
    public bool IsFlagged => Flags.Count > 0;
}

/// <summary>
/// Snapshot of outbound connections via the NetTCPIP module, each enriched with its process and
/// simple heuristic flags. A snapshot, not a packet-level live feed — enough to show what is
/// talking to whom right now.
/// </summary>
public sealed class NetworkMonitor
{
    private static readonly HashSet<int> SuspiciousPorts =
        new() { 1337, 4444, 5555, 6666, 6667, 31337, 12345, 9001, 9050 };
    private static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    { "wscript", "cscript", "mshta", "regsvr32", "msbuild", "installutil", "certutil", "bitsadmin" };
    private static readonly string[] RiskyDirs = ["\\appdata\\local\\temp\\", "\\windows\\temp\\", "\\downloads\\", "\\users\\public\\", "\\$recycle.bin\\"];

    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;

    /// <summary>Established connections only.</summary>
    private const string Script =
        "$procs=@{}; Get-Process -ErrorAction SilentlyContinue | ForEach-Object { $procs[[int]$_.Id]=$_ }\n" +
        // With no connections (Windows' cmdlet then reports ObjectNotFound) an empty JSON array is printed instead of nothing.
        "$r = @($(try { Get-NetTCPConnection -State Established -ErrorAction Stop } catch { if ($_.CategoryInfo.Category -ne 'ObjectNotFound') { throw } }) | ForEach-Object {\n" +
        "  $p=$procs[[int]$_.OwningProcess]; $path=$null\n" +
        "  if($p){ try{$path=$p.Path}catch{} }\n" +
        "  [pscustomobject]@{Pid=[int]$_.OwningProcess;ProcessName=$(if($p){$p.ProcessName}else{$null});ProcessPath=$path;LocalPort=[int]$_.LocalPort;RemoteAddress=[string]$_.RemoteAddress;RemotePort=[int]$_.RemotePort;State=[string]$_.State}\n" +
        "})\n" +
        "if($r.Count -eq 0){'[]'}else{ConvertTo-Json -InputObject $r -Depth 3}";

    /// <summary>The PowerShell script, exposed for reuse by callers that run it themselves.</summary>
    public static string SnapshotScript => Script;

    public NetworkMonitor(IShellRunner shell, AuditLog audit)
    {
        _shell = shell;
        _audit = audit;
    }

    public IReadOnlyList<NetConnection> Snapshot()
    {
        var result = _shell.RunPowerShell(Script);
        _audit.Write("network.snapshot", result.Success ? "ok" : "failed",
            new Dictionary<string, string> { ["exitCode"] = result.ExitCode.ToString() });
        if (!result.Success)
            throw new InvalidOperationException("Could not read connections: " + result.StdErr);
        return Parse(result.StdOut);
    }

    /// <summary>Parse PowerShell JSON output (exposed for testing).</summary>
    public static IReadOnlyList<NetConnection> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<NetConnection>();
        using var doc = JsonDocument.Parse(json);
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };

        string? S(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        int I(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.TryGetInt32(out var i) ? i : 0;

        var list = new List<NetConnection>();
        foreach (var e in items.Where(e => e.ValueKind == JsonValueKind.Object))
        {
            int pid = I(e, "Pid");
            string? name = S(e, "ProcessName");
            string? path = S(e, "ProcessPath");
            string remote = S(e, "RemoteAddress") ?? "";
            int remotePort = I(e, "RemotePort");
            var flags = Analyze(pid, name, path, remote, remotePort);
            list.Add(new NetConnection(pid, name, path, I(e, "LocalPort"), remote, remotePort, S(e, "State") ?? "", flags));
        }
        return list.OrderByDescending(c => c.Flags.Count).ThenBy(c => c.ProcessName).ToList();
    }

    /// <summary>Heuristic red flags for one connection — why it might be worth a look.</summary>
    public static IReadOnlyList<string> Analyze(int pid, string? name, string? path, string remote, int remotePort)
    {
        var flags = new List<string>();
        if (!IsExternal(remote)) return flags;   // internal traffic is rarely interesting at a glance

        var pathLower = (path ?? "").ToLowerInvariant();
        if (RiskyDirs.Any(d => pathLower.Contains(d)))
            flags.Add("Process runs from a temporary, downloads, public or recycle-bin folder");

        if (name != null && ScriptHosts.Contains(name))
            flags.Add(name + " normally does not hold internet connections open");

        if (SuspiciousPorts.Contains(remotePort))
            flags.Add($"Remote port {remotePort} is commonly used by backdoors or anonymising tools (also has legitimate uses)");

        // Critical system processes legitimately have no readable path, so they are exempt
        // from the path heuristic.
        if (pid > 4 && string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(name) && !ProcessGuard.Critical.Contains(name))
            flags.Add("Process path could not be read (run as Administrator to see it); unknown location, so verify what this program is");
        return flags;
    }

    /// <summary>True for a routable address that is not a local, private, link-local or loopback one.</summary>
    public static bool IsExternal(string address)
    {
        if (!IPAddress.TryParse(address, out var ip)) return false;
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            byte[] b6 = ip.GetAddressBytes();
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b6[0] & 0xFE) == 0xFC) return false;
            return true;
        }
        byte[] b = ip.GetAddressBytes();
        if (b[0] == 10) return false;                                   // 10.0.0.0/8
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;      // 172.16.0.0/12
        if (b[0] == 192 && b[1] == 168) return false;                   // 192.168.0.0/16
        if (b[0] == 169 && b[1] == 254) return false;                   // link-local
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;     // CGNAT
        return true;
    }
}
