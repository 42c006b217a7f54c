using System.IO;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>The parsed worklist of an ad/tracker list: clean domains, plus a count of what was
/// skipped so a malformed file is visible rather than silently thin.</summary>
public sealed record ParsedBlocklist(
    IReadOnlyList<string> Domains,
    int Invalid,
    IReadOnlyList<string> ProtectedSkipped);

/// <summary>Parses a downloaded ad/<b>tracker</b> blocklist -- hosts-file format ("0.0.0.0 host")
/// or a bare one-domain-per-line list -- into a clean, bounded set.</summary>
public static class BlocklistParser
{
    /// <summary>A very large hosts file slows down every web lookup on Windows.</summary>
    public const int MaxDomains = 200_000;

    private static readonly Regex HostName = new(
        @"^(?=.{1,253}$)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+(?:[a-z]{2,63}|xn--[a-z0-9-]{1,59})$",
        RegexOptions.Compiled);

    /// <summary>Never blocked, whatever a list says: a listed domain and all of its subdomains
    /// are skipped.</summary>
    public static IReadOnlyList<string> ProtectedSuffixes { get; } =
        ["microsoft.com", "windows.com", "windowsupdate.com", "microsoftonline.com", "live.com",
         "msftconnecttest.com", "msftncsi.com", "office.com", "office.net", "msn.com", "bing.com",
         "digicert.com", "lencr.org", "letsencrypt.org", "globalsign.com", "virustotal.com",
         "abuse.ch"];

    /// <summary>"example.com." -> "example.com", or null when the token isn't a domain at all.
    /// IDNs are accepted as their "xn--" form.</summary>
    public static string? Normalize(string s)
    {
        var d = s.Trim().TrimEnd('.').ToLowerInvariant();
        return HostName.IsMatch(d) ? d : null;
    }

    public static bool IsProtected(string domain)
        => ProtectedSuffixes.Any(p => domain == p || domain.EndsWith("." + p, StringComparison.Ordinal));

    public static ParsedBlocklist Parse(string text)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var keep = new List<string>();
        var skipped = new SortedSet<string>(StringComparer.Ordinal); // sorted for a stable order
        var invalid = 0;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw;
            var hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash];          // hosts-file comments
            var tok = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length == 0) continue;

            // Hosts format is "<sink-address> <host> [<alias>...]". Drop the sink address so it
            // can never be mistaken for a domain; keep everything else as domain tokens.
            IEnumerable<string> cols;
            if (tok.Length == 1) cols = tok;
            else if (IsSinkAddress(tok[0])) cols = tok.Skip(1);
            else { invalid++; continue; }               // several columns, first isn't a sink address

            foreach (var c in cols)
            {
                var d = Normalize(c);
                if (d is null) { invalid++; continue; }
                if (IsProtected(d)) { skipped.Add(d); continue; }
                if (seen.Add(d)) keep.Add(d);
            }
        }
        if (keep.Count > MaxDomains)
            throw new InvalidDataException(
                $"The list has {keep.Count:N0} domains. ALNETO accepts at most {MaxDomains:N0}, because a " +
                "very large hosts file slows down every web lookup on Windows.");
        return new ParsedBlocklist(keep, invalid, skipped.ToList());
    }

    /// <summary>The addresses hosts-file entries blackhole to -- addresses, not domains.</summary>
    private static bool IsSinkAddress(string s)
        => s is "0.0.0.0" or "127.0.0.1" or "::" or "::1";
}
