using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// Protection from scams and malicious websites.
///
/// <para>Three reversible protections, each built on Windows' own features:</para>
/// <list type="bullet">
/// <item><description><b>SmartScreen</b> for apps and files — the machine-level Explorer switch,
///   with its earlier value recorded when ALNETO first changes it.</description></item>
/// <item><description><b>Microsoft Defender Network Protection</b> and the <b>potentially-unwanted
///   app</b> block — Microsoft's reputation service, run by Windows itself.</description></item>
/// <item><description>Opt-in <b>block lists</b> of known-malicious and of ad and tracker domains,
///   blocked through the computer's own <c>hosts</c> file. Each list is its own fenced section, so
///   it can be removed exactly.</description></item>
/// </list>
///
/// <para><b>Sources:</b> URLhaus (abuse.ch) malware domains, <see cref="UrlhausHostsUrl"/>, and
/// Peter Lowe's ad and tracking server list, <see cref="AdListUrl"/>. Both are downloaded only when
/// the user asks.</para>
///
/// <para><b>Reversibility:</b> every change is written to <c>changes\&lt;id&gt;\</c> under ALNETO's
/// own data folder with whatever it needs to reverse it — the earlier preference value, or a copy
/// of the whole <c>hosts</c> file and of the section taken before the change — and every write is
/// read back to verify it.</para>
/// </summary>
public sealed partial class WebProtection
{
    /// <summary>The malicious-site source: URLhaus (abuse.ch) malware domains in <c>hosts</c>
    /// format.</summary>
    public const string UrlhausHostsUrl = "https://urlhaus.abuse.ch/downloads/hostfile/";
    public const string UrlhausName = "URLhaus (abuse.ch) malware domains";

    /// <summary>The ad and tracker source: Peter Lowe's ad and tracking server list in
    /// <c>hosts</c> format.</summary>
    public const string AdListUrl =
        "https://pgl.yoyo.org/adservers/serverlist.php?hostformat=hosts&showintro=0&mimetype=plaintext";
    public const string AdListName = "Peter Lowe's ad and tracking server list";

    /// <summary>Cap on a downloaded list, enforced while reading as well as from Content-Length.</summary>
    private const long MaxDownloadBytes = 30L * 1024 * 1024;

    private const string ExplorerKey =
        @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer";

    private static readonly Regex IdPattern = new("^[0-9a-f]{32}$", RegexOptions.Compiled);
    private static readonly Regex SmartScreenValue = new("^[A-Za-z]{1,20}$", RegexOptions.Compiled);

    // Set-MpPreference takes an enum by name; the numbers are mapped to these fixed strings, so no
    // number from the outside is interpolated into the script.
    private static readonly string[] DefenderModes = { "Disabled", "Enabled", "AuditMode" };

    /// <summary>
    /// Reads everything at once: Defender preferences via <c>Get-MpPreference</c>, SmartScreen from
    /// the Explorer key and the policy branch. The result is one JSON document; every property is
    /// independent, so one the device does not have simply comes back absent instead of the whole
    /// read failing (Defender may be turned off by policy or replaced by another vendor).
    /// </summary>
    private const string ReadScript =
        "$r = [ordered]@{ NP = $null; PUA = $null; SS = $null; SSPolicy = $null; MpError = $null }\n" +
        "try { $p = Get-MpPreference -ErrorAction Stop; $r.NP = [int]$p.EnableNetworkProtection; " +
        "$r.PUA = [int]$p.PUAProtection } catch { $r.MpError = [string]$_.Exception.Message }\n" +
        "$s = Get-ItemProperty -LiteralPath '" + ExplorerKey + "' -Name SmartScreenEnabled " +
        "-ErrorAction SilentlyContinue\nif ($s) { $r.SS = [string]$s.SmartScreenEnabled }\n" +
        "$q = Get-ItemProperty -LiteralPath 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System' " +
        "-Name EnableSmartScreen -ErrorAction SilentlyContinue\n" +
        "if ($q) { $r.SSPolicy = [int]$q.EnableSmartScreen }\n" +
        "ConvertTo-Json -InputObject ([pscustomobject]$r) -Compress";

    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;
    private readonly string _changesRoot;
    private readonly string _hostsPath;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<Uri, CancellationToken, Task<string>> _fetch;

