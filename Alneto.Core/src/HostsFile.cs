using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// Reading and writing Windows' hosts file (<c>C:\Windows\System32\drivers\etc\hosts</c>).
/// The OS consults it before DNS, so a line <c>0.0.0.0 domain</c> stops domains from resolving.
///
/// ALNETO keeps its own lines in a block delimited by explicit marker comments; everything outside that
/// block is handed back unchanged. Two kinds of block exist: the malware block (<see cref="BeginMarker"/> /
/// <see cref="EndMarker"/>) and the ad / tracker block (<see cref="AdsBeginMarker"/> / <see cref="AdsEndMarker"/>).
/// A file with two blocks of the same kind, or a block without its end marker, is refused.
/// </summary>
public static class HostsFile
{
    public const string BeginMarker = "# >>> ALNETO Security web protection";
    public const string EndMarker = "# <<< ALNETO Security web protection";

    /// <summary>AD / TRACKER block marker pair: deliberately a different name from the malware pair so a plain hosts editor / parser sees two distinct sections.</summary>
    public const string AdsBeginMarker = "# >>> ALNETO Security ad and tracker blocking";

    public const string AdsEndMarker = "# <<< ALNETO Security ad and tracker blocking";

    public static (string Begin, string End) Markers(BlockListKind kind) => kind == BlockListKind.Ads ? (AdsBeginMarker, AdsEndMarker) : (BeginMarker, EndMarker);

    /// <summary>
    /// The standard system hosts file, under the running system folder.
    /// </summary>
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    // ---- Reading ----
    private static readonly Regex HeaderPattern = new(@"id=(?<id>[0-9a-f]{32})\s+count=(?<count>\d+)\s+updated=(?<upd>\S+)\s+source=(?<src>.*)$", RegexOptions.Compiled);

    public sealed record Section(string Text, string? Id, int Count, DateTimeOffset? Updated, string? Source, IReadOnlyList<string> Domains);

    /// <summary>Splits a hosts file into the ALNETO block (when the <paramref name="kind"/> one is present) and the rest.</summary>
    public static (string Remainder, Section? Section) Split(string text, BlockListKind kind = BlockListKind.Malware)
    {
        var (begin, end) = Markers(kind);
        var lines = text.Split('\n');
        var start = -1;
        var stop = -1;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (start < 0)
            {
                if (line.StartsWith(begin, StringComparison.Ordinal))
                {
                    start = i;
                }

                continue;
            }

            if (stop >= 0)
            {
                if (line.StartsWith(begin, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The hosts file contains two ALNETO sections. ALNETO will not change it; fix it by hand or restore a backup.");
                }

                continue;
            }

            if (line == end)
            {
                stop = i;
            }
        }

        if (start < 0)
        {
            return (text, null);
        }

        if (stop < 0)
        {
            throw new InvalidDataException("ALNETO's section of the hosts file is damaged (its end marker is missing). ALNETO will not change the file; fix it by hand or restore a backup.");
        }

        var slice = lines[start..(stop + 1)];
        var rest = string.Join('\n', lines[..start].Concat(lines[(stop + 1)..]));
        if (rest.EndsWith('\r'))
        {
            rest += '\n';
        }

        var header = HeaderPattern.Match(slice[0].TrimEnd('\r'));
        var domains = new List<string>();
        foreach (var raw in slice.Skip(1).Take(slice.Length - 2))
        {
            var s = raw.Trim();
            if (s.Length == 0 || s.StartsWith('#'))
            {
                continue;
            }

            var parts = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                domains.Add(parts[1].ToLowerInvariant());
            }
        }

        DateTimeOffset? updated = header.Success && DateTimeOffset.TryParse(
            header.Groups["upd"].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var u) ? u : null;
        var section = new Section(string.Join('\n', slice), header.Success ? header.Groups["id"].Value : null, domains.Count, updated, header.Success ? header.Groups["src"].Value.Trim() : null, domains);
        return (rest, section);
    }

    // ---- Writing ----
    public static string Compose(string rest, string? sectionText)
    {
        if (sectionText is null)
        {
            return rest;
        }

        var eol = rest.Length == 0 || rest.Contains("\r\n") ? "\r\n" : "\n";
        var sb = new StringBuilder(rest);
        if (rest.Length > 0 && !rest.EndsWith('\n'))
        {
            sb.Append(eol);
        }

        sb.Append(sectionText.TrimEnd('\r', '\n').Replace("\r\n", "\n").Replace("\n", eol)).Append(eol);
        return sb.ToString();
    }

    /// <summary>Builds a ALNETO hosts block from a downloaded list. <paramref name="kind"/> picks which marker pair is used: <see cref="BlockListKind.Malware"/> (the default) or <see cref="BlockListKind.Ads"/>.</summary>
    public static string BuildSection(string id, IReadOnlyList<string> domains, string source, DateTimeOffset when, BlockListKind kind = BlockListKind.Malware)
    {
        var (begin, end) = Markers(kind);
        var safe = new string(source.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (safe.Length > 120)
        {
            safe = safe[..120];
        }

        var sb = new StringBuilder();
        sb.Append(begin).Append($" id={id} count={domains.Count} updated={when.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)} source={safe}\r\n");
        sb.Append("# Added by ALNETO Security after you confirmed. Remove it with ALNETO (dashboard, or 'alneto web unblock' / 'alneto web adblock-off'); please do not edit by hand.\r\n");
        foreach (var d in domains)
        {
            sb.Append("0.0.0.0 ").Append(d).Append("\r\n");
        }

        sb.Append(end);
        return sb.ToString();
    }
}
