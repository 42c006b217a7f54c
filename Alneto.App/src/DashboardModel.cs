/*
 * Holds the dashboard's window state as bound properties, observable lists and commands, and runs
 * the user's actions against the services passed in at construction. Most actions go through
 * Guard. Guard lets one action run at a time by checking and setting IsBusy, and turns exceptions
 * into a Status message; unexpected ones are also written to the audit log. Slow system work is
 * pushed onto Task.Run, and the bound properties are updated after each await. The behaviour watch
 * runs a separate background loop stopped by a cancellation source, and reports back through OnUi.
 * License gating is read from the gate service: RefreshLicense sets the feature rows and button
 * labels, and actions check or require a feature before doing any work.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using Alneto.Core;

namespace Alneto.App;

/// <summary>
/// The dashboard's state and actions, as a small view model. All work that
/// touches the system runs off the UI thread and reports back to it.
/// </summary>
public sealed partial class DashboardModel : NotifyBase
{
    // ---- display text: the things a reader can argue with, and fix. ----
    public const string Disclaimer =
        "Scores and flags come from heuristics plus Microsoft Defender's results. " +
        "A low score does not prove the computer is clean, and a flag means " +
        "'worth a look', not 'malware'.";

    /// <summary>
    /// CheckAssistantAsync builds this download page into the setup help it shows when the local AI
    /// is not running.
    /// </summary>
    public const string OllamaDownloadPage = "https://ollama.com/download/windows";
    public const string WireGuardDownloadPage = "https://www.wireguard.com/install/";

    // ---- result panel ----
    private int _score;
    /// <summary>
    /// Backing fields for Score, Band and HasResult, exposed through the bound properties further
    /// down.
    /// </summary>
    private RiskBand _band;
    private bool _hasResult;

    /// <summary>
    /// The bundle of services that every system action goes through: shell, audit log, quarantine,
    /// remediator, license gate, confirmer, local AI and watch interval.
    /// </summary>
    private readonly DashboardServices _s;
    /// <summary>
    /// Captured when the model is constructed, so it is the context of the constructing thread. It
    /// is null if no context was set at that point.
    /// </summary>
    private readonly SynchronizationContext? _sync = SynchronizationContext.Current;

    // data carried for report writing
    private AssessmentData? _lastData;
    private RiskResult? _lastRisk;

    // watch loop
    private CancellationTokenSource? _watchCts;
    private Task? _watchTask;
    private readonly object _alertLock = new();

    // every alert recorded this session
    private readonly List<BehaviorAlert> _allAlerts = [];

    // ---- state shown in the window ----
    private bool _isBusy;
    private bool _watchRunning;
    private bool _showAllStartup;
    private bool _showAllNetwork;

    // ---- assistant ----
    private bool _assistantBusy;
    private bool _assistantReady;
    private CancellationTokenSource? _askCts;
    /// <summary>
    /// Placeholder text that CheckAssistantAsync replaces after its first check.
    /// </summary>
    private string _assistantStatus = "Not checked yet.";
    private string _assistantIndexText = "";
    private string _assistantSetupHelp = "";

    // ---- app updates ----
    private string _appsText = "Press \"Check for app updates\" to see which apps are out of date.";

    // ---- protection ----
    private FirewallManager? _firewall;
    private bool _firewallAllOn;
    private string _firewallHeadline = "Not checked yet.";
    private string _firewallDetail = "";
    private string _leakVerdict = "";
    private string _leakDetail = "";
    private string _leakLevel = "None";
    private string _emailVerdict = "";
    private string _emailDetail = "";
    private ScanScheduler? _scheduler;
    private AutoStart? _autoStart;
    private ScanSchedule? _schedule;
    private string _scheduleText = "Not checked yet.";
    private string _autoStartText = "Not checked yet.";
    private RansomwareShield? _shield;
    private bool _shieldOn;
    private string _shieldHeadline = "Not checked yet.";
    private string _shieldDetail = "";
    private string _adBlockText = "Not checked yet.";
    private TrackerMonitor? _trackers;
    private CancellationTokenSource? _trackerCts;
    private Task? _trackerTask;
    private bool _trackerLogRunning;
    private string _trackerSummary = "The tracker log is empty.";
    private UsbWatcher? _usbWatcher;
    private bool _usbAutoScanRunning;
    private string _usbDrivesText = "Not checked yet.";

    // ---- VPN ----
    private bool _vpnConnected;
    private bool _vpnHasConfig;
    private bool _vpnKillSwitchOn;
    private bool _vpnWireGuardMissing;
    private string _vpnHeadline = "Not checked yet.";
    private string _vpnDetail = "";
    private string _vpnKillSwitchText = "";
    /// <summary>
    /// Keys are compared ignoring case, so two server names that differ only in letter case share
    /// one speed entry.
    /// </summary>
    private readonly Dictionary<string, VpnSpeedResult> _vpnSpeeds = new(StringComparer.OrdinalIgnoreCase);
    private string _vpnServersSummary = "No servers yet. Import a WireGuard settings file to add one.";

    // ---- web ----
    private string _blocklistText = "Not checked yet.";
    private string _urlVerdict = "";
    private string _urlDetails = "";
    private string _webSummary = "Not checked yet.";
    private string _urlLevel = "None";
    private DownloadWatcher? _downloadWatcher;
    private bool _downloadWatchRunning;

    // ---- Wi-Fi ----
    private bool _wifiAutoVpn;
    private CancellationTokenSource? _wifiCts;
    private string? _autoVpnTriedFor;
    private string _wifiHeadline = "Not checked yet.";
    private string _wifiDetail = "";
    private string _wifiRiskLevel = "Unknown";

    public DashboardModel(DashboardServices services)
    {
        _s = services;
        // Every command can run only while IsBusy is false. The IsBusy setter calls
        // RefreshCommands, so all four buttons are disabled for the length of any guarded action.
        RefreshCommand = new AsyncCommand(RefreshAsync, () => !IsBusy);
        QuickScanCommand = new AsyncCommand(QuickScanAsync, () => !IsBusy);
        ReportCommand = new AsyncCommand(GenerateReportAsync, () => !IsBusy);
        VerifyAuditCommand = new AsyncCommand(VerifyAuditAsync, () => !IsBusy);
        InitWeb();
        InitProtection();
        // Runs last in the constructor, so the license summary, feature rows and gated button
        // labels are set before the window first reads them.
        RefreshLicense();
    }

    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand QuickScanCommand { get; }
    public AsyncCommand ReportCommand { get; }
    public AsyncCommand VerifyAuditCommand { get; }

    // ---- collections shown in the lists ----
    public ObservableCollection<RiskContribution> Contributions { get; } = [];
    public ObservableCollection<KeyValueRow> Posture { get; } = [];
    public ObservableCollection<ThreatRow> Threats { get; } = [];
    public ObservableCollection<StartupRow> Startup { get; } = [];
    public ObservableCollection<ConnectionRow> Connections { get; } = [];
    public ObservableCollection<AlertRow> Alerts { get; } = [];
    public ObservableCollection<QuarantineRow> QuarantineItems { get; } = [];
    public ObservableCollection<ChangeRow> Changes { get; } = [];
    public ObservableCollection<FeatureRow> FeatureRows { get; } = [];
    public ObservableCollection<string> AuditLines { get; } = [];
    public ObservableCollection<AppUpdateRow> AppUpdates { get; } = [];
    public ObservableCollection<ChatMessageRow> ChatMessages { get; } = [];
    public ObservableCollection<FirewallProfileRow> FirewallProfiles { get; } = [];
    public ObservableCollection<FirewallRuleRow> FirewallRules { get; } = [];
    public ObservableCollection<ShieldBlockRow> ShieldBlocks { get; } = [];
    public ObservableCollection<string> ShieldFolders { get; } = [];
    public ObservableCollection<TrackerRow> TrackerRows { get; } = [];
    public ObservableCollection<UsbRow> UsbEvents { get; } = [];
    public ObservableCollection<VpnServerRow> VpnServers { get; } = [];
    public ObservableCollection<WebSettingRow> WebSettings { get; } = [];
    public ObservableCollection<DownloadRow> DownloadEvents { get; } = [];

    // ---- license (shown plainly: what is available and what is not) ----
    private string _licenseSummary = "";
    private string _licenseDetail = "";
    public string LicenseSummary { get => _licenseSummary; private set => Set(ref _licenseSummary, value); }
    public string LicenseDetail { get => _licenseDetail; private set => Set(ref _licenseDetail, value); }

    // buttons after license gating (set from RefreshLicense)
    private string _reportButtonText = "Create report";
    private string _watchButtonText = "Start watching";
    public string ReportButtonText { get => _reportButtonText; private set => Set(ref _reportButtonText, value); }
    public string WatchButtonText { get => _watchButtonText; private set => Set(ref _watchButtonText, value); }

    /// <summary>Raised when the user tries something whose feature is locked. The UI shows why.</summary>
    public event EventHandler<string>? FeatureLocked;

    public bool IsBusy
    {
        get => _isBusy;
        // RefreshCommands runs only when Set returns true, so assigning the same value twice does
        // not requery the commands.
        private set { if (Set(ref _isBusy, value)) RefreshCommands(); }
    }

    public bool WatchRunning
    {
        get => _watchRunning;
        private set => Set(ref _watchRunning, value);
    }

    public string Status { get => _status; private set => Set(ref _status, value); }
    private string _status = "Ready. Press Refresh to check this computer (read-only).";

    public int Score { get => _score; private set => Set(ref _score, value); }
    public RiskBand Band { get => _band; private set => Set(ref _band, value); }
    public bool HasResult { get => _hasResult; private set => Set(ref _hasResult, value); }

    private string _unknownText = "";
    public string UnknownText { get => _unknownText; private set => Set(ref _unknownText, value); }

    private string _auditSummary = "Not verified yet.";
    public string AuditSummary { get => _auditSummary; private set => Set(ref _auditSummary, value); }
    private string _lastReportPath = "";
    public string LastReportPath { get => _lastReportPath; private set => Set(ref _lastReportPath, value); }

    public bool IsElevated => _s.IsElevated;

    /// <summary>
    /// Empty when elevated, so the note only appears for a non-administrator session.
    /// </summary>
    public string ElevationNote =>
        _s.IsElevated ? ""
        : "Not running as Administrator: some protection settings and process paths will show as unknown.";

    public bool ShowAllStartup
    {
        get => _showAllStartup;
        // Rebuilds the startup and network lists only when Set returns true for the new flag.
        set { if (Set(ref _showAllStartup, value)) RebuildLists(); }
    }

    public bool ShowAllNetwork
    {
        get => _showAllNetwork;
        set { if (Set(ref _showAllNetwork, value)) RebuildLists(); }
    }

    // ------------------------------------------------------------- app updates

    public string AppsText { get => _appsText; private set => Set(ref _appsText, value); }

    public static string UpdateAllCommand => AppUpdateChecker.UpdateAllCommand;

    // --------------------------------------------------------------- assistant

    public bool AssistantAvailable => _s.LocalAi is not null;

    public bool AssistantBusy { get => _assistantBusy; private set => Set(ref _assistantBusy, value); }
    public bool AssistantReady { get => _assistantReady; private set => Set(ref _assistantReady, value); }
    public string AssistantStatus { get => _assistantStatus; private set => Set(ref _assistantStatus, value); }
    public string AssistantIndexText { get => _assistantIndexText; private set => Set(ref _assistantIndexText, value); }
    public string AssistantSetupHelp { get => _assistantSetupHelp; private set => Set(ref _assistantSetupHelp, value); }

    public string KnowledgeFolder => _s.LocalAi?.Knowledge.KnowledgeFolder ?? "";

    /// <summary>
    /// Produces one of three messages. Ready names the chat model. Running without a model shows
    /// the service's own Message as setup help. Not running shows install steps. Only the three
    /// caught exception types are turned into a status; any other exception reaches the caller. The
    /// early return when no assistant exists skips ShowIndexText.
    /// </summary>
    public async Task CheckAssistantAsync()
    {
        var ai = _s.LocalAi;
        if (ai is null)
        {
            AssistantStatus = "The AI assistant is not available in this build.";
            return;
        }
        try
        {
            // Uses CancellationToken.None, so CancelAssistant cannot stop this status check.
            var status = await ai.CheckStatus(CancellationToken.None);
            AssistantReady = status.Ready;
            AssistantStatus = status.Ready
                ? "Ready. Answers come from " + status.ChatModel + " running on this PC; nothing is sent to the internet."
                : status.Running
                    ? "Ollama is running, but a model is missing."
                    : "The local AI (Ollama) is not running or not installed.";
            AssistantSetupHelp = status.Ready
                ? ""
                : status.Running
                    ? status.Message
                    : "ALNETO's local AI uses Ollama, a free program that runs AI models on this computer (nothing is sent to the internet).\n" +
                      "1. Install it:  winget install --id Ollama.Ollama   (or download it from " + OllamaDownloadPage + ")\n" +
                      "2. Get the models (about 2.3 GB in total, one time):\n" +
                      "     ollama pull llama3.2\n" +
                      "     ollama pull nomic-embed-text\n" +
                      "3. Ollama starts by itself after installing. If it is not running, open Ollama from the Start menu.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // On a failed check the assistant is marked not ready, so nothing is left showing as
            // ready from an earlier successful check.
            AssistantReady = false;
            AssistantStatus = "Could not check the local AI: " + FirstLine(ex.Message, ex.GetType().Name);
        }
        ShowIndexText();
    }

    /// <summary>
    /// Runs through AssistantWork. Progress messages overwrite the index text while the update
    /// runs. Afterwards ShowIndexText resets the text and the update counts are appended. Notes are
    /// capped at five: with 12 indexed, 3 unchanged, 0 removed and 8 notes, only the first five
    /// notes appear under the counts line.
    /// </summary>
    public Task UpdateKnowledgeAsync() => AssistantWork("Update", async ai =>
    {
        // Progress<T> captures the current SynchronizationContext when it is created, so each
        // report is posted to the thread that built it.
        var progress = new Progress<string>(m => AssistantIndexText = m);
        // The default token means this update cannot be cancelled from here.
        var update = await ai.Knowledge.UpdateAsync(progress, default);
        ShowIndexText();
        AssistantIndexText += $"  Last update: {update.Indexed} file(s) read, {update.Unchanged} unchanged, {update.Removed} removed."
            + (update.Notes.Count == 0 ? "" : "\n" + string.Join("\n", update.Notes.Take(5)));
    });

    /// <summary>
    /// Cancels only the pending question's source. When no question has been asked, _askCts is null
    /// and this does nothing.
    /// </summary>
    public void CancelAssistant() => _askCts?.Cancel();

    public void ClearChat() => ChatMessages.Clear();

    private void ShowIndexText()
    {
        var knowledge = _s.LocalAi?.Knowledge;
        if (knowledge is null)
        {
            return;
        }
        // A FileCount of zero shows the prompt instead of the counts. A null LastUpdated leaves
        // the date part empty, because the interpolation writes nothing for null.
        AssistantIndexText = knowledge.FileCount != 0
            ? $"Knows {knowledge.FileCount} file(s) in {knowledge.ChunkCount} pieces, last updated {knowledge.LastUpdated?.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}."
            : "Nothing indexed yet. Press 'Update what it knows' (or just ask: the first question does it).";
    }

    private static string Now() => DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- actions

    public Task RefreshAsync() => Guard("Refresh", DoRefresh);

    /// <summary>
    /// The Defender scan runs on a pool thread. When it does not succeed, the thrown message
    /// becomes "Quick scan failed: …" through Guard, and no refresh happens.
    /// </summary>
    public Task QuickScanAsync() => Guard("Quick scan", async () =>
    {
        Status = "Microsoft Defender quick scan running. This can take several minutes...";
        var result = await Task.Run(() => new DefenderService(_s.Shell, _s.Audit).StartScan(ScanKind.Quick, null));
        if (!result.Success)
        {
            throw new InvalidOperationException(FirstLine(result.StdErr, "Defender could not start the scan."));
        }
        await DoRefresh();
        // DoRefresh sets Status, so that text is kept and prefixed with the scan note.
        Status = "Quick scan finished. " + Status;
    });

    public Task QuarantineFileAsync(string path) => Guard("Quarantine", async () =>
    {
        // The confirmer is passed through, so the quarantine service can ask the user before
        // moving the file. The refresh afterwards updates the quarantine list.
        var result = await Task.Run(() => _s.Quarantine.Quarantine(path, _s.Confirmer));
        await DoRefresh();
        Status = $"Quarantined (protected by this account only): {result.OriginalPath}";
    });

    public Task RestoreAsync(QuarantineRow row, string? alternatePath = null) => Guard("Restore", async () =>
    {
        // Returns the path the file was restored to. When alternatePath is given, it is passed on
        // to the quarantine service with the row's id.
        var path = await Task.Run(() => _s.Quarantine.Restore(row.Id, _s.Confirmer, alternatePath));
        await DoRefresh();
        Status = $"Restored to: {path}";
    });

    public Task FixStartupAsync(StartupRow row) => Guard("Fix", async () =>
    {
        // A row without an underlying item ends the action with this message before any plan is
        // made.
        var item = row.Item ?? throw new InvalidOperationException("Select a startup entry first.");
        var plan = RemediationPlanner.Plan(item);
        // A plan with no action means the planner will only suggest a manual step. Its reason is
        // shown as the failure text.
        if (plan.Action is null)
        {
            throw new InvalidOperationException(plan.ManualReason ?? "ALNETO will not change this entry.");
        }
        // Passes forced as true only for flagged items. The returned record's id is cut to its
        // first eight characters for the status line.
        var rec = await Task.Run(() => _s.Remediator.Apply(plan.Action, _s.Confirmer, forced: item.IsFlagged));
        await DoRefresh();
        Status = $"Done: {plan.Summary}. Nothing was deleted from disk. You can undo this on the Changes tab (id {rec.Id[..8]}).";
    });

    public Task GenerateReportAsync() => Guard("Report", async () =>
    {
        // The gate is asked before any refresh or report writing, so a locked feature causes no
        // work.
        _s.Gate.Require("reports");
        // The refresh runs only when a cached result is missing. If it still leaves _lastData
        // null, the action ends with "No results to report yet".
        if (_lastData is null || _lastRisk is null)
        {
            await DoRefresh();
        }
        var data = _lastData ?? throw new InvalidOperationException("No results to report yet.");
        var risk = _lastRisk;
        var path = await Task.Run(() => WriteReport(data, risk));
        // The writer returns a base path, and the shown path is that path with ".html" added.
        LastReportPath = path + ".html";
        Status = "Report written: " + LastReportPath;
    });

    public Task VerifyAuditAsync() => Guard("Verify audit log", async () =>
    {
        // Counts are split into chained entries and older unchained entries. A failed check names
        // the first bad line and its reason instead.
        var v = await Task.Run(() => _s.Audit.Verify());
        AuditSummary = v.Ok
            ? $"Intact: {v.Total} entries ({v.Chained} chained, {v.Legacy} older unchained). Head hash {v.HeadHash ?? "none"}."
            : $"TAMPERING OR CORRUPTION at line {v.FirstBadLine}: {v.BadReason}";
        // Reading, reversing and trimming all happen off the UI thread. With 950 entries, entries
        // 950 down to 751 are shown, newest first.
        var recent = await Task.Run(() => _s.Audit.ReadAll().Reverse().Take(200).ToList());
        // The list is cleared and refilled only after the background read returns, so the old
        // lines stay visible while the file is read.
        AuditLines.Clear();
        foreach (var line in recent)
        {
            AuditLines.Add(line);
        }
        Status = v.Ok ? "Audit log verified." : "Audit log verification FAILED.";
    });

    // --------------------------------------------------------------- behaviour

    public void StartWatch(string? folder)
    {
        // A second start while the watch runs is ignored without any message.
        if (WatchRunning)
        {
            return;
        }
        // Behaviour watching is a Pro feature. Locked: nothing starts.
        var access = _s.Gate.Check("watch");
        // When the gate refuses, the refusal is shown and FeatureLocked is raised, and no
        // cancellation source or task is created.
        if (!access.Allowed)
        {
            Status = access.Message;
            FeatureLocked?.Invoke(this, access.Message);
            return;
        }
        // A blank folder is allowed and means process watching only. A non-blank folder must
        // exist.
        if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
        {
            Status = "Watch not started: folder not found.";
            return;
        }
        // The token is taken before the task starts, so the loop never reads _watchCts itself.
        _watchCts = new CancellationTokenSource();
        var token = _watchCts.Token;
        WatchRunning = true;
        Status = "Behaviour watch running (read-only). New processes are judged; programs already running are not.";
        // Blank or whitespace folder text is passed as null, so WatchLoop creates no file watcher.
        _watchTask = Task.Run(() => WatchLoop(string.IsNullOrWhiteSpace(folder) ? null : folder, token));
    }

    public async Task StopWatchAsync()
    {
        _watchCts?.Cancel();
        if (_watchTask is not null)
        {
            // Waits for the loop to leave, so WatchRunning turns false only once polling has
            // stopped.
            await _watchTask;
        }
        WatchRunning = false;
        Status = "Behaviour watch stopped.";
    }

    /// <summary>The behaviour watch: new processes are judged each interval, and the folder (if any) is watched for mass file changes.</summary>
    private void WatchLoop(string? folder, CancellationToken ct)
    {
        // Runs on a pool thread. The file watcher is created only when a folder is given, and is
        // disposed when the method ends.
        try
        {
            var monitor = new BehaviorMonitor(_s.Shell, _s.Audit);
            using var files = folder is null ? null : new FileActivityWatcher(folder, new RansomwareHeuristic(), AddAlert);
            monitor.Poll();   // baseline: programs already running are not judged
            // WaitOne returns false when the interval passes and true once the token is cancelled.
            // With a five-second interval and a cancel at twelve seconds, polls run at five and
            // ten seconds, and the loop exits at twelve.
            while (!ct.WaitHandle.WaitOne(_s.WatchInterval))
                foreach (var a in monitor.Poll()) AddAlert(a);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Text.Json.JsonException)
        {
            // Status is changed through OnUi because this runs off the UI thread. Only the three
            // listed exception types get a message. The finally block marks the watch stopped in
            // every case.
            OnUi(() => Status = "Behaviour watch stopped: " + FirstLine(ex.Message, ex.GetType().Name));
        }
        finally { OnUi(MarkWatchStopped); }
    }

    // ----------------------------------------------------------------- license

    public Task InstallLicenseAsync(string path) => Guard("Install license", async () =>
    {
        // The license view is refreshed whatever the install outcome. Only a Valid state gets the
        // "License installed" prefix; any other state shows the gate's message as it is.
        var status = await Task.Run(() => _s.Gate.InstallLicense(path));
        RefreshLicense();
        Status = status.State == LicenseState.Valid
            ? "License installed: " + status.Message
            : status.Message;
    });

    /// <summary>Shows plainly which features this PC has and which are locked, and why.</summary>
    public void RefreshLicense()
    {
        var status = _s.Gate.Status();
        // When the gate is not enforced, its ModeText is shown and the license state is ignored. A
        // license in its grace period is worded the same as a valid one.
        LicenseSummary = _s.Gate.Enforced ? status.State switch
        {
            LicenseState.NoLicense => "No license: free features only. Pro features (reports, behaviour watch, AI explanations) are locked.",
            LicenseState.Valid or LicenseState.ExpiredInGrace => "License: " + status.Message,
            LicenseState.Expired => status.Message + " Pro features are locked; everything that protects you stays free.",
            _ => status.Message,
        } : _s.Gate.ModeText;

        // Left empty when no license was loaded, so the detail line disappears.
        LicenseDetail = status.License is null
            ? ""
            : $"Customer: {status.License.Customer}    Plan: {status.License.Plan}    Features: {string.Join(", ", status.License.Features)}    License id: {status.License.LicenseId}";

        var rows = _s.Gate.Describe();
        // Each gate row becomes a Free or Pro row, marked Available or LOCKED.
        Replace(FeatureRows, rows.Select(r => new FeatureRow(
            r.Name,
            r.RequiresLicense ? "Pro" : "Free",
            r.Available ? "Available" : "LOCKED",
            r.Description)));

        // First throws InvalidOperationException if Describe returns no row with the given id. So
        // the gate must describe both "reports" and "watch".
        bool Open(string id) => rows.First(r => r.Id == id).Available;
        ReportButtonText = Open("reports") ? "Create report" : "Create report (Pro)";
        WatchButtonText = Open("watch") ? "Start watching" : "Start watching (Pro)";
    }

    // ---------------------------------------------------------------- guarding

    /// <summary>
    /// Runs one user action: one at a time, and one exception (which is shown
    /// in plain words, and still in the audit log) ends it. A cancellation
    /// (closing the window midway) just ends it quietly.
    /// </summary>
    private async Task Guard(string name, Func<Task> work)
    {
        // A call made while another action runs is dropped, not queued. The caller's task simply
        // completes.
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            await work();
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation shows only its message and is not written to the audit log.
            // TaskCanceledException derives from this type, so it lands here too.
            Status = ex.Message;
        }
        catch (FeatureLockedException ex)
        {
            // A Pro feature was asked for without a license. Say so; change nothing.
            Status = ex.Message;
            // The status is set before the event is raised, so handlers see the lock message in
            // Status already.
            FeatureLocked?.Invoke(this, ex.Message);
        }
        catch (Exception ex)
        {
            // The status joins the action name with FirstLine of the message, with the exception
            // type name as its second argument.
            Status = $"{name} failed: {FirstLine(ex.Message, ex.GetType().Name)}";
            // Unexpected failures are logged as "ui.error" with the action name, the exception
            // type and FirstLine of the message.
            _s.Audit.Write("ui.error", name, new Dictionary<string, string>
            {
                ["type"] = ex.GetType().Name,
                ["message"] = FirstLine(ex.Message, ""),
            });
        }
        finally
        {
            // Runs after every outcome, including a refused feature and a cancellation, so the
            // commands are always enabled again.
            IsBusy = false;
        }
    }
}