    /// <param name="hostsPath">The <c>hosts</c> file to use. Defaults to the Windows one.</param>
    public WebProtection(
        IShellRunner shell,
        AuditLog audit,
        string dataRoot,
        string? hostsPath = null,
        Func<DateTimeOffset>? clock = null,
        Func<Uri, CancellationToken, Task<string>>? fetch = null)
    {
        _shell = shell;
        _audit = audit;
        _changesRoot = Path.Combine(Path.GetFullPath(dataRoot), "changes");
        _hostsPath = Path.GetFullPath(hostsPath ?? HostsFile.DefaultPath);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _fetch = fetch ?? DefaultFetch;
        Directory.CreateDirectory(_changesRoot);
    }

    public string HostsPath => _hostsPath;

    /// <summary>Reads the three protections. Never throws: a value that cannot be read is reported
    /// as "Unknown", because a guessed value is worse than none.</summary>
    public IReadOnlyList<WebSettingState> ReadSettings()
    {
        var r = _shell.RunPowerShell(ReadScript);
        return ParseSettings(r.Success ? r.StdOut : "");
    }

    /// <summary>Turns one protection on, recording its earlier state first. Refused when an
    /// organisation policy overrides it — that control is shown as managed instead.</summary>
    public WebChangeRecord EnableSetting(WebSettingId id, IConfirmer confirmer)
    {
        var s = ReadSettings().Single(x => x.Id == id);
        if (s.ManagedByPolicy)
            throw new InvalidOperationException(
                $"{s.Name} is controlled by your organisation's policy, so ALNETO will not change it.");
        if (s.IsOn == true)
            throw new InvalidOperationException(
                $"{s.Name} is already on. Nothing to change.");
        // A Defender preference has to be read before it can be written (there is no default to
        // restore to), so a failed read must not go on to set one.
        if (id != WebSettingId.SmartScreen && s.Raw is null)
            throw new InvalidOperationException(
                $"ALNETO could not read the current {s.Name} setting (Administrator rights may be needed), so it will not change it.");

        var target = OnValue(id);
        var summary = $"{s.Name}: {s.Display} -> {DisplayOf(id, target)}";
        var prompt =
            $"Turn ON {s.Name}?\n\n{s.Description}\n\n" +
            $"Now: {s.Display}\nAfter: {DisplayOf(id, target)}\n\n{SideEffectOf(id)}\n\n" +
            "ALNETO records the current value first, and you can undo this from the Changes list. Continue?";

        if (!confirmer.Confirm(prompt))
        {
            _audit.Write("web.setting.enable", "declined", new() { ["setting"] = id.ToString() });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }

        var rec = new WebChangeRecord(NewId(), _clock(), WebChangeKind.Setting,
            summary, id.ToString(), s.Raw, target, ChangeStatus.Pending, null);
        // Recorded before it runs: if ALNETO dies in between, undo can still find what it was.
        Save(rec);

        try
        {
            RunChange(SetScript(id, target));
            // Read it back. A managed control can make the write "succeed" without taking effect.
            var after = ReadSettings().Single(x => x.Id == id);
            if (after.Raw != target)
                throw new InvalidOperationException(
                    "Windows did not keep the change. It may be controlled by a policy, or " +
                    "Defender's real-time protection may be off.");
        }
        catch (InvalidOperationException e)
        {
            Save(rec with { Status = ChangeStatus.Failed, Note = FirstLine(e.Message) });
            _audit.Write("web.setting.enable", "failed",
                new() { ["id"] = rec.Id, ["setting"] = id.ToString(), ["error"] = FirstLine(e.Message) });
            throw;
        }

        rec = rec with { Status = ChangeStatus.Applied };
        Save(rec);
        _audit.Write("web.setting.enable", "ok",
            new() { ["id"] = rec.Id, ["setting"] = id.ToString(), ["original"] = s.Raw ?? "(not set)", ["new"] = target });
        return rec;
    }

