using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Alneto.Core;

namespace Alneto.App;

/// <summary>
/// State and commands behind the ALNETO screen. Every long operation runs on a worker thread and the
/// screen stays responsive.
/// </summary>
public sealed partial class DashboardModel : NotifyBase
{
    /// <summary>
    /// Start blocking ad and tracking servers. The list is downloaded first and shown in the
    /// confirmation before anything is applied; without a URL the default reputable list is used.
    /// </summary>
    public Task EnableAdBlockAsync(string? url = null) => Guard("Ad blocker", async () =>
    {
        var web = RequireWeb();
        var uri = new Uri(url ?? "https://pgl.yoyo.org/adservers/serverlist.php?hostformat=hosts&showintro=0&mimetype=plaintext");
        Status = "Downloading the ad and tracker list from " + uri.Host
               + " (nothing changes until you confirm)...";
        var list = await web.DownloadBlocklistAsync(uri);
        var rec = await Task.Run(() => web.ApplyBlocklist(
            list, url == null ? "Peter Lowe's ad and tracking server list" : uri.Host, _s.Confirmer, BlockListKind.Ads));
        await LoadWeb();
        await LoadChanges();
        Status = $"Ad blocker on: {list.Domains.Count:N0} ad and tracking servers blocked. " +
                 $"Undo any time on the Changes tab (id {rec.Id[..8]}).";
    });

    /// <summary>
    /// Import an ad and tracker list the person has already obtained (a file). ALNETO reads it and
    /// checks it is a plausible list; it never fetches anything itself.
    /// </summary>
    public Task ImportAdListAsync(string path) => Guard("Ad list import", async () =>
    {
        var web = RequireWeb();
        Status = "Reading the list (nothing changes until you confirm)...";
        var list = await Task.Run(() => BlocklistParser.Parse(File.ReadAllText(path)));
        var rec = await Task.Run(() => web.ApplyBlocklist(list, path, _s.Confirmer, BlockListKind.Ads));
        await LoadWeb();
        await LoadChanges();
        Status = $"Ad blocker on: {list.Domains.Count:N0} ad and tracking servers blocked. " +
                 $"Undo any time on the Changes tab (id {rec.Id[..8]}).";
    });

    /// <summary>Turn ad blocking off again.</summary>
    public Task DisableAdBlockAsync() => Guard("Ad blocker", async () =>
    {
        var web = RequireWeb();
        var rec = await Task.Run(() => web.RemoveBlocklist(_s.Confirmer, BlockListKind.Ads));
        await LoadWeb();
        await LoadChanges();
        Status = "Ad blocker off. Undo on the Changes tab turns it back on (id " + rec.Id[..8] + ").";
    });

    private void LoadAdStatus(WebProtection web)
    {
        try
        {
            var ad = web.BlockStatus(BlockListKind.Ads);
            AdBlockText = ad.Active
                ? $"On: blocking {ad.Count:N0} ad and tracking servers" +
                  (ad.Source == null ? "" : " from " + ad.Source) +
                  (ad.Updated is { } t ? $", updated {t.LocalDateTime:yyyy-MM-dd HH:mm}" : "") + "."
                : "Off: ads and trackers are not blocked by ALNETO.";
        }
        catch (InvalidDataException e)
        {
            // A damaged list file is something the dashboard should explain, not crash.
            AdBlockText = e.Message;
        }
    }

    /// <summary>Start recording which tracker and ad servers this computer contacts.</summary>
    public void StartTrackerLog(bool remember = true)
    {
        if (TrackerLogRunning) return;
        if (!TrackerLogAvailable) { Status = "The tracker log is not available here."; return; }
        var trackers = EnsureTrackers();
        _trackerCts = new CancellationTokenSource();
        var ct = _trackerCts.Token;
        TrackerLogRunning = true;
        _s.Audit.Write("web.trackers.log", "started");
        if (remember) SavePreference(true, "logTrackers");
        Status = "Tracker log on. ALNETO notes which tracking and ad servers this computer contacts. " +
                 "Only tracker names are kept, on this computer.";
        _trackerTask = Task.Run(() => TrackerLoop(trackers, ct));
    }

