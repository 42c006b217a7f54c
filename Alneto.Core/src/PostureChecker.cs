/*
 * Reads Windows Defender and firewall state by running one PowerShell script through the injected
 * shell runner, records the attempt in the audit log, then turns the script's single JSON object
 * into a SecurityPosture. Check throws when the script exits non-zero. Parse leaves a field null
 * when its property is missing or has the wrong JSON type, so unknown state stays distinct from
 * false.
 */
using System.Text.Json;

namespace Alneto.Core;

/// <summary>Windows Defender state relevant to local threat defence.</summary>
public sealed record SecurityPosture(bool? RealTimeProtection, bool? AntivirusEnabled,
    int? SignatureAgeDays, bool? TamperProtection, bool? FirewallEnabled);

/// <summary>Reads Defender state via Get-MpComputerStatus and Get-NetFirewallProfile.</summary>
public sealed class PostureChecker
{
    /// <summary>
    /// Every Defender field becomes $null when Get-MpComputerStatus returns nothing, which Parse
    /// maps to null rather than false.
    /// </summary>
    private const string Script =
        "$s = Get-MpComputerStatus -ErrorAction SilentlyContinue\n" +
        "$f = @(Get-NetFirewallProfile -ErrorAction SilentlyContinue)\n" +
        "$o = [pscustomobject]@{\n" +
        "  RealTime = $(if($s){[bool]$s.RealTimeProtectionEnabled}else{$null})\n" +
        "  AV       = $(if($s){[bool]$s.AntivirusEnabled}else{$null})\n" +
        "  SigAge   = $(if($s){[int]$s.AntivirusSignatureAge}else{$null})\n" +
        "  Tamper   = $(if($s){[bool]$s.IsTamperProtected}else{$null})\n" +
        // Firewall is only "on" if every profile is enabled.
        "  Firewall = $(if($f.Count -gt 0){@($f | Where-Object { [string]$_.Enabled -ne 'True' }).Count -eq 0}else{$null})\n" +
        "}\n" +
        "ConvertTo-Json -InputObject $o -Depth 2";

    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;

    public PostureChecker(IShellRunner shell, AuditLog audit)
    {
        _shell = shell;
        _audit = audit;
    }

    public SecurityPosture Check()
    {
        var result = _shell.RunPowerShell(Script);
        // The audit entry is written before the success check, so failed runs are logged as well.
        _audit.Write("posture.check", result.Success ? "ok" : "failed",
            new Dictionary<string, string> { ["exitCode"] = result.ExitCode.ToString() });
        if (!result.Success)
            throw new InvalidOperationException("Could not read security status: " + result.StdErr);
        return Parse(result.StdOut);
    }

    /// <summary>Parse PowerShell JSON output (exposed for testing).</summary>
    public static SecurityPosture Parse(string? json)
    {
        // Empty output gives an all-null posture instead of a JSON parse error.
        if (string.IsNullOrWhiteSpace(json))
            return new SecurityPosture(null, null, null, null, null);
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // Only JSON true or false count; a string such as "True" yields null.
        bool? B(string n) => r.TryGetProperty(n, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
        // Non-numbers and numbers that don't fit an Int32, such as 1.5, yield null.
        int? I(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

        // TryGetProperty throws on a non-object root, so the helpers may only be called after this
        // check.
        if (r.ValueKind != JsonValueKind.Object)
            return new SecurityPosture(null, null, null, null, null);
        return new SecurityPosture(B("RealTime"), B("AV"), I("SigAge"), B("Tamper"), B("Firewall"));
    }
}
