/*
 * Drives the web-protection tab, the download watch, per-user preferences and the Wi-Fi watch. Web
 * actions call WebProtection on the thread pool with the confirmer, then reload web status and the
 * Changes list. The link check runs local checks and asks before contacting VirusTotal. The
 * download watch and the Wi-Fi auto-VPN can each be switched on and off, and both are stored as
 * separate keys in one JSON preferences file. Each is restored at startup from that file, without
 * saving it again. Background callbacks update bound state through OnUi.
 */
using System.Text.Json;
using System.Net.Http;
using Alneto.Core;

namespace Alneto.App;

public sealed partial class DashboardModel : NotifyBase
{
    /// <summary>Friendly explanation shown under the URL checker.</summary>
    public string VirusTotalNote => VirusTotalConfigured
        ? "VirusTotal is configured: you can also ask it about a link (ALNETO asks before sending the address)."
        : "Optional: set the VT_API_KEY environment variable to your free VirusTotal key to also check links there.";

    public string? WebSummary { get => _webSummary; private set => Set(ref _webSummary, value); }
    public string? BlocklistText { get => _blocklistText; private set => Set(ref _blocklistText, value); }
    public string? UrlVerdict { get => _urlVerdict; private set => Set(ref _urlVerdict, value); }
    public string? UrlDetails { get => _urlDetails; private set => Set(ref _urlDetails, value); }
    /// <summary>
    /// UrlLevel holds "Danger", "Caution" or "None", which the verdict display reads.
    /// </summary>
    public string? UrlLevel { get => _urlLevel; private set => Set(ref _urlLevel, value); }

    public bool DownloadWatchRunning
    {
        get => _downloadWatchRunning;
        // The button label is raised only when the running state actually changes.
        private set { if (Set(ref _downloadWatchRunning, value)) OnPropertyChangedDownloadText(); }
    }

    /// <summary>Button label that matches the current watch state.</summary>
    public string DownloadWatchButtonText => DownloadWatchRunning ? "Stop scanning downloads" : "Start scanning downloads";

    private void InitWeb()
    {
        // Each command can run only while nothing is busy and web protection exists.
        // RefreshWebCommands re-evaluates that rule.
        RefreshWebCommand = new AsyncCommand(RefreshWebAsync, () => !IsBusy && WebAvailable);
        EnableAllWebCommand = new AsyncCommand(EnableAllRecommendedAsync, () => !IsBusy && WebAvailable);
        // The lambda is needed because UpdateBlocklistAsync takes an optional address that the
        // command does not supply.
        UpdateBlocklistCommand = new AsyncCommand(() => UpdateBlocklistAsync(), () => !IsBusy && WebAvailable);
        RemoveBlocklistCommand = new AsyncCommand(RemoveBlocklistAsync, () => !IsBusy && WebAvailable);
    }

    /// <summary>Re-evaluates the web-protection buttons.</summary>
    private void RefreshWebCommands()
    {
        // The null-conditional calls allow RefreshCommands to run before InitWeb has created these
        // commands.
        RefreshWebCommand?.Refresh();
        EnableAllWebCommand?.Refresh();
        UpdateBlocklistCommand?.Refresh();
        RemoveBlocklistCommand?.Refresh();
    }

    public Task RefreshWebAsync() => Guard("Web protection check", async () =>
    {
        await LoadWeb();
        Status = "Web protection checked. Nothing was changed.";
    });

    /// <summary>Turns one protection on, through the shared preview screen.</summary>
    public Task EnableWebSettingAsync(WebSettingRow row) => Guard("Turn on protection", async () =>
    {
        var web = RequireWeb();
        // EnableSetting runs off the UI thread behind the shared preview. Its record id is shown
        // for undo.
        var rec = await Task.Run(() => web.EnableSetting(row.Id, _s.Confirmer));
        await LoadWeb();
        await LoadChanges();
        Status = $"Turned on: {row.Name}. You can undo this on the Changes tab (id {rec.Id[..8]}).";
    });