    /// <summary>Records tracker sightings each interval until stopped.</summary>
    private async Task TrackerLoop(TrackerMonitor trackers, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                trackers.Poll();
                OnUi(() => ShowTrackers(trackers.Sightings));
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Text.Json.JsonException)
            {
                // A failed sample is reported and skipped; the log goes on.
                OnUi(() => Status = "Tracker log: a check failed: " + FirstLine(ex.Message, ex.GetType().Name));
            }
            try { await Task.Delay(_s.TrackerInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Stop recording tracker sightings.</summary>
    public async Task StopTrackerLogAsync(bool remember = true)
    {
        if (!TrackerLogRunning) return;
        _trackerCts?.Cancel();
        if (_trackerTask != null) await _trackerTask;
        TrackerLogRunning = false;
        _s.Audit.Write("web.trackers.log", "stopped");
        if (remember) SavePreference(false, "logTrackers");
        Status = "Tracker log stopped. What was recorded so far is kept until you clear it.";
    }

    public void ResumeTrackerLogIfWanted()
    {
        if (TrackerLogAvailable) ShowTrackers(EnsureTrackers().Sightings);   // show what was recorded earlier
        if (TrackerLogAvailable && LoadPreference("logTrackers")) StartTrackerLog(remember: false);
    }

    /// <summary>Clear the tracker log after confirmation.</summary>
    public Task ClearTrackerLogAsync() => Guard("Clear tracker log", ClearTrackers);

    /// <summary>Take one sample immediately.</summary>
    public async Task PollTrackersOnceAsync()
    {
        var trackers = EnsureTrackers();
        await Task.Run(trackers.Poll);
        if (TrackerLogAvailable)
        {
            ShowTrackers(trackers.Sightings);
        }
    }

    private TrackerMonitor EnsureTrackers()
    {
        var web = RequireWeb();
        if (_s.TrackerLogFile == null) throw new InvalidOperationException("The tracker log is not available here.");
        return _trackers ??= new TrackerMonitor(_s.Shell, _s.Audit, _s.TrackerLogFile, () => web.BlockedDomains(BlockListKind.Ads), null);
    }

    private void ShowTrackers(IReadOnlyList<TrackerSighting> all)
    {
        // Fill the existing rows rather than replacing the collection: swapping the ItemsSource of a
        // virtualised list on every poll rebuilds its rows and resets what the person has scrolled to and
        // selected.
        Replace(TrackerRows, all.OrderByDescending(s => s.LastSeen).Select(s => new TrackerRow(
            s.Company,
            s.Domain,
            s.Category,
            s.Times,
            s.LastSeen.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            s.Blocked ? "Blocked" : "Allowed")));

        if (all.Count == 0)
        {
            TrackerSummary = "The tracker log is empty.";
            return;
        }
        var companies = all.Select(s => s.Company).Distinct().Count();
        var blocked = all.Count(s => s.Blocked);
        var topCompanies = all
            .GroupBy(s => s.Company)
            .OrderByDescending(g => g.Sum(s => s.Times))
            .Select(g => g.Key)
            .Take(3);
        TrackerSummary = $"{all.Count} tracking server(s) from {companies} compan" +
                         $"{(companies == 1 ? "y" : "ies")} seen; {blocked} blocked. " +
                         $"Most active: {string.Join(", ", topCompanies)}.";
    }

    public bool UsbAvailable => _s.Drives != null;

    public string? UsbDrivesText { get => _usbDrivesText; private set => Set(ref _usbDrivesText, value); }

    public bool UsbAutoScanRunning
    {
        get => _usbAutoScanRunning;
        private set { if (Set(ref _usbAutoScanRunning, value)) RaiseChanged(nameof(UsbButtonText)); }
    }

    public string UsbButtonText => UsbAutoScanRunning
        ? "Stop auto-scanning USB drives"
        : "Start auto-scanning USB drives";

    /// <summary>Raised when a USB scan finds a threat or has warnings.</summary>
    public event EventHandler<NotifyEventArgs>? Notify;

    private UsbScanner RequireUsb() => new(_s.Shell, _s.Audit, _s.Drives ?? throw new InvalidOperationException(
        "USB scanning is not available in this build."), null);

    /// <summary>
    /// Start scanning USB drives. If <paramref name="remember"/> is true (the default), the choice is
    /// saved so ALNETO can pick it up again next time it opens.
    /// </summary>
    public void StartUsbAutoScan(bool remember = true)
    {
        if (UsbAutoScanRunning) return;
        if (_s.Drives == null) { Status = "USB scanning is not available here."; return; }
        _usbWatcher = new UsbWatcher(RequireUsb(), d => OnUi(() =>
            Status = "USB drive plugged in: " + UsbScanner.Describe(d) + ". Scanning it with Microsoft Defender..."),
            OnUsbResult, _s.UsbInterval);
        UsbAutoScanRunning = true;
        _s.Audit.Write("usb.autoscan", "started");
        if (remember) SavePreference(true, "scanUsb");
        Status = "USB auto-scan is on: every drive you plug in while ALNETO is open is scanned by " +
                 "Defender. ALNETO changes nothing on the drive.";
    }

    /// <summary>
    /// Stop scanning USB drives. <paramref name="remember"/> controls whether ALNETO remembers that
    /// you turned it off, so a manual toggle is not undone when ALNETO opens again.
    /// </summary>
    public void StopUsbAutoScan(bool remember = true)
    {
        if (!UsbAutoScanRunning) return;
        _usbWatcher?.Dispose();
        _usbWatcher = null;
        UsbAutoScanRunning = false;
        _s.Audit.Write("usb.autoscan", "stopped");
        if (remember) SavePreference(false, "scanUsb");
        Status = "USB auto-scan stopped.";
    }

    /// <summary>
    /// Turn USB auto-scan on if the person had it on the last time ALNETO was used. Called when the
    /// dashboard opens; does nothing the first time ALNETO runs.
    /// </summary>
    public void ResumeUsbAutoScanIfWanted()
    {
        if (UsbAvailable && LoadPreference("scanUsb")) StartUsbAutoScan(remember: false);
    }

    public Task ScanUsbNowAsync() => Guard("USB scan", async () =>
    {
        var scanner = RequireUsb();
        var drives = await Task.Run(scanner.ListDrives);
        UsbDrivesText = drives.Count == 0
            ? "No USB drives are plugged in right now."
            : "Plugged in now: " + string.Join(", ", drives.Select(d =>
                UsbScanner.Describe(d) + ", " + Size(d.SizeBytes)));
        if (drives.Count == 0) { await LoadUsbDrives(); Status = "No USB drives to scan."; return; }
        foreach (var drive in drives)
        {
            Status = "Scanning " + UsbScanner.Describe(drive) + " with Microsoft Defender...";
            var result = await Task.Run(() => scanner.Scan(drive));
            OnUsbResult(result);
        }
        await LoadUsbDrives();
        Status = "USB scan finished. Results are listed on this tab.";
    });

    public Task RefreshUsbAsync() => Guard("USB drives", LoadUsbDrives);

    private async Task LoadUsbDrives()
    {
        if (_s.Drives == null) { UsbDrivesText = "USB scanning is not available here."; return; }
        var drives = await Task.Run(() => RequireUsb().ListDrives());
        UsbDrivesText = drives.Count == 0
            ? "No USB drives are plugged in right now."
            : "Plugged in now: " + string.Join(", ", drives.Select(d =>
                UsbScanner.Describe(d) + ", " + Size(d.SizeBytes)));
    }

    private void OnUsbResult(UsbScanResult r)
    {
        var verdict = r.Verdict switch { UsbVerdict.Clean => r.Warnings.Count > 0 ? "Check warnings" : "Clean",
                                         UsbVerdict.Threats => "THREAT", _ => "Not scanned" };
        void apply()
        {
            UsbEvents.Insert(0, new UsbRow(
                r.Time.LocalDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                UsbScanner.Describe(r.Drive), verdict,
                string.Join(" ", new[] { r.Message }.Concat(r.Warnings))));
            while (UsbEvents.Count > 200) UsbEvents.RemoveAt(UsbEvents.Count - 1);
            Status = r.Message;
            if (r.Verdict == UsbVerdict.Threats || r.Warnings.Count > 0)
                Notify?.Invoke(this, new NotifyEventArgs("USB drive", r.Message, r.Verdict == UsbVerdict.Threats));
        }
        OnUi(apply);
    }
    public bool VpnAvailable => _s.Vpn != null;

    public string? VpnHeadline { get => _vpnHeadline; private set => Set(ref _vpnHeadline, value); }

    public string? VpnDetail { get => _vpnDetail; private set => Set(ref _vpnDetail, value); }

    public string? VpnKillSwitchText { get => _vpnKillSwitchText; private set => Set(ref _vpnKillSwitchText, value); }

    /// <summary>True while the VPN tunnel is up or coming up; drives the Connect/Disconnect buttons.</summary>
    public bool VpnConnected { get => _vpnConnected; private set => Set(ref _vpnConnected, value); }

    public bool VpnHasConfig { get => _vpnHasConfig; private set => Set(ref _vpnHasConfig, value); }

    public bool VpnKillSwitchOn { get => _vpnKillSwitchOn; private set => Set(ref _vpnKillSwitchOn, value); }

    /// <summary>True when WireGuard is not installed, so the app can show a download button.</summary>
    public bool VpnWireGuardMissing { get => _vpnWireGuardMissing; private set => Set(ref _vpnWireGuardMissing, value); }

    /// <summary>Where to get WireGuard. ALNETO drives the official free app and never bundles it.</summary>
    public string VpnInstallHelp =>
        "The VPN uses the free, official WireGuard app. Download it from " +
        WireGuardDownloadPage + " (Windows installer), install it, then come back here.";

    /// <summary>Import a WireGuard configuration file (.conf). Previews the change first.</summary>
    public Task ImportVpnConfigAsync(string path) => VpnAction("VPN import",
        vpn => vpn.Import(path, _s.Confirmer));

    public Task ConnectVpnAsync() => VpnAction("VPN connect", vpn => vpn.Connect(_s.Confirmer), settle: true);
    public Task DisconnectVpnAsync() => VpnAction("VPN disconnect", vpn => vpn.Disconnect(_s.Confirmer));
    public Task SetVpnKillSwitchAsync(bool on) => VpnAction("Kill switch", vpn => vpn.SetKillSwitch(on, _s.Confirmer));

    public Task RefreshVpnAsync() => Guard("VPN status", LoadVpn);

    public string? VpnServersSummary { get => _vpnServersSummary; private set => Set(ref _vpnServersSummary, value); }

    /// <summary>Connect to VPN with the fastest server: tests every server first, then connects to
    /// the one that answers quickest. If none answer (no network), it falls back to picking one.</summary>
    public Task ConnectFastestVpnAsync() => Guard("Connect to fastest", async () =>
    {
        var vpn = _s.Vpn ?? throw new InvalidOperationException("The VPN is not available in this build.");
        Status = "Testing your VPN servers to find the fastest (a few seconds)...";
        var r = await Task.Run(() => vpn.ConnectFastest(_s.Confirmer));
        RecordSpeeds(vpn.LastSpeedTest);
        if (r.Ok) await Task.Delay(_s.VpnSettle);
        await LoadVpn();
        Status = r.Message;
    });

    /// <summary>Test every server and show how fast each answers. Connects to nothing.</summary>
    public Task TestVpnServersAsync() => Guard("Speed test", async () =>
    {
        await LoadVpn();
        Status = "Testing " + VpnServers.Count + " VPN server(s)...";
        var vpn = _s.Vpn ?? throw new InvalidOperationException("The VPN is not available in this build.");
        var results = await Task.Run(() => vpn.TestServers());
        RecordSpeeds(results);
        ShowServers(await Task.Run(vpn.ListServers));
        var reachable = results.Where(r => r.Ms.HasValue).OrderBy(r => r.Ms).ToList();
        Status = reachable.Count == 0
            ? "No VPN server answered. Check your internet connection and that the VPN server is running."
            : $"Fastest right now: {reachable[0].Server.Name}, {reachable[0].Ms} ms to answer.";
    });

    /// <summary>Connect to one specific VPN server by name.</summary>
    public Task ConnectVpnServerAsync(string name) =>
        VpnAction("VPN connect", vpn => vpn.ConnectTo(name, _s.Confirmer), settle: true);

    /// <summary>Remove a stored VPN server after showing the change.</summary>
    public Task RemoveVpnServerAsync(string name) =>
        VpnAction("Remove server", vpn => vpn.RemoveServer(name, _s.Confirmer));

    private void RecordSpeeds(IEnumerable<VpnSpeedResult> results)
    {
        lock (_vpnSpeeds)
        {
            _vpnSpeeds.Clear();
            foreach (var r in results) _vpnSpeeds[r.Server.Name] = r;
        }
    }

    private void ShowServers(IReadOnlyList<VpnServer> servers)
    {
        Dictionary<string, VpnSpeedResult> speeds;
        lock (_vpnSpeeds) speeds = new Dictionary<string, VpnSpeedResult>(_vpnSpeeds, StringComparer.OrdinalIgnoreCase);
        var rows = servers
            .Select(s => new { Server = s, Speed = speeds.GetValueOrDefault(s.Name) })
            .OrderBy(x => x.Speed == null ? 1 : (x.Speed.Ms.HasValue ? 0 : 2))
            .ThenBy(x => x.Speed?.Ms ?? long.MaxValue)
            .ThenBy(x => x.Server.Name)
            .Select(x => new VpnServerRow(
                x.Server.Name,
                x.Server.Endpoint,
                x.Speed == null ? "not tested"
                    : x.Speed.Ms is { } ms ? $"{ms} ms" + (x.Speed.Lost > 0 ? $" ({x.Speed.Lost}/{x.Speed.Tries} lost)" : "")
                    : "no answer",
                x.Server.IsActive ? "Yes" : ""));
        Replace(VpnServers, rows);
        var active = servers.FirstOrDefault(s => s.IsActive);
        VpnServersSummary = servers.Count == 0
            ? "No servers yet. Import a WireGuard settings file to add one."
            : $"{servers.Count} server(s) saved."
                + (active == null ? "" : " In use: " + active.Name + ".")
                + (servers.Count == 1 ? " Import more servers so ALNETO can pick the fastest." : "");
    }

    /// <summary>
    /// Fill the VPN card quietly in the background. What it finds, including a status that could not
    /// be read, is shown on the card itself, because a message box about a settings file would be
    /// unexpected here.
    /// </summary>
    public async Task LoadVpnQuietlyAsync()
    {
        if (_s.Vpn == null) return;
        try { await LoadVpn(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException)
        {
            VpnHeadline = "VPN status could not be read";
            VpnDetail = FirstLine(ex.Message, ex.GetType().Name);
        }
    }

    private Task VpnAction(string name, Func<VpnManager, VpnResult> action, bool settle = false) =>
        Guard(name, async () =>
        {
            var vpn = _s.Vpn ?? throw new InvalidOperationException("The VPN is not available in this build.");
            var r = await Task.Run(() => action(vpn));
            if (r.Ok && settle) await Task.Delay(_s.VpnSettle);   // let the tunnel reach the VPN server
            await LoadVpn();
            Status = r.Message;
        });

    private void ShowVpn(VpnStatus st, WireGuardConfig? cfg)
    {
        VpnWireGuardMissing = st.State == VpnState.NotInstalled;
        VpnHasConfig = cfg != null;
        VpnConnected = st.State is VpnState.Connected or VpnState.Connecting;
        VpnKillSwitchOn = cfg?.KillSwitchOn ?? false;
        VpnHeadline = st.State switch
        {
            VpnState.NotInstalled => "WireGuard is not installed",
            VpnState.NoTunnel => "No VPN set up yet",
            VpnState.Disconnected => "Off: not protected by the VPN",
            VpnState.Connecting => "Connecting",
            VpnState.Connected => "On: your traffic goes through the VPN",
            _ => "Problem"
        };
        var lines = new List<string>();
        if (st.State != VpnState.Connected || st.Message != "Connected.") lines.Add(st.Message);
        if (cfg != null)
        {
            lines.Add("Server: " + cfg.Endpoints);
            lines.Add(cfg.RoutesAllTraffic
                ? "All internet traffic goes through the VPN."
                : "Only some addresses go through the VPN (split tunnel).");
            if (cfg.Dns.Count > 0) lines.Add("DNS: " + string.Join(", ", cfg.Dns));
        }
        if (st.LastHandshake is { } hs)
            lines.Add("Last contact with server: " + hs.LocalDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        if (st.State == VpnState.Connected)
            lines.Add($"Data: {Size(st.ReceivedBytes)} received, {Size(st.SentBytes)} sent.");
        VpnDetail = string.Join("\n", lines);
        VpnKillSwitchText = cfg == null
            ? "Import a config first."
            : !cfg.RoutesAllTraffic
                ? "Not available: this config only sends some traffic through the VPN."
                : cfg.KillSwitchOn
                    ? "On: while the VPN is on, anything that tries to go around it is blocked."
                    : "Off: if the VPN drops, apps can connect without it.";
    }

    private static string Size(long bytes) => bytes switch
    {
        >= 1 << 30 => $"{bytes / 1_073_741_824.0:0.0} GB",
        >= 1 << 20 => $"{bytes / 1_048_576.0:0.0} MB",
        >= 1 << 10 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} bytes",
    };

    // ---- web protection ----

    public AsyncCommand RefreshWebCommand { get; private set; } = null!;
    /// <summary>Applies every web protection setting ALNETO has.</summary>
    public AsyncCommand EnableAllWebCommand { get; private set; } = null!;
    /// <summary>Downloads and applies the default ad and tracker list.</summary>
    public AsyncCommand UpdateBlocklistCommand { get; private set; } = null!;
    /// <summary>Turns the ad and tracker list off.</summary>
    public AsyncCommand RemoveBlocklistCommand { get; private set; } = null!;
    /// <summary>True when web protection is available here.</summary>
    public bool WebAvailable => _s.Web != null;

    /// <summary>True when Microsoft Defender and a downloads folder are available to check files.</summary>
    public bool DownloadScanAvailable => _s.Web != null && _s.DownloadsFolder != null;

    /// <summary>The folder that gets checked automatically, shown so the person knows exactly which folder.</summary>
    public string DownloadsFolder => _s.DownloadsFolder ?? "(not available)";

    /// <summary>True when a VirusTotal key is saved and so "And VirusTotal" has something to check with.</summary>
    public bool VirusTotalConfigured => !string.IsNullOrWhiteSpace(_s.VirusTotalKey());
}
