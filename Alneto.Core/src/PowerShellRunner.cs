using System.Diagnostics;
using System.Text;

namespace Alneto.Core;

/// <summary>
/// Runs PowerShell with the script UTF-16LE Base64-encoded (<c>-EncodedCommand</c>), so it is
/// never re-parsed by cmd.exe — no quoting, no shell injection. UTF-8 output is forced for
/// reliable decoding.
/// </summary>
public sealed class PowerShellRunner : IShellRunner
{
    public CommandResult RunPowerShell(string script)
    {
        var full = "$ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[System.Text.Encoding]::UTF8; " + script;
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(full));
        var psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false, CreateNoWindow = true
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start PowerShell.");
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return new CommandResult(p.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>
    /// Quote a string as a PowerShell single-quoted literal, doubling every kind of single-quote
    /// character so the value cannot break out of the literal.
    /// </summary>
    public static string Quote(string value)
    {
        var quoted = new StringBuilder(value.Length + 2).Append('\'');
        foreach (var c in value)
        {
            quoted.Append(c);
            if (c is '\'' or '‘' or '’' or '‚' or '‛') quoted.Append(c);
        }
        return quoted.Append('\'').ToString();
    }
}