    /// <summary>Turns on every recommended protection that is currently off.</summary>
    public Task EnableAllRecommendedAsync() => Guard("Turn on recommended protection", async () =>
    {
        var web = RequireWeb();
        var states = await Task.Run(() => web.ReadSettings());
        // A setting qualifies when it is not known to be on (off or unreadable) and policy does
        // not manage it. LoadWeb uses the same rule for the row's enable flag.
        var toEnable = states.Where(c => c.IsOn != true && !c.ManagedByPolicy).ToList();
        if (toEnable.Count == 0)
        {
            // The panel is reloaded even when there is nothing to turn on, so it shows the current
            // state.
            await LoadWeb();
            Status = "All recommended web protections are already on (or set by your organisation). Nothing was changed.";
            return;
        }

        var done = new List<string>();
        var notes = new List<string>();
        foreach (var s in toEnable)
        {
            // Each one goes through the shared preview screen on its own, so
            // cancelling one does not cancel the rest.
            try
            {
                // Each setting gets its own confirmation. Cancellation and
                // InvalidOperationException are caught for this item only, while any other
                // exception leaves the loop.
                await Task.Run(() => web.EnableSetting(s.Id, _s.Confirmer));
                done.Add(s.Name);
            }
            catch (OperationCanceledException) { notes.Add($"{s.Name}: skipped"); }
            catch (InvalidOperationException ex) { notes.Add($"{s.Name}: {FirstLine(ex.Message, "failed")}"); }
        }

        await LoadWeb();
        await LoadChanges();
        // For example, one success A and one cancel B give "Turned on: A. B: skipped."
        Status = (done.Count == 0 ? "Nothing was turned on." : "Turned on: " + string.Join(", ", done) + ".")
            + (notes.Count == 0 ? "" : " " + string.Join("; ", notes) + ".");
    });

    /// <summary>Downloads the malicious-site list over HTTPS and, after confirmation, applies it.</summary>
    public Task UpdateBlocklistAsync(string? url = null) => Guard("Block list update", async () =>
    {
        var web = RequireWeb();
        // Without an address the built-in default list is used, and the source label below becomes
        // a fixed description. With an address the label is just its host.
        var target = new Uri(url ?? "https://urlhaus.abuse.ch/downloads/hostfile/");
        Status = $"Downloading the malicious-site list from {target.Host} (nothing changes until you confirm)...";
        // The download happens before any confirmation. Nothing is applied until ApplyBlocklist's
        // confirmer agrees.
        var list = await web.DownloadBlocklistAsync(target);
        var source = url is null ? "URLhaus (abuse.ch) malware domains" : target.Host;
        var rec = await Task.Run(() => web.ApplyBlocklist(list, source, _s.Confirmer));
        await LoadWeb();
        await LoadChanges();
        Status = $"Blocking {list.Domains.Count:N0} known-malicious domains. Undo any time on the Changes tab (id {rec.Id[..8]}).";
    });

    /// <summary>Applies a block list the user downloaded themselves (a hosts-format file).</summary>
    public Task ImportBlocklistAsync(string path) => Guard("Block list import", async () =>
    {
        var web = RequireWeb();
        // The whole file is read and parsed on the thread pool. The source label shows only the
        // file name.
        var list = await Task.Run(() => BlocklistParser.Parse(File.ReadAllText(path)));
        var rec = await Task.Run(() => web.ApplyBlocklist(list, $"imported: {Path.GetFileName(path)}", _s.Confirmer));
        await LoadWeb();
        await LoadChanges();
        Status = $"Blocking {list.Domains.Count:N0} domains from {Path.GetFileName(path)}. Undo any time on the Changes tab (id {rec.Id[..8]}).";
    });

    public Task RemoveBlocklistAsync() => Guard("Block list removal", async () =>
    {
        var web = RequireWeb();
        // Removal is recorded like any other change, so undoing it puts the list back.
        var rec = await Task.Run(() => web.RemoveBlocklist(_s.Confirmer));
        await LoadWeb();
        await LoadChanges();
        Status = $"Block list removed. Undo on the Changes tab puts it back (id {rec.Id[..8]}).";
    });

