/*
 * Runs the read-only whole-machine assessment and turns its results into the dashboard's bound
 * collections. It also holds the shared display helpers and the properties and commands of the
 * protection controls. DoRefresh snapshots the behaviour alerts, runs the assessment on the thread
 * pool, scores it, and stores the data and score for RebuildLists. It then reloads quarantine,
 * changes, web status and licence in sequence. Every firewall, shield, schedule and auto-start
 * action follows one pattern. The Core call runs on the thread pool with the confirmer, which
 * returns a journal record. The matching panel and the Changes list are then reloaded, and Status
 * shows the first eight characters of the record id for undo.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Alneto.Core;

namespace Alneto.App;

/// <summary>
/// The view-model for the Alneto dashboard.
/// </summary>
public sealed partial class DashboardModel : NotifyBase
{
    // ---------------------------------------------------------- commands ----

    /// <summary>
    /// The whole-machine read-only assessment. Every collector failure degrades into a note; it
    /// never becomes an exception that escapes here.
    /// </summary>
    private async Task DoRefresh()
    {
        // Status is set before the long assessment starts, so the user sees progress while it
        // runs.
        Status = "Checking this computer (read-only)...";

        List<BehaviorAlert> alerts;
        // The list is copied under _alertLock because AddAlert can append at the same time. The
        // runner then works on a stable snapshot.
        lock (_alertLock) alerts = _allAlerts.ToList();

        // A new AssessmentRunner is built for every refresh and runs off the UI thread.
        var data = await Task.Run(() =>
            new AssessmentRunner(_s.Shell, _s.Audit, _s.Registry, _s.StartupFolders).Run(alerts));
        var risk = RiskScorer.Score(data.ToInputs());

        // Both values are kept so RebuildLists can filter the results again when a show-all switch
        // changes, without running the assessment again.
        _lastData = data;
        _lastRisk = risk;

        Score = risk.Score;
        Band = risk.Band;
        HasResult = true;

        Replace(Contributions, risk.Contributions);
        // Unknown risk factors and collector notes are merged into one semicolon-separated line.
        UnknownText = string.Join("; ", risk.Unknown.Concat(data.Notes));
        Replace(Posture, PostureRows(data.Posture));
        // Threats are sorted with active ones first, then by higher severity id. An active id-2
        // threat is listed before an inactive id-5 one.
        Replace(Threats, data.Threats
            .OrderByDescending(t => t.IsActive).ThenByDescending(t => t.SeverityId)
            .Select(t => new ThreatRow(t.Name, SeverityName(t.SeverityId), t.IsActive ? "ACTIVE" : "not active",
                t.Resources.Count == 0 ? "(no items listed)" : string.Join("; ", t.Resources))));

        // The follow-up loads run one after another, and Status changes only after all of them
        // finish.
        RebuildLists();
        await LoadQuarantine();
        await LoadChanges();
        await LoadWebQuietly();
        RefreshLicense();

        // The time shown comes from DateTime.Now, so it is the machine's local clock.
        Status = $"Checked at {DateTime.Now:HH:mm}. Nothing was changed. {risk.Contributions.Count} risk factor(s) found.";
    }

    private void RebuildLists()
    {
        // Before the first refresh there is nothing to filter, so both lists keep their current
        // contents.
        if (_lastData is null) return;

        // When ShowAllStartup is off, only flagged entries are listed. Each row keeps the original
        // item for later actions.
        Replace(Startup, _lastData.Startup
            .Where(s => ShowAllStartup || s.IsFlagged)
            .Select(s => new StartupRow(s.Source, s.Name, s.Command, string.Join("; ", s.Flags), s)));

        // A connection with no process name shows "?".
        Replace(Connections, _lastData.Connections
            .Where(c => ShowAllNetwork || c.IsFlagged)
            .Select(c => new ConnectionRow(c.ProcessName ?? "?", c.Pid,
                $"{c.RemoteAddress}:{c.RemotePort}", string.Join("; ", c.Flags))));
    }

    private async Task LoadQuarantine()
    {
        // List runs on the thread pool. A missing reason is shown as an empty string.
        var items = await Task.Run(() => _s.Quarantine.List());
        Replace(QuarantineItems, items.Select(e => new QuarantineRow(
            e.Id, e.OriginalPath, e.Sha256,
            e.QuarantinedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            e.Reason ?? "")));
    }

    private async Task LoadChanges()
    {
        var cleanup = await Task.Run(() => _s.Remediator.List());
        // Without web protection, an empty list stands in for it, so the merge below still works.
        var web = _s.Web is null ? new List<WebChangeRecord>() : await Task.Run(() => _s.Web.List().ToList());

        // Each row is paired with its timestamp for sorting across stores. The last field tags the
        // store ("fix", "web" or "journal"), and UndoChangeAsync uses it to send the undo to the
        // right place.
        var rows = cleanup.Select(r => (r.Time, new ChangeRow(r.Id,
                r.Time.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                r.Title, r.Status.ToString(), r.Note ?? "", "fix")))
            .Concat(web.Select(r => (r.Time, new ChangeRow(r.Id,
                r.Time.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                "Web protection: " + r.Title, r.Status.ToString(), r.Note ?? "", "web"))));
        if (_s.Journal is not null)
        {
            var jr = await Task.Run(() => _s.Journal.List().ToList());
            rows = rows.Concat(jr.Select(r => (r.Time, new ChangeRow(r.Id,
                r.Time.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                r.Title, r.Status.ToString(), r.Note ?? "", "journal"))));
        }

        // Rows from all stores are sorted together, newest first.
        Replace(Changes, rows.OrderByDescending(x => x.Time).Select(x => x.Item2));
    }

    private void AddAlert(BehaviorAlert a)
    {
        // The lock is the same one DoRefresh uses for its snapshot. The visible list is changed
        // through OnUi and gets the newest alert at the top.
        lock (_alertLock) _allAlerts.Add(a);
        OnUi(() => Alerts.Insert(0, new AlertRow(a.Severity.ToString(), a.Rule, a.Description,
            a.Pid, a.ProcessName ?? "")));
    }

    // ------------------------------------------------------------- report ----

    private string WriteReport(AssessmentData data, RiskResult risk)
    {
        // The third argument to Build is passed as null.
        var report = ReportBuilder.Build(data, risk, null);
        Directory.CreateDirectory(_s.ReportsDir);
        // The stamp only has one-second resolution, so a second report in the same second becomes
        // "...-2", then "-3", and so on.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var baseName = Path.Combine(_s.ReportsDir, "alneto-report-" + stamp);
        // Don't overwrite an existing report if two are made in the same second.
        var n = 2;
        // Both extensions are checked, so neither file of an existing pair is ever overwritten.
        while (File.Exists(baseName + ".md") || File.Exists(baseName + ".html"))
        {
            baseName = Path.Combine(_s.ReportsDir, $"alneto-report-{stamp}-{n}");
            n++;
        }
        File.WriteAllText(baseName + ".md", report.Markdown);
        File.WriteAllText(baseName + ".html", report.Html);
        // The audit entry records the base path without an extension, which is also the value
        // returned.
        _s.Audit.Write("report.write", "ok", new Dictionary<string, string> { ["file"] = baseName, ["source"] = "dashboard" });
        return baseName;
    }

    // ----------------------------------------------------------- display ----

    private static IEnumerable<KeyValueRow> PostureRows(SecurityPosture? p)
    {
        // A null posture gives a single "Unknown" row instead of five rows.
        if (p is null) { yield return new KeyValueRow("Protection status", "Unknown"); yield break; }
        yield return new KeyValueRow("Defender antivirus", TriState(p.AntivirusEnabled, "On", "OFF"));
        yield return new KeyValueRow("Real-time protection", TriState(p.RealTimeProtection, "On", "OFF"));
        yield return new KeyValueRow("Tamper protection", TriState(p.TamperProtection, "On", "OFF"));
        // A known signature age is shown in days. A null age shows "Unknown".
        yield return new KeyValueRow("Signatures", p.SignatureAgeDays is { } d ? $"{d} day(s) old" : "Unknown");
        yield return new KeyValueRow("Windows Firewall", TriState(p.FirewallEnabled, "On", "OFF"));
    }

    /// <summary>
    /// Only ids 5, 4, 2 and 1 have names. Any other id, such as 3 or 0, shows "Unknown".
    /// </summary>
    private static string SeverityName(int id) => id switch
    { 5 => "Severe", 4 => "High", 2 => "Moderate", 1 => "Low", _ => "Unknown" };

    private static string FirstLine(string? s, string fallback)
    {
        // Split with a count of 2 stops after the first newline, and only the trimmed first line
        // is kept. Input of "  \nmore" returns the fallback.
        var line = (s ?? string.Empty).Split('\n', 2)[0].Trim();
        return line.Length == 0 ? fallback : line;
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // The collection is cleared and then refilled one item at a time. A lazy LINQ query passed
        // in is evaluated here, on the caller's thread.
        target.Clear();
        foreach (var i in items) target.Add(i);
    }

    private void OnUi(Action a)
    {
        // The action runs inline when no context was captured or the caller is already on it.
        // Otherwise it is posted and runs later, after this method returns.
        if (_sync is null || SynchronizationContext.Current == _sync) a();
        else _sync.Post(_ => a(), null);
    }

    private void RefreshCommands()
    {
        // RefreshWebCommands handles web commands that may not have been created yet.
        RefreshCommand.Refresh();
        QuickScanCommand.Refresh();
        ReportCommand.Refresh();
        VerifyAuditCommand.Refresh();
        RefreshWebCommands();
    }

    // ============================================================ protection ===
    // Firewall, safer startup, scheduled scans, and the ransomware shield. Every
    // control here is a thin pass-through to a Alneto.Core class that owns the logic:
    // confirm in the UI, then undo on the Changes tab. Nothing in this region touches a
    // file on disk except through those classes.

    // -------------------------------------------------------- firewall ----

    public string FirewallHeadline { get => _firewallHeadline; private set => Set(ref _firewallHeadline, value); }

    public string FirewallDetail { get => _firewallDetail; private set => Set(ref _firewallDetail, value); }

    public bool FirewallAllOn { get => _firewallAllOn; private set => Set(ref _firewallAllOn, value); }

    /// <summary>
    /// The exception message is the text the user sees when a firewall action runs in a build
    /// without the firewall manager.
    /// </summary>
    private FirewallManager RequireFirewall()
        => _firewall ?? throw new InvalidOperationException("The firewall manager is not available in this build.");

    /// <summary>Ask Windows to turn a firewall profile on, after a confirmation dialog.</summary>
    public Task EnableFirewallProfileAsync(FirewallProfileRow row)
        => FirewallAction("Firewall", f => f.EnableProfile(row.Name, _s.Confirmer));

    /// <summary>Block a program's network traffic by adding a firewall rule.</summary>
    public Task BlockProgramAsync(string exe)
        => FirewallAction("Block program", f => f.BlockProgram(exe, _s.Confirmer));

    /// <summary>
    /// Only re-reads the firewall, so Status can truthfully say nothing was changed.
    /// </summary>
    public Task RefreshFirewallAsync()
        => Guard("Firewall", async () =>
        {
            await LoadFirewall();
            Status = "Firewall checked. Nothing was changed.";
        });

    /// <summary>
    /// The Core call runs off the UI thread and returns its journal record. Both the firewall panel
    /// and the Changes tab are then reloaded. rec.Id[..8] needs an id of at least eight characters.
    /// </summary>
    private Task FirewallAction(string name, Func<FirewallManager, JournalRecord> action)
        => Guard(name, async () =>
        {
            var fw = RequireFirewall();
            var rec = await Task.Run(() => action(fw));
            await LoadFirewall();
            await LoadChanges();
            Status = $"Done: {rec.Title}. You can undo this on the Changes tab (id {rec.Id[..8]}).";
        });

    /// <summary>
    /// For example, Action("NotConfigured", "Block") gives "Block (Windows default)". An explicit
    /// value such as "Allow" is passed through unchanged.
    /// </summary>
    private static string Action(string value, string standard) => value switch
    { "NotConfigured" or "" => standard + " (Windows default)", _ => value };

    // ------------------------------------- password & email checks ----

    public bool LeakAvailable => _s.Leaks is not null;

    public string LeakVerdict { get => _leakVerdict; private set => Set(ref _leakVerdict, value); }

    public string LeakDetail { get => _leakDetail; private set => Set(ref _leakDetail, value); }

    public string LeakLevel { get => _leakLevel; private set => Set(ref _leakLevel, value); }

    public string EmailVerdict { get => _emailVerdict; private set => Set(ref _emailVerdict, value); }

    public string EmailDetail { get => _emailDetail; private set => Set(ref _emailDetail, value); }

    /// <summary>
    /// HibpKey is called on every read of this property, so a key added while the program runs is
    /// picked up.
    /// </summary>
    public bool HibpKeyConfigured => !string.IsNullOrWhiteSpace(_s.HibpKey());

    /// <summary>
    /// The note switches between the two texts only on whether a key is present, not on whether the
    /// key works.
    /// </summary>
    public string EmailKeyNote => HibpKeyConfigured
        ? "A Have I Been Pwned API key is set up, so you can look up email addresses (ALNETO asks before sending one)."
        : "Email checks need a Have I Been Pwned API key, which is a paid subscription (from about US$4 a month) at https://haveibeenpwned.com/API/Key. Put it in the HIBP_API_KEY environment variable. You can also check an email address for free yourself at https://haveibeenpwned.com.";

    /// <summary>The password is hashed locally; only a 5-character prefix is ever sent out.</summary>
    public Task CheckPasswordAsync(string password) => Guard("Password check", async () =>
    {
        // Availability is checked before input, so a build without the checker reports that first.
        var checker = _s.Leaks ?? throw new InvalidOperationException("The password check is not available in this build.");
        if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Type a password to check first.");
        var res = await checker.CheckPasswordAsync(password);
        // LeakLevel uses only "Danger" or "Safe" here.
        LeakLevel = res.Found ? "Danger" : "Safe";
        LeakVerdict = res.Found ? "LEAKED: change this password" : "Not found in known breaches";
        LeakDetail = LeakChecker.Advice(res);
        Status = "Password checked. Only the first 5 characters of its fingerprint left this PC; the password was not sent or saved.";
    });

    /// <summary>An email address is only ever sent to Have I Been Pwned, and only after they confirm.</summary>
    public Task CheckEmailAsync(string email) => Guard("Email check", async () =>
    {
        var checker = _s.Leaks ?? throw new InvalidOperationException("The email check is not available in this build.");
        var res = await checker.CheckEmailAsync(email, _s.HibpKey(), _s.Confirmer);
        // The verdict counts every breach, but the detail lists at most the first 30, one per
        // line, with date, title and data classes.
        EmailVerdict = res.Found ? $"Found in {res.Breaches.Count} data breach(es)" : "Not found in any known data breach";
        EmailDetail = res.Found
            ? string.Join("\n", res.Breaches.Take(30).Select(b => $"{b.Date}  {b.Title}: {string.Join(", ", b.DataClasses)}"))
              + "\n\nChange the password on those sites (and anywhere you reused it), and turn on two-step sign-in where you can."
            : "Good news. Keep using unique passwords anyway.";
        Status = "Email address checked with Have I Been Pwned.";
    });

    /// <summary>
    /// Best-effort load of every protection status panel on startup. Each panel failure is
    /// recorded as an audit event and skipped, so one bad panel never blocks the others or
    /// the window opening.
    /// </summary>
    public async Task LoadProtectionQuietly()
    {
        // Loaders run in the order ProtectionLoaders yields them, each awaited before the next.
        // Exceptions of the four listed types are logged and skipped. Any other type leaves the
        // loop and skips the remaining panels.
        foreach (var (name, load) in ProtectionLoaders())
        {
            try
            {
                await load();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                                            or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // Only the first line of the message goes into the audit event, and the panel name
                // is the event detail.
                _s.Audit.Write("ui.error", name, new Dictionary<string, string> { ["message"] = FirstLine(ex.Message, "") });
            }
        }
    }

    // ================================================ protection controls ====

    private void InitProtection()
    {
        // Without a journal none of the four components is created. Their loaders are then skipped
        // and their actions throw "not available".
        if (_s.Journal is null) return;

        _shield = new RansomwareShield(_s.Shell, _s.Audit, _s.Journal);
        _firewall = new FirewallManager(_s.Shell, _s.Audit, _s.Journal);
        _scheduler = new ScanScheduler(_s.Shell, _s.Audit, _s.Journal);
        // Auto-start also needs a registry writer, so it can be missing while the other three
        // components exist.
        if (_s.RegistryWriter is not null)
            _autoStart = new AutoStart(_s.RegistryWriter, _s.Audit, _s.Journal);
    }

    /// <summary>
    /// Every startup status panel that is available in this build, with its name.
    /// </summary>
    private IEnumerable<(string Name, Func<Task> Load)> ProtectionLoaders()
    {
        // The USB panel is always listed, whatever this build provides. The other panels are
        // listed only when their component exists.
        yield return ("USB drives", LoadUsbDrives);
        if (_shield is not null) yield return ("Ransomware shield", LoadShield);
        if (_firewall is not null) yield return ("Firewall", LoadFirewall);
        if (_s.Wifi is not null) yield return ("Wi-Fi", LoadWifi);
        if (_scheduler is not null) yield return ("Scan schedule", LoadSchedule);
    }

    // -------------------------------------------- scheduled scans ----

    public string ScheduleText { get => _scheduleText; private set => Set(ref _scheduleText, value); }

    public string AutoStartText { get => _autoStartText; private set => Set(ref _autoStartText, value); }

    public ScanSchedule CurrentSchedule
    {
        get => _schedule;
        private set => Set(ref _schedule, value);
    }

    /// <summary>
    /// Apply the chosen scan schedule, after a confirmation dialog.
    /// </summary>
    public Task SetScanScheduleAsync(ScanSchedule wanted)
        => JournalAction("Scan schedule", () => (_scheduler ?? throw new InvalidOperationException(
            "Scheduled scans are not available in this build.")).Set(wanted, _s.Confirmer));

    /// <summary>
    /// The null checks run inside the lambda on the thread pool, so a missing component or program
    /// path turns into an exception inside JournalAction.
    /// </summary>
    public Task EnableAutoStartAsync()
        => JournalAction("Start with Windows", () => (_autoStart
                ?? throw new InvalidOperationException("Start with Windows is not available in this build.")).Enable(
                    _s.ExePath ?? throw new InvalidOperationException("ALNETO could not tell where its program file is."),
                    _s.Confirmer));

    public Task DisableAutoStartAsync()
        => JournalAction("Start with Windows", () => (_autoStart
                ?? throw new InvalidOperationException("Start with Windows is not available in this build.")).Disable(_s.Confirmer));

    public Task RefreshScheduleAsync()
        => Guard("Scan schedule", async () =>
        {
            await LoadSchedule();
            Status = "Scan schedule checked. Nothing was changed.";
        });

    /// <summary>
    /// This helper is shared by scan-schedule and auto-start actions. LoadSchedule refreshes both
    /// texts, and LoadChanges adds the new record.
    /// </summary>
    private Task JournalAction(string name, Func<JournalRecord> action)
        => Guard(name, async () =>
        {
            var rec = await Task.Run(action);
            await LoadSchedule();
            await LoadChanges();
            Status = $"Done: {rec.Title}. You can undo this on the Changes tab (id {rec.Id[..8]}).";
        });

    // ----------------------------------------------- ransomware shield ----

    public bool ShieldAvailable => _shield is not null;

    public string ShieldHeadline { get => _shieldHeadline; private set => Set(ref _shieldHeadline, value); }

    public string ShieldDetail { get => _shieldDetail; private set => Set(ref _shieldDetail, value); }

    public bool ShieldOn { get => _shieldOn; private set => Set(ref _shieldOn, value); }

    private RansomwareShield RequireShield()
        => _shield ?? throw new InvalidOperationException("The ransomware shield is not available in this build.");

    /// <summary>Change Defender's controlled-folder-access mode, after a confirmation dialog.</summary>
    public Task SetShieldModeAsync(ShieldMode mode)
        => ShieldAction("Ransomware shield", s => s.SetMode(mode, _s.Confirmer));

    /// <summary>Add a folder the user picked to Defender's protected list.</summary>
    public Task AddShieldFolderAsync(string folder)
        => ShieldAction("Protect folder", s => s.AddProtectedFolder(folder, _s.Confirmer));

    /// <summary>Let a named program be edited inside the chosen folders.</summary>
    public Task AllowShieldAppAsync(string exe)
        => ShieldAction("Allow program", s => s.AllowApp(exe, _s.Confirmer));

    public Task RefreshShieldAsync()
        => Guard("Ransomware shield", async () =>
        {
            await LoadShield();
            Status = "Ransomware shield checked. Nothing was changed.";
        });

    /// <summary>
    /// This follows the same pattern as FirewallAction but reloads the shield panel.
    /// </summary>
    private Task ShieldAction(string name, Func<RansomwareShield, JournalRecord> action)
        => Guard(name, async () =>
        {
            var shield = RequireShield();
            var rec = await Task.Run(() => action(shield));
            await LoadShield();
            await LoadChanges();
            Status = $"Done: {rec.Title}. You can undo this on the Changes tab (id {rec.Id[..8]}).";
        });

    // ---------------------------------------------------- tracker log ----

    public bool TrackerLogAvailable => _s.Web is not null && _s.TrackerLogFile is not null;

    public string AdBlockText { get => _adBlockText; private set => Set(ref _adBlockText, value); }

    public string TrackerSummary { get => _trackerSummary; private set => Set(ref _trackerSummary, value); }

    public bool TrackerLogRunning
    {
        get => _trackerLogRunning;
        // The button label is raised only when Set reports a real change.
        private set { if (Set(ref _trackerLogRunning, value)) RaiseChanged(nameof(TrackerLogButtonText)); }
    }

    public string TrackerLogButtonText => TrackerLogRunning ? "Stop tracker log" : "Start tracker log";
}
