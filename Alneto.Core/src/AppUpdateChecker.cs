using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// Checks which of this machine's apps are behind, via Windows' own package manager, winget.
///
/// Updating is deliberately not done from here. Updating an app is a real change that the user
/// should see and approve, so this only reports, and <see cref="UpdateAllCommand"/> is the
/// command for the person to run.
/// </summary>
public sealed class AppUpdateChecker
{
    /// <summary>The command that updates everything winget can update.</summary>
    public const string UpdateAllCommand = "winget upgrade --all";

    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;
    public AppUpdateChecker(IShellRunner shell, AuditLog audit) { _shell = shell; _audit = audit; }

    public AppUpdateResult Check()
    {
        // winget's own table: "Name  Id  Version  Available  Source" with "-" underneath.
        // A marker line tells a machine without winget apart from a run that failed.
        string raw = _shell.RunPowerShell(
            "if (-not (Get-Command winget.exe -ErrorAction SilentlyContinue)) { 'ALNETO-NO-WINGET'; exit 0 }; " +
            "winget.exe upgrade --disable-interactivity 2>&1 | Out-String -Width 400").StdOut ?? "";

        AppUpdateResult result;
        if (raw.Contains("ALNETO-NO-WINGET"))
            result = new AppUpdateResult(false, Array.Empty<AppUpdate>(),
                "Windows' package manager (winget, part of \"App Installer\") is not available. " +
                "Install or update App Installer from the Microsoft Store, then try again.");
        else
        {
            var updates = Parse(raw);
            if (updates is not null)
                result = new AppUpdateResult(true, updates,
                    updates.Count == 0 ? "Every app winget knows about is up to date."
                                       : $"{updates.Count} app(s) have updates ({updates.Count(u => u.SecuritySensitive)} security-sensitive).");
            else if (raw.Contains("No installed package", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("No available upgrade", StringComparison.OrdinalIgnoreCase))
                result = new AppUpdateResult(true, Array.Empty<AppUpdate>(),
                    "Every app winget knows about is up to date.");
            else if (raw.Contains("agreement", StringComparison.OrdinalIgnoreCase))
                result = new AppUpdateResult(false, Array.Empty<AppUpdate>(),
                    "winget needs you to accept its source terms once. Open PowerShell, run \"winget upgrade\", " +
                    "read the terms and answer, then check again here.");
            else
                result = new AppUpdateResult(false, Array.Empty<AppUpdate>(),
                    "winget's answer could not be read. Run \"winget upgrade\" in PowerShell to see it.");
        }
        _audit.Write("apps.check", result.Ok ? "ok" : "failed", new Dictionary<string, string> { ["updates"] = result.Updates.Count.ToString() });
        return result;
    }

    // The table winget prints is fixed-width: each header word starts where its column begins.
    // We cut at those char positions rather than splitting on whitespace, because an app's own
    // NAME can contain whitespace and a whitespace split would put half its name in the next column.
    public static IReadOnlyList<AppUpdate>? Parse(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l =>
        {
            // winget repaints its progress spinner in place, so a line can carry the spinner
            // before a bare '\r'; only the text after the last '\r' is what is shown.
            if (!l.Contains('\r')) return l;
            return l[(l.LastIndexOf('\r') + 1)..];
        }).ToList();

        int header = lines.FindIndex(l => Regex.IsMatch(l, @"^\s*Name\s+Id\s+Version\s+Available"));
        if (header < 0) return null;

        string head = lines[header];
        int nameAt = head.IndexOf("Name", StringComparison.Ordinal);
        int idAt = head.IndexOf(" Id", StringComparison.Ordinal) + 1;
        int verAt = head.IndexOf(" Version", StringComparison.Ordinal) + 1;
        int availAt = head.IndexOf(" Available", StringComparison.Ordinal) + 1;
        int srcAt = head.IndexOf(" Source", StringComparison.Ordinal) + 1;
        int offset = nameAt;

        var updates = new List<AppUpdate>();
        // winget prints the header, then a rule of "-".
        foreach (var line in lines.Skip(header + 1))
        {
            if (line.TrimStart().StartsWith("---", StringComparison.Ordinal)) continue;
            if (line.Trim().Length == 0) break; // winget ends its table with a blank line
            if (Regex.IsMatch(line, @"^\d+ (upgrades?|package)", RegexOptions.IgnoreCase)) break;
            if (Progress.IsMatch(line)) break; // the spinner's own row, after the table

            // A line shorter than the Name column's offset is taken whole.
            string row = line.Length < offset ? line : line[offset..];
            string Col(int from, int to)
            {
                from -= offset;
                to -= offset;
                if (from >= row.Length) return "";
                return (to > 0 && to <= row.Length ? row[from..to] : row[from..]).Trim();
            }
            string name = Col(nameAt, idAt);
            string id = Col(idAt, verAt);
            if (name.Length == 0 || id.Length == 0 || id.Contains(' ')) continue;
            string source = srcAt > 0 ? Col(srcAt, int.MaxValue) : "";
            string available = Col(availAt, srcAt > 0 ? srcAt : int.MaxValue);
            updates.Add(new AppUpdate(name, id, Col(verAt, availAt), available, source, IsSensitive(name, id)));
        }
        return updates.OrderByDescending(u => u.SecuritySensitive).ThenBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Browsers, PDF readers, Java, archivers and remote access are where almost every real
    // exploit lands, so those are the updates a user must not leave waiting.
    private static readonly string[] SensitiveWords =
    {
        "chrome", "firefox", "edge", "brave", "opera", "vivaldi", "tor browser", "acrobat", "reader",
        "foxit", "java", "jre", "jdk", "7-zip", "7zip", "winrar", "peazip", "vlc", "zoom", "teams",
        "skype", "discord", "anydesk", "teamviewer", "rustdesk", "vpn", "putty", "winscp", "filezilla",
        "openssl", "python", ".net", "dotnet", "nodejs", "git.git", "notepad++", "libreoffice", "office",
        "outlook", "thunderbird", "wireguard", "visual c++", "vcredist", "keepass", "bitwarden",
    };
    public static bool IsSensitive(string name, string id)
    {
        string all = (name + " " + id).ToLowerInvariant();
        return SensitiveWords.Any(w => all.Contains(w, StringComparison.Ordinal));
    }

    // The progress bar blocks or the lone spinner character winget repaints after the table.
    private static readonly Regex Progress = new(@"[▀-▟]|^\s*[-\\|/]\s*$", RegexOptions.Compiled);
}
