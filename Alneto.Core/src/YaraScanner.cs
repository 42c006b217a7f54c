using System.Diagnostics;

namespace Alneto.Core;

/// <summary>A single rule that matched a file.</summary>
public sealed record YaraMatch(string Rule, string File);

/// <summary>
/// Runs the YARA engine against a path. Kept deliberately small: YARA does
/// the heavy lifting and this just invokes it.
/// </summary>
public sealed class YaraScanner
{
    private readonly string _exe;
    private readonly string _rulesFile;

    public YaraScanner(string yaraExecutable, string rulesFile)
    {
        _exe = yaraExecutable;
        _rulesFile = rulesFile;
    }

    /// <summary>Finds yara64/yara.exe on PATH, or null when it isn't installed.</summary>
    public static string? FindExecutable()
    {
        foreach (var name in new[] { "yara64.exe", "yara.exe" })
        {
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                var candidate = Path.Combine(dir.Trim(), name);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    public IReadOnlyList<YaraMatch> Scan(string target)
    {
        var psi = new ProcessStartInfo(_exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[] { "-r", _rulesFile, target }) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start YARA.");
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("YARA failed: " + error.Result);
        return ParseOutput(output.Result);
    }

    /// <summary>YARA prints one "RULENAME path" line per match. Pure, so it tests without running the tool.</summary>
    public static IReadOnlyList<YaraMatch> ParseOutput(string output)
    {
        var matches = new List<YaraMatch>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = line.Trim();
            var sep = t.IndexOf(' ');
            if (sep <= 0) continue;
            matches.Add(new YaraMatch(t[..sep], t[(sep + 1)..].Trim()));
        }
        return matches;
    }
}
