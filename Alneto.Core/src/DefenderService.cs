using System.Text.Json;

namespace Alneto.Core;

/// <summary>
/// Microsoft Defender through its PowerShell module: the threats it has detected, and scans it
/// is asked to start. Every read and scan is written to the audit log.
/// </summary>
public sealed class DefenderService
{
    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;

    /// <summary>Threats joined with their detections' resources; an empty JSON array when there are none.</summary>
    private const string ThreatScript =
        "$det=@{}; Get-MpThreatDetection -ErrorAction SilentlyContinue | ForEach-Object { $det[[long]$_.ThreatID]+=@($_.Resources) }\n" +
        "$r = @(Get-MpThreat -ErrorAction Stop | ForEach-Object {\n" +
        "  $res=@(@($_.Resources) + @($det[[long]$_.ThreatID]) | Where-Object { $_ } | Select-Object -Unique)\n" +
        "  [pscustomobject]@{ThreatId=[long]$_.ThreatID;Name=[string]$_.ThreatName;SeverityId=[int]$_.SeverityID;IsActive=[bool]$_.IsActive;Resources=[string[]]$res}\n" +
        "})\n" +
        "if($r.Count -eq 0){'[]'}else{ConvertTo-Json -InputObject $r -Depth 3}";

    public DefenderService(IShellRunner shell, AuditLog audit)
    {
        _shell = shell;
        _audit = audit;
    }

    public IReadOnlyList<ThreatInfo> GetThreats()
    {
        var result = _shell.RunPowerShell(ThreatScript);
        _audit.Write("defender.threats", result.Success ? "ok" : "failed",
            new Dictionary<string, string> { ["exitCode"] = result.ExitCode.ToString() });
        if (!result.Success)
            throw new InvalidOperationException("Could not read Defender threats: " + result.StdErr);
        return Parse(result.StdOut);
    }

    /// <summary>Parse PowerShell JSON output (exposed for testing).</summary>
    public static IReadOnlyList<ThreatInfo> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<ThreatInfo>();
        using var doc = JsonDocument.Parse(json);
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };

        var list = new List<ThreatInfo>();
        foreach (var e in items.Where(e => e.ValueKind == JsonValueKind.Object))
        {
            var resources = new List<string>();
            if (e.TryGetProperty("Resources", out var r))
            {
                if (r.ValueKind == JsonValueKind.Array)
                    resources.AddRange(r.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));
                else if (r.ValueKind == JsonValueKind.String)
                    resources.Add(r.GetString()!);
            }
            list.Add(new ThreatInfo(
                e.TryGetProperty("ThreatId", out var id) && id.TryGetInt64(out var l) ? l : 0,
                e.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "(unnamed)",
                e.TryGetProperty("SeverityId", out var s) && s.TryGetInt32(out var i) ? i : 0,
                e.TryGetProperty("IsActive", out var a) && a.ValueKind == JsonValueKind.True,
                resources));
        }
        return list;
    }

    /// <summary>Starts a Defender scan; a custom scan needs the path it covers.</summary>
    public CommandResult StartScan(ScanKind kind, string? path)
    {
        string script = kind switch
        {
            ScanKind.Quick => "Start-MpScan -ScanType QuickScan -ErrorAction Stop",
            ScanKind.Full => "Start-MpScan -ScanType FullScan -ErrorAction Stop",
            ScanKind.Custom => "Start-MpScan -ScanType CustomScan -ScanPath " +
                PowerShellRunner.Quote(path ?? throw new ArgumentException("A custom scan needs a path.", nameof(path))) +
                " -ErrorAction Stop",
            _ => "Start-MpWDOScan -ErrorAction Stop",
        };
        // The error's own message, as plain text: PowerShell reports a stopped command as CLIXML.
        var result = _shell.RunPowerShell("try { " + script + " } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }");
        var details = new Dictionary<string, string> { ["kind"] = kind.ToString(), ["exitCode"] = result.ExitCode.ToString() };
        if (path != null) details["path"] = path;
        _audit.Write("defender.scan", result.Success ? "ok" : "failed", details);
        return result;
    }

    /// <summary>
    /// The file paths in Defender's resource strings ("file:_D:\x.exe", "containerfile:_D:\a.zip");
    /// registry and process resources are left out, and a path inside an archive keeps the archive.
    /// </summary>
    public static IEnumerable<string> FilePathsFromResources(IReadOnlyList<string> resources)
    {
        foreach (var r in resources)
        {
            int sep = r.IndexOf(":_", StringComparison.Ordinal);
            if (sep < 0 || !r[..sep].EndsWith("file", StringComparison.OrdinalIgnoreCase)) continue;
            var path = r[(sep + 2)..];
            int inner = path.IndexOf("->", StringComparison.Ordinal);
            yield return inner < 0 ? path : path[..inner];
        }
    }
}