    /// <summary>
    /// Analyzes a web address: pure static checks, then optionally VirusTotal after an explicit prompt.
    /// </summary>
    public Task CheckUrlAsync(string? text, bool askVirusTotal) => Guard("Link check", async () =>
    {
        var web = RequireWeb();
        UrlCheckResult result;
        try
        {
            // An ArgumentException from CheckUrl marks the text as unusable. Its message becomes
            // the verdict, the level is None, and VirusTotal is never asked.
            result = await Task.Run(() => web.CheckUrl(text));
        }
        catch (ArgumentException ex)
        {
            UrlVerdict = ex.Message;
            UrlDetails = "";
            UrlLevel = "None";
            Status = $"Link not checked: {ex.Message}";
            return;
        }

        // Each finding line starts with a fixed-width label.
        var lines = result.Findings.Select(f => Label(f.Level) + "  " + f.Text).ToList();
        var verdict = result.Verdict;
        var level = result.Worst switch { UrlRisk.Danger => "Danger", UrlRisk.Caution => "Caution", _ => "None" };

        if (askVirusTotal)
        {
            // The key is read on every check, so the VirusTotal step is skipped with a note
            // whenever no key is set.
            var key = _s.VirusTotalKey();
            if (string.IsNullOrWhiteSpace(key))
            {
                lines.Add("VirusTotal: not configured (set VT_API_KEY).");
            }
            else if (!_s.Confirmer.Confirm(
                         "Send this web address to VirusTotal to look up its reputation?\n\n" + result.Url + "\n\n" +
                         "The address (including anything after '?') is sent to VirusTotal. The page itself is not opened."))
            {
                // A refusal is recorded in the audit with only the host, not the full address.
                _s.Audit.Write("web.vt.url", "declined", new Dictionary<string, string> { ["host"] = result.Host });
                lines.Add("VirusTotal: not asked (you said no).");
            }
            else
            {
                // A new HttpClient with a 30-second timeout is created for each lookup and
                // disposed when this block ends.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var client = new VirusTotalClient(http, key);
                var vt = await client.LookupUrlAsync(result.Url);
                _s.Audit.Write("web.vt.url", "ok", new Dictionary<string, string>
                {
                    ["host"] = result.Host,
                    ["found"] = vt.Found.ToString(),
                    ["malicious"] = vt.Malicious.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                // The VirusTotal line is inserted at the top, ahead of the local findings.
                lines.Insert(0, "VirusTotal: " + vt.Summary() + "  " + vt.Permalink);
                // A dangerous result replaces both verdict and level. Otherwise any malicious or
                // suspicious count raises None to Caution, and it never lowers a level already
                // set.
                if (vt.Dangerous)
                {
                    verdict = "DANGER: security vendors flag this address. Do not open it.";
                    level = "Danger";
                }
                else if (vt.Malicious + vt.Suspicious > 0 && level == "None")
                {
                    level = "Caution";
                }
            }
        }

        UrlVerdict = verdict;
        UrlLevel = level;
        // An empty list of findings is shown as a sentence instead of a blank box.
        UrlDetails = lines.Count == 0 ? "ALNETO found none of the warning signs it checks for." : string.Join(Environment.NewLine, lines);
        Status = "Link checked (the page was not opened). " + verdict;
    });

    /// <summary>
    /// All three labels are nine characters wide, so the finding texts line up.
    /// </summary>
    private static string Label(UrlRisk r) => r switch { UrlRisk.Danger => "[DANGER] ", UrlRisk.Caution => "[CAUTION]", _ => "[INFO]   " };

    // ---- download watch ----------------------------------------------

    /// <summary>
    /// Starts watching the Downloads folder while ALNETO is open.
    /// <paramref name="remember"/> is false when the state is restored on startup,
    /// so resuming never rewrites the preference it just came from.
    /// </summary>
    public void StartDownloadWatch(bool remember = true)
    {
        // If a watch is already running, nothing happens, so a second watcher is never created.
        if (DownloadWatchRunning) return;
        if (!DownloadScanAvailable || _s.DownloadsFolder is null)
        {
            Status = "Download scanning is not available here.";
            return;
        }

        try
        {
            // If constructing the watcher throws one of the listed types, the running flag and the
            // preference are not touched.
            var scanner = new DownloadScanner(_s.Shell, _s.Audit);
            _downloadWatcher = new DownloadWatcher(_s.DownloadsFolder, scanner, OnDownloadEvent, _s.DownloadSettle);
        }
        catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or UnauthorizedAccessException)
        {
            Status = "Download scanning not started: " + FirstLine(ex.Message, ex.GetType().Name);
            return;
        }

        // The flag is set only after the watcher exists, so Stop always has one to dispose.
        DownloadWatchRunning = true;
        _s.Audit.Write("web.downloads.watch", "started", new Dictionary<string, string> { ["folder"] = _s.DownloadsFolder });
        // Resuming passes false, so a start at program launch does not write the preference back.
        if (remember) SavePreference(true);
        Status = $"Scanning new files in {_s.DownloadsFolder} with Microsoft Defender while ALNETO is open. Nothing is deleted by ALNETO.";
    }

    public void StopDownloadWatch(bool remember = true)
    {
        if (!DownloadWatchRunning) return;
        // The watcher is disposed and cleared before the flag changes.
        _downloadWatcher?.Dispose();
        _downloadWatcher = null;
        DownloadWatchRunning = false;
        _s.Audit.Write("web.downloads.watch", "stopped");
        if (remember) SavePreference(false);
        Status = "Download scanning stopped.";
    }

    /// <summary>
    /// Brings the watch back if the user left it on last time. ALNETO never
    /// scans the Downloads folder until someone asks it to, so the only way it
    /// can start by itself is from this preference, which the user set.
    /// </summary>
    public void ResumeDownloadWatchIfWanted()
    {
        // Starts only if download scanning is available and the stored scanDownloads value is
        // true.
        if (DownloadScanAvailable && LoadPreference()) StartDownloadWatch(remember: false);
    }

    private void OnDownloadEvent(DownloadEvent e)
    {
        var source = "(unknown)";
        // An absolute URL shows its host. An unparsable one is shown as given, and a null URL
        // shows "(unknown)".
        if (e.SourceUrl is not null) source = Uri.TryCreate(e.SourceUrl, UriKind.Absolute, out var u) ? u.Host : e.SourceUrl;
        var result = e.Verdict switch
        {
            DownloadVerdict.Clean => "Clean",
            DownloadVerdict.Flagged => "THREAT",
            DownloadVerdict.Removed => "Removed by Defender",
            DownloadVerdict.Failed => "Not scanned",
            _ => "Skipped"
        };
        // The row is added through OnUi so the bound collection is changed on the captured UI
        // context.
        OnUi(() =>
        {
            DownloadEvents.Insert(0, new DownloadRow(
                e.Time.LocalDateTime.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                Path.GetFileName(e.Path), source, result, e.Detail, e.Path));
            while (DownloadEvents.Count > 500) DownloadEvents.RemoveAt(DownloadEvents.Count - 1);
            // Only Flagged and Removed verdicts also raise a warning in Status.
            if (e.Verdict is DownloadVerdict.Flagged or DownloadVerdict.Removed)
                Status = $"Warning: {Path.GetFileName(e.Path)} - {e.Detail}";
        });
    }

    // ---- per-user preferences ------------------------------------------

    /// <summary>Reads every known preference, keyed by name. A missing file or any unreadable one is an empty map.</summary>
    private Dictionary<string, bool> ReadPreferences()
    {
        try
        {
            // No configured path or no file both give an empty map, so every key then reads as
            // false.
            if (_s.PreferencesFile is null || !File.Exists(_s.PreferencesFile)) return new Dictionary<string, bool>();
            // A file that holds the JSON literal null deserializes to null and is replaced by an
            // empty map.
            return JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(_s.PreferencesFile)) ?? new Dictionary<string, bool>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, bool>();
        }
    }