    /// <summary>The exact command for a protection going one way: fixed text, a SmartScreen value
    /// that matches a plain-word pattern and is quoted, or a Defender mode picked from a fixed
    /// table.</summary>
    private static string SetScript(WebSettingId id, string? value) => id switch
    {
        WebSettingId.SmartScreen when value is null =>
            "Remove-ItemProperty -LiteralPath " + PowerShellRunner.Quote(ExplorerKey) +
            " -Name 'SmartScreenEnabled' -ErrorAction Stop",
        WebSettingId.SmartScreen when SmartScreenValue.IsMatch(value!) =>
            $"Set-ItemProperty -LiteralPath {PowerShellRunner.Quote(ExplorerKey)} -Name 'SmartScreenEnabled' " +
            $"-Value {PowerShellRunner.Quote(value!)} -Type String -ErrorAction Stop",
        WebSettingId.SmartScreen => throw new InvalidOperationException(
            "That is not a SmartScreen value ALNETO can write."),
        _ => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var mode)
                && mode >= 0 && mode < DefenderModes.Length
            ? "Set-MpPreference -" +
              (id == WebSettingId.NetworkProtection ? "EnableNetworkProtection" : "PUAProtection") +
              " " + DefenderModes[mode] + " -ErrorAction Stop"
            : throw new InvalidOperationException("That is not a Defender value ALNETO can write.")
    };

    // ---------------------------------------------------------------------
    // The opt-in block lists
    // ---------------------------------------------------------------------

    /// <summary>What is in the hosts file right now for one ALNETO list —
    /// <see cref="BlockListKind.Malware"/> and <see cref="BlockListKind.Ads"/> are two independent
    /// sections with their own records — and, when that list is installed, its identity, size and
    /// origin read back out of it.</summary>
    public BlocklistStatus BlockStatus(BlockListKind kind = BlockListKind.Malware)
    {
        var (_, active) = HostsFile.Split(ReadHosts(), kind);
        return active is null
            ? new BlocklistStatus(false, 0, null, null, null)
            : new BlocklistStatus(true, active.Count, active.Source, active.Updated, active.Id);
    }

    /// <summary>
    /// Downloads a list in <c>hosts</c> format from an HTTPS URL, capped at
    /// <see cref="MaxDownloadBytes"/>, and parses it.
    /// </summary>
    public async Task<ParsedBlocklist> DownloadBlocklistAsync(Uri url, CancellationToken ct = default)
    {
        if (!url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Block lists are only downloaded over HTTPS.");
        var list = BlocklistParser.Parse(await _fetch(url, ct).ConfigureAwait(false));
        _audit.Write("web.blocklist.download", "ok",
            new() { ["url"] = url.ToString(), ["domains"] = list.Domains.Count.ToString(CultureInfo.InvariantCulture) });
        return list;
    }

    private static string ListName(BlockListKind kind) =>
        kind == BlockListKind.Ads ? "ad and tracker block list" : "malicious-site block list";

    private static string Target(BlockListKind kind) =>
        kind == BlockListKind.Ads ? "hosts-ads" : "hosts";

    /// <summary>Installs the domains as this list's hosts-file section, replacing whatever section of
    /// the same list ALNETO manages. The Malware and Ads lists are separate sections with their own
    /// records and their own undo.</summary>
    public WebChangeRecord ApplyBlocklist(
        ParsedBlocklist list, string source, IConfirmer confirmer, BlockListKind kind = BlockListKind.Malware)
    {
        if (list.Domains.Count == 0)
            throw new InvalidOperationException(
                "The list has no usable domains, so there is nothing to block.");
        var text = ReadHosts();
        var (_, existing) = HostsFile.Split(text, kind);
        CheckWritable();

        var what = kind == BlockListKind.Ads ? "ad and tracking domains" : "known-malicious domains";
        var prompt =
            $"Block {list.Domains.Count:N0} {what} using this computer's hosts file?\n\nSource: {source}\n" +
            (existing is null
                ? ""
                : $"This replaces ALNETO's current {ListName(kind)} ({existing.Count:N0} domains).\n") +
            (list.ProtectedSkipped.Count == 0
                ? ""
                : $"{list.ProtectedSkipped.Count} domain(s) were left out because ALNETO never blocks " +
                  "Windows, Microsoft or security services.\n") +
            "\nWhat changes: a clearly marked ALNETO section at the end of " + _hostsPath + ". " +
            "Nothing else in the file is touched, and a full copy of the file is saved first.\n" +
            (kind == BlockListKind.Ads
                ? "Ads from these servers stop loading in every browser and app. Some sites may " +
                  "look different or ask you to turn off ad blocking.\n"
                : "") +
            "If a site you need stops working, undo this from the Changes list. Continue?";

        var title = kind == BlockListKind.Ads
            ? $"Ad and tracker blocking: {list.Domains.Count:N0} domains from {source}"
            : $"Malicious-site block list: {list.Domains.Count:N0} domains from {source}";
        return ReplaceSection(text, list.Domains, source, title, prompt,
            kind == BlockListKind.Ads ? "web.adblock.apply" : "web.blocklist.apply", confirmer, kind);
    }

    /// <summary>Removes this list's hosts-file section, putting the rest of the file back as it
    /// was.</summary>
    public WebChangeRecord RemoveBlocklist(IConfirmer confirmer, BlockListKind kind = BlockListKind.Malware)
    {
        var text = ReadHosts();
        var (_, existing) = HostsFile.Split(text, kind);
        if (existing is null)
            throw new InvalidOperationException(
                "No ALNETO " + ListName(kind) + " is installed, so there is nothing to remove.");
        CheckWritable();

        var prompt =
            $"Remove ALNETO's {ListName(kind)} ({existing.Count:N0} domains) from the hosts file?\n\n" +
            "Those sites will no longer be blocked by ALNETO. Microsoft Defender's own protections " +
            "are not affected. You can undo this from the Changes list. Continue?";
        return ReplaceSection(text, null, null,
            $"Removed the {ListName(kind)} ({existing.Count:N0} domains)", prompt,
            kind == BlockListKind.Ads ? "web.adblock.remove" : "web.blocklist.remove", confirmer, kind);
    }

    /// <summary>Replaces (or removes) only this list's own section, backing up the whole file and
    /// that section first, and verifying it reads back — the other list's section is never part
    /// of it.</summary>
    private WebChangeRecord ReplaceSection(
        string text, IReadOnlyList<string>? domains, string? source, string title,
        string prompt, string action, IConfirmer confirmer, BlockListKind kind)
    {
        var (outside, existing) = HostsFile.Split(text, kind);
        if (!confirmer.Confirm(prompt))
        {
            _audit.Write(action, "declined", new() { ["source"] = source });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }

        var id = NewId();
        var dir = Path.Combine(_changesRoot, id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "hosts.before"), text, Encoding.Latin1);
        File.WriteAllText(Path.Combine(dir, "section.before"), existing?.Text ?? "", Encoding.Latin1);

        var applied = domains is null ? null : id;
        var rec = new WebChangeRecord(id, _clock(), WebChangeKind.Blocklist,
            title, Target(kind), existing?.Id, applied, ChangeStatus.Pending, null);
        Save(rec);

        try
        {
            var section = domains is null
                ? null
                : HostsFile.BuildSection(id, domains, source ?? "", rec.Time, kind);
            WriteHosts(HostsFile.Compose(outside, section));

            var (_, now) = HostsFile.Split(ReadHosts(), kind);
            // Read back, and check the count too: a section that is missing or short means the file
            // did not take the change, so it is undone rather than accepted.
            if (now?.Id != applied || (domains is not null && now.Count != domains.Count))
                throw new InvalidOperationException(
                    "The hosts file did not read back as expected after the change.");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or InvalidDataException)
        {
            // Best effort: put the file back exactly as it was. If that write fails too, the saved
            // hosts.before copy still holds the original for a manual restore.
            try
            {
                if (ReadHosts() != text)
                    WriteHosts(text);
            }
            catch (Exception re) when (re is IOException or InvalidOperationException)
            {
            }

            Save(rec with { Status = ChangeStatus.Failed, Note = FirstLine(e.Message) });
            _audit.Write(action, "failed",
                new() { ["id"] = id, ["error"] = FirstLine(e.Message) });
            throw;
        }

        FlushDns();
        rec = rec with { Status = ChangeStatus.Applied };
        Save(rec);
        _audit.Write(action, "ok", new()
        {
            ["id"] = id,
            ["source"] = source,
            ["domains"] = (domains?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
            ["previous"] = existing?.Id,
            ["hostsBackup"] = Path.Combine(dir, "hosts.before")
        });
        return rec;
    }

    /// <summary>The domains in this list's active section; empty when there is none or the hosts
    /// file cannot be read.</summary>
    public HashSet<string> BlockedDomains(BlockListKind kind)
    {
        try
        {
            return new(HostsFile.Split(ReadHosts(), kind).Item2?.Domains ?? Array.Empty<string>(),
                StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new(StringComparer.Ordinal);
        }
    }

    /// <summary>Whether a host is on ALNETO's active block list for the given list kind, and — for a
    /// subdomain — which listed parent matched.</summary>
    public (bool Blocked, string? MatchedParent) IsBlocked(string host, BlockListKind kind = BlockListKind.Malware) =>
        Match(BlockedDomains(kind), host);

    public static (bool Blocked, string? MatchedParent) Match(HashSet<string> set, string host)
    {
        if (set.Count == 0)
            return (false, null);
        var h = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (set.Contains(h))
            return (true, null);
        // Walk the parents: the hosts file blocks only exact names, so a listed parent is reported
        // without the host itself counting as blocked.
        for (var i = h.IndexOf('.'); i >= 0 && i < h.Length - 1; i = h.IndexOf('.', i + 1))
            if (set.Contains(h[(i + 1)..]))
                return (false, h[(i + 1)..]);
        return (false, null);
    }

    // ---------------------------------------------------------------------
    // Single-link check
    // ---------------------------------------------------------------------

    /// <summary>Checks a link against the block lists already on this device and describes it
    /// (<see cref="UrlChecker"/>).</summary>
    public UrlCheckResult CheckUrl(string? input)
    {
        var malware = BlockedDomains(BlockListKind.Malware);
        var ads = BlockedDomains(BlockListKind.Ads);
        var result = UrlChecker.Check(input, h => Match(malware, h));
        var tracker = TrackerCatalog.Identify(result.Host, ads);
        if (tracker is not null)
            result = result with { Findings = result.Findings.Append(new UrlFinding(UrlRisk.Info,
                $"This is a known {tracker.Category.ToLowerInvariant()} domain ({tracker.Company}). " +
                "It follows what you do online; it is not malware.")).ToList() };
        _audit.Write("web.url.check", result.Worst?.ToString() ?? "none",
            new() { ["host"] = result.Host });
        return result;
    }

    /// <summary>Whether the id is one ALNETO recorded.</summary>
    public bool Owns(string id) =>
        IdPattern.IsMatch(id) && File.Exists(RecordPath(id));

    /// <summary>Puts a protection back the way it was, restoring to state. A protection whose
    /// current value no longer matches what ALNETO set it to is respected — the user changed it
    /// since, and overwriting that would be ALNETO second-guessing them.</summary>
    public WebChangeRecord Undo(string id, IConfirmer confirmer)
    {
        var rec = Load(id) ?? throw new KeyNotFoundException("No such web-protection change.");
        if (rec.Status != ChangeStatus.Applied)
            throw new InvalidOperationException($"This change is {rec.Status}, so it cannot be undone.");

        try
        {
            if (rec.Kind == WebChangeKind.Setting)
                UndoSetting(rec, confirmer);
            else
                UndoBlocklist(rec, confirmer);
        }
        catch (OperationCanceledException)
        {
            _audit.Write("web.undo", "declined", new() { ["id"] = id });
            throw;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or InvalidDataException)
        {
            _audit.Write("web.undo", "failed", new() { ["id"] = id, ["error"] = FirstLine(e.Message) });
            throw;
        }

        var undone = rec with { Status = ChangeStatus.Undone };
        Save(undone);
        _audit.Write("web.undo", "ok", new() { ["id"] = id, ["target"] = rec.Title });
        return undone;
    }

    private void UndoSetting(WebChangeRecord rec, IConfirmer confirmer)
    {
        if (!Enum.TryParse<WebSettingId>(rec.Target, out var id))
            throw new InvalidOperationException("Unknown setting in the change record.");
        var now = ReadSettings().Single(s => s.Id == id);
        if (now.Raw != rec.Applied)
            throw new InvalidOperationException(
                $"{now.Name} has been changed since ALNETO turned it on (it is now: {now.Display}). " +
                "ALNETO will not overwrite that.");

        var prompt = $"Undo: put {now.Name} back to how it was ({DisplayOf(id, rec.Original)})?\n\n" +
                     "This turns that protection back off.";
        if (!confirmer.Confirm(prompt))
            throw new OperationCanceledException("Undo declined; nothing was modified.");

        RunChange(SetScript(id, rec.Original));
        if (ReadSettings().Single(s => s.Id == id).Raw != rec.Original)
            throw new InvalidOperationException("The earlier value did not read back correctly after the undo.");
    }

    private void UndoBlocklist(WebChangeRecord rec, IConfirmer confirmer)
    {
        // A record names which list it changed, so undo restores the right section; an older record
        // with no target can only have been the malicious-site list.
        var kind = rec.Target == Target(BlockListKind.Ads) ? BlockListKind.Ads : BlockListKind.Malware;
        var text = ReadHosts();
        var (outside, existing) = HostsFile.Split(text, kind);
        if (existing?.Id != rec.Applied)
            throw new InvalidOperationException(
                "ALNETO's " + ListName(kind) + " has changed since this change was made. Undo the newer change first.");

        var dir = Path.Combine(_changesRoot, rec.Id);
        var sectionPath = Path.Combine(dir, "section.before");
        if (!File.Exists(sectionPath))
            throw new FileNotFoundException("The saved copy of the previous block list is missing.", sectionPath);
        var previous = File.ReadAllText(sectionPath, Encoding.Latin1);
        var section = previous.Length == 0 ? null : previous;
        var previousCount = section is null ? 0 : HostsFile.Split(section, kind).Item2?.Count ?? 0;

        CheckWritable();
        var prompt = section is null
            ? "Undo: remove the " + ListName(kind) + " this change added?\n\nThose sites will no longer be blocked by ALNETO."
            : $"Undo: put back the previous ALNETO {ListName(kind)} ({previousCount:N0} domains)?";
        if (!confirmer.Confirm(prompt))
            throw new OperationCanceledException("Undo declined; nothing was modified.");

        // Keep the current state too, so even this restore can be taken apart later.
        File.WriteAllText(Path.Combine(dir, "hosts.before-undo"), text, Encoding.Latin1);
        WriteHosts(HostsFile.Compose(outside, section));
        if (HostsFile.Split(ReadHosts(), kind).Item2?.Id != rec.Original)
        {
            WriteHosts(text);
            throw new InvalidOperationException(
                "The hosts file did not read back as expected; it was put back as it was.");
        }
        FlushDns();
    }

    public IReadOnlyList<WebChangeRecord> List()
    {
        var all = new List<WebChangeRecord>();
        foreach (var dir in Directory.EnumerateDirectories(_changesRoot))
        {
            var name = Path.GetFileName(dir);
            if (!IdPattern.IsMatch(name)) continue;
            var r = Load(name);
            if (r is not null) all.Add(r);
        }
        return all.OrderByDescending(r => r.Time).ToList();
    }

    // ---------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------

    private void RunChange(string script)
    {
        var r = _shell.RunPowerShell(script);
        if (!r.Success)
            throw new InvalidOperationException(
                "Windows refused the change: " + FirstLine(r.StdErr) + " (Administrator rights may be needed.)");
    }

    private void FlushDns() =>
        // Success or not is not reported here: the block works without the flush (the old answer
        // only lives until its TTL), and the hosts-file read-back is the verification that matters.
        _shell.RunPowerShell("Clear-DnsClientCache -ErrorAction SilentlyContinue");

    private string ReadHosts() =>
        File.Exists(_hostsPath) ? File.ReadAllText(_hostsPath, Encoding.Latin1) : "";

    private void CheckWritable()
    {
        if (File.Exists(_hostsPath) && File.GetAttributes(_hostsPath).HasFlag(FileAttributes.ReadOnly))
            throw new InvalidOperationException(
                "The hosts file is marked read-only (often done on purpose to protect it). " +
                "ALNETO will not change that.");
    }

    /// <summary>Writes the hosts file; missing rights become a plain message.</summary>
    private void WriteHosts(string text)
    {
        try
        {
            File.WriteAllText(_hostsPath, text, Encoding.Latin1);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidOperationException(
                "Administrator rights are needed to change the hosts file. " +
                "Restart ALNETO as Administrator and try again.");
        }
    }

    /// <summary>The default fetch: a credential-free <c>GET</c> to the published URL that must
    /// return a success status, read up to <see cref="MaxDownloadBytes"/>.</summary>
    private static async Task<string> DefaultFetch(Uri url, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"The block-list server returned HTTP {(int)resp.StatusCode}.");
        if (resp.Content.Headers.ContentLength > MaxDownloadBytes)
            throw new InvalidDataException("The block list is too large.");

        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buf, 0, n);
            if (ms.Length > MaxDownloadBytes)
                throw new InvalidDataException("The block list is too large.");
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string FirstLine(string? s) =>
        (s ?? "").Split('\n', 2)[0].Trim();

    private string RecordPath(string id)
    {
        // Only a known-format id ever becomes a path (allow-listed).
        if (!IdPattern.IsMatch(id))
            throw new ArgumentException("Not a valid change id.", nameof(id));
        return Path.Combine(_changesRoot, id, "change.json");
    }

    private void Save(WebChangeRecord r)
    {
        var path = RecordPath(r.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }

    private WebChangeRecord? Load(string id)
    {
        var path = RecordPath(id);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<WebChangeRecord>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