    /// <summary>Keys are separate so adding one never overwrites another.</summary>
    private bool LoadPreference(string key = "scanDownloads") =>
        ReadPreferences().TryGetValue(key, out var v) && v;

    /// <summary>Merges into what is already on disk, so the downloads and Wi-Fi switches cannot overwrite each other.</summary>
    private void SavePreference(bool value, string key = "scanDownloads")
    {
        // The file is read, changed and written back, so other keys survive. Saving "wifiAutoVpn"
        // keeps an existing "scanDownloads": true.
        if (_s.PreferencesFile is null) return;
        try
        {
            var prefs = ReadPreferences();
            prefs[key] = value;
            // GetFullPath makes sure a relative path still has a directory to create.
            var dir = Path.GetDirectoryName(Path.GetFullPath(_s.PreferencesFile))!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(_s.PreferencesFile, JsonSerializer.Serialize(prefs));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A preference that cannot be saved is simply not remembered.
        }
    }

    // ---- web protection helpers ----------------------------------------

    private WebProtection RequireWeb() =>
        _s.Web ?? throw new InvalidOperationException("Web protection is not available in this build.");

    private async Task LoadWebQuietly()
    {
        // Without web protection nothing is loaded. Errors of the listed types turn into a
        // one-line summary.
        if (_s.Web is null) return;
        try { await LoadWeb(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            WebSummary = "Web protection could not be checked: " + FirstLine(ex.Message, ex.GetType().Name);
        }
    }

    private async Task LoadWeb()
    {
        var web = RequireWeb();
        var states = await Task.Run(() => web.ReadSettings());
        // The last field is true when the row can be switched on, using the same test as
        // EnableAllRecommendedAsync.
        Replace(WebSettings, states.Select(s => new WebSettingRow(s.Id, s.Name, s.Display, s.Description, s.IsOn != true && !s.ManagedByPolicy)));

        LoadAdStatus(web);

        // Off settings and unreadable settings are counted separately for the summary.
        var off = states.Count(s => s.IsOn == false);
        var unknown = states.Count(s => s.IsOn is null);

        try
        {
            // An InvalidDataException from BlockStatus shows its message as the block-list text.
            var status = await Task.Run(() => web.BlockStatus());
            // A list updated more than seven days ago (UTC) gets an extra note asking for an
            // update.
            BlocklistText = !status.Active
                ? "Off: ALNETO is not blocking any sites through the hosts file."
                : $"Active: blocking {status.Count:N0} known-malicious domains"
                  + (status.Source is null ? "" : $" from {status.Source}")
                  + (status.Updated is { } u ? $", updated {u.LocalDateTime:yyyy-MM-dd HH:mm}" : "")
                  + (status.Updated is { } t && DateTimeOffset.UtcNow - t > TimeSpan.FromDays(7) ? " (over a week old: update it)" : "")
                  + ".";
        }
        catch (InvalidDataException ex)
        {
            BlocklistText = ex.Message;
        }

        // Off settings are reported before unreadable ones. The hint about Administrator appears
        // only when the program is not elevated.
        WebSummary = off == 0 && unknown == 0
            ? "All recommended web protections are on."
            : off > 0
                ? $"{off} recommended web protection(s) are off. Select one and choose 'Turn on', or use 'Turn on all recommended'."
                : $"{unknown} setting(s) could not be read" + (_s.IsElevated ? "." : " (restart ALNETO as Administrator to see them).");
    }

    private void OnPropertyChangedDownloadText() => RaiseChanged(nameof(DownloadWatchButtonText));

    // ---- safe Wi-Fi ----------------------------------------------------

    public bool WifiAvailable => _s.Wifi is not null;

    public string? WifiHeadline { get => _wifiHeadline; private set => Set(ref _wifiHeadline, value); }

    public string? WifiDetail { get => _wifiDetail; private set => Set(ref _wifiDetail, value); }

    /// <summary>Risk level of the last Wi-Fi check: Safe, Caution, Danger or Unknown.</summary>
    public string? WifiRiskLevel { get => _wifiRiskLevel; private set => Set(ref _wifiRiskLevel, value); }

    public bool WifiAutoVpn
    {
        get => _wifiAutoVpn;
        private set { if (Set(ref _wifiAutoVpn, value)) RaiseChanged(nameof(WifiAutoVpnText)); }
    }

    public string WifiAutoVpnText => WifiAutoVpn
        ? "On: ALNETO connects the VPN by itself when you join an open or weakly protected Wi-Fi network (while ALNETO is open)."
        : "Off: ALNETO only warns you about unsafe Wi-Fi.";

    public Task CheckWifiAsync() => Guard("Wi-Fi check", async () =>
    {
        // The headline in Status was set by CheckWifiCore through WifiHeadline.
        var st = await CheckWifiCore();
        Status = st.Connected
            ? $"Wi-Fi checked: {WifiHeadline}. Nothing was changed."
            : "Not connected to Wi-Fi.";
    });

    /// <summary>
    /// Switching the auto-VPN on or off is done inside ApplyWifiAutoVpnAsync.
    /// </summary>
    public Task SetWifiAutoVpnAsync(bool on) => Guard("Wi-Fi auto-VPN", () => ApplyWifiAutoVpnAsync(on));

    /// <summary>Brings the Wi-Fi auto-VPN back if the user had it on.</summary>
    public void ResumeWifiWatchIfWanted()
    {
        // The watch resumes only when Wi-Fi and VPN both exist and the stored wifiAutoVpn value is
        // true.
        if (_s.Wifi is null || _s.Vpn is null || !LoadPreference("wifiAutoVpn")) return;
        WifiAutoVpn = true;
        // checkFirst skips the first delay, so the network is checked right after startup.
        StartWifiWatch(checkFirst: true);
    }

    public void StopWifiWatch()
    {
        // Cancelling stops the old loop at its next wait. Clearing the field lets a new watch
        // start with a token of its own.
        _wifiCts?.Cancel();
        _wifiCts = null;
    }

    /// <summary>
    /// Background Wi-Fi watch. Nothing here changes the network.
    /// The VPN is only switched on when the network is rated unsafe and
    /// WifiAutoVpn is on.
    /// </summary>
    private void StartWifiWatch(bool checkFirst = false)
    {
        StopWifiWatch();
        // The loop captures this local token, not the field, so a later watch cannot keep an older
        // loop alive.
        var cts = _wifiCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            var first = checkFirst;
            while (!cts.IsCancellationRequested)
            {
                if (!first)
                {
                    // Cancellation during the wait ends the loop instead of running one more
                    // check.
                    try { await Task.Delay(_s.WifiInterval, cts.Token); }
                    catch (TaskCanceledException) { break; }
                }
                first = false;
                try
                {
                    var st = await Task.Run(() => _s.Wifi!.Check());
                    // Displaying the result goes through OnUi because this loop runs on the thread
                    // pool.
                    OnUi(() => ShowWifi(st));
                    await AutoVpnIfNeeded(st);
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Text.Json.JsonException)
                {
                    // A failed check must not stop the watch or touch VPN state.
                }
            }
        });
    }

    private async Task AutoVpnIfNeeded(WifiStatus st)
    {
        if (!WifiAutoVpn || _s.Vpn is null) return;
        // A safe result clears the remembered network, so going back to an unsafe one later tries
        // again.
        if (!st.Unsafe) { _autoVpnTriedFor = null; return; }

        var net = st.Ssid ?? "";
        // At most one attempt is made per network name. A missing SSID is stored as an empty
        // string.
        if (_autoVpnTriedFor == net) return;          // already decided for this network
        _autoVpnTriedFor = net;

        var state = await Task.Run(() => _s.Vpn.GetStatus().State);
        // When the VPN is already connected or connecting, it is left alone.
        if (state is VpnState.Connected or VpnState.Connecting) return;

        // The user already agreed when switching the auto-VPN on, so this confirmer skips the
        // prompt.
        var approval = new PreApprovedConfirmer("wifi auto-VPN switched on by the user");
        var r = await Task.Run(() => _s.Vpn.Connect(approval));
        _s.Audit.Write("wifi.autovpn", r.Ok ? "connected" : "failed",
            new Dictionary<string, string> { ["risk"] = st.Risk.ToString(), ["message"] = r.Message });
        var msg = r.Ok
            ? $"Unsafe Wi-Fi ({st.Ssid}): ALNETO turned the VPN on for you."
            : $"Unsafe Wi-Fi ({st.Ssid}): ALNETO could not turn the VPN on. {r.Message}";
        // Status and the notification are set on the UI context. The last argument of the event
        // marks a failure.
        OnUi(() => { Status = msg; Notify?.Invoke(this, new NotifyEventArgs("Wi-Fi", msg, !r.Ok)); });
        if (r.Ok)
        {
            // The wait of VpnSettle gives the connection time to settle before the VPN panel is
            // read again.
            await Task.Delay(_s.VpnSettle);
            OnUi(() => { _ = LoadVpnQuietlyAsync(); });
        }
    }

    private void ShowWifi(WifiStatus st)
    {
        WifiRiskLevel = st.Risk.ToString();
        // When not connected, the headline says "Not on Wi-Fi" regardless of the risk value.
        WifiHeadline = !st.Connected ? "Not on Wi-Fi"
            : st.Risk switch
            {
                WifiRisk.Safe => $"\"{st.Ssid}\" looks safe",
                WifiRisk.Caution => $"\"{st.Ssid}\" is weakly protected",
                WifiRisk.Danger => $"\"{st.Ssid}\" is NOT safe",
                _ => $"\"{st.Ssid}\": protection unknown"
            };

        // The check's own reasons come first, followed by the connection details.
        var lines = new List<string>(st.Reasons);
        if (st.Connected)
        {
            // Empty authentication or cipher strings are shown as "unknown", and the signal is
            // added only when known.
            lines.Add($"Protection: {(st.Authentication.Length == 0 ? "unknown" : st.Authentication)}, "
                      + $"encryption: {(st.Cipher.Length == 0 ? "unknown" : st.Cipher)}."
                      + (st.Signal is null ? "" : $" Signal: {st.Signal}."));
            if (st.NetworkCategory is not null)
                lines.Add($"Windows treats this network as: {st.NetworkCategory}.");
        }
        WifiDetail = string.Join("\n", lines);
    }

    private void MarkWatchStopped()
    {
        WatchRunning = false;
    }

    internal static string TriState(bool? value, string on = "On", string off = "OFF") =>
        value is null ? "Unknown" : value.Value ? on : off;

    /// <summary>
    /// The blocks are read with the same argument of 30 that LoadShield uses.
    /// </summary>
    private IReadOnlyList<ShieldBlock> RecentShieldBlocks() => _shield.RecentBlocks(30);
}
