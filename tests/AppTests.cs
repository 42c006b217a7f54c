/*
 * Drives DashboardModel end to end against a throwaway PC copy. The App helper switches the
 * current folder and PATH to it, builds the services over file-backed registry, drives and folders
 * with short intervals, and puts both back on Dispose. Each test prepares the PC through a setup
 * callback, calls model methods the way the window would, then checks the model's texts and lists
 * and, through Pc.Machine, what actually changed in machine.json. Background jobs are awaited by
 * polling with App.Until. The confirmer's scripted answer lets a test take both the Yes and the No
 * path.
 */
using System.Net;
using System.Text.Json.Nodes;
using Alneto.App;
using Alneto.Core;

namespace Alneto.Tests;

/// <summary>The App tests change the process's current folder and PATH, so they run alone, one at a time.</summary>
[CollectionDefinition("App", DisableParallelization = true)]
public sealed class AppCollection;

/// <summary>The dashboard's model as the window holds it, over the real Core classes on a fresh copy of the stand-in PC
/// (the current folder), with the stand-in powershell.exe first on PATH.</summary>
internal sealed class App : IDisposable
{
    /// <summary>
    /// Taken before the constructor changes them, so Dispose can put the process back as it was for
    /// the next test.
    /// </summary>
    private readonly string _dir = Environment.CurrentDirectory;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public Cli Pc { get; } = new();
    public DashboardServices Services { get; }
    public DashboardModel Model { get; }
    public string Downloads => Path.Combine(Pc.Folder, "Users", "alex", "Downloads");

    public App(Action<Cli>? setup = null, HttpMessageHandler? http = null, bool answer = true)
    {
        // Runs before the current folder moves and before any service exists, so the model's first
        // read already sees the edited machine.json.
        setup?.Invoke(Pc);
        Environment.CurrentDirectory = Pc.Folder;
        // ':' is the PATH separator on Unix-like systems. The stubs folder comes first so its
        // commands are found before any real ones, then the .NET tools folder, then the old PATH.
        Environment.SetEnvironmentVariable("PATH", string.Join(':', Cli.Stubs,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools"), _path));
        // Gives the download watch and the quick scan a folder to use; CreateDirectory does
        // nothing if it already exists.
        Directory.CreateDirectory(Downloads);
        var home = Pc.Home;
        var audit = new AuditLog(Path.Combine(home, "audit.jsonl"));
        var shell = new PowerShellRunner();
        // One instance serves as both reader and writer, so a value the model changes is what its
        // next read returns.
        var registry = new StandInRegistry();
        // Differs from the real start-up: the hosts file lives inside the PC folder, intervals are
        // 300 ms and the VPN settle time is zero to keep tests fast, there are no HIBP or
        // VirusTotal keys, and Leaks exists only when a test passes an HTTP handler.
        Services = new DashboardServices
        {
            Shell = shell, Registry = registry, RegistryWriter = registry, Audit = audit, Confirmer = new ScriptedConfirmer(answer),
            Quarantine = new QuarantineStore(Path.Combine(home, "quarantine"), audit),
            Remediator = new Remediator(shell, registry, audit, home),
            Gate = new FeatureGate(new LicenseService(home, KeyStore.LoadPublicKey("license", _ => null)!, audit), audit, enforce: true),
            Processes = new SystemProcessApi(),
            ReportsDir = Path.Combine(home, "reports"),
            IsElevated = true,
            Journal = new ChangeJournal(Path.Combine(home, "changes"), audit),
            Web = new WebProtection(shell, audit, Path.Combine(home, "webprotection"), Path.Combine(Pc.Folder, "drivers", "etc", "hosts")),
            DownloadsFolder = Downloads,
            DownloadSettle = TimeSpan.FromMilliseconds(300),
            PreferencesFile = Path.Combine(home, "preferences.json"),
            TrackerLogFile = Path.Combine(home, "trackers.json"),
            TrackerInterval = TimeSpan.FromMilliseconds(300),
            Leaks = http == null ? null : new LeakChecker(new HttpClient(http), audit),
            HibpKey = () => null,
            VirusTotalKey = () => null,
            Drives = new StandInDriveLister(),
            Wifi = new WifiChecker(shell, audit),
            WifiInterval = TimeSpan.FromMilliseconds(300),
            Vpn = new VpnManager(shell, new WireGuardLocator(), audit, home),
            VpnSettle = TimeSpan.Zero,
            StartupFolders = StandInFolders.Startup,
            ExePath = StandInFolders.DashboardPath,
        };
        Model = new DashboardModel(Services);
    }

    /// <summary>Waits up to 60 s for a background job of the model.</summary>
    public static void Until(Func<bool> done, string what)
    {
        // done() is checked before each 100 ms sleep, so a finished job returns at once; after 60
        // s the exception message names what was awaited.
        for (var end = DateTime.UtcNow.AddSeconds(60); !done(); Thread.Sleep(100))
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _dir;
        Environment.SetEnvironmentVariable("PATH", _path);
        Pc.Dispose();
    }
}

/// <summary>Each dashboard job, driven on <see cref="DashboardModel"/> as the window drives it.</summary>
[Collection("App")]
public sealed class AppJobTests
{
    /// <summary>
    /// Uses the same "HIVE\sub\key" form as the keys in machine.json's registry object, so tests
    /// can plant and read the value directly.
    /// </summary>
    private const string RunKey = "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

    /// <summary>
    /// Plants a Run entry that starts a script from the Temp folder; it is the startup item the
    /// refresh and fix tests look for.
    /// </summary>
    private static void BadStartup(Cli pc) => pc.Edit(m =>
        m["registry"]![RunKey]!["Updater"] = "wscript.exe \"C:\\Users\\alex\\AppData\\Local\\Temp\\upd.vbs\"");

    [Fact]
    public async Task RefreshShowsWhatThePcHolds()
    {
        using var app = new App(pc =>
        {
            BadStartup(pc);
            pc.Edit(m =>
            {
                m["defender"]!["status"]!["RealTimeProtectionEnabled"] = false;
                m["defender"]!["threats"]!.AsArray().Add(new JsonObject
                {
                    ["ThreatID"] = 7, ["ThreatName"] = "Trojan:Win32/Test", ["SeverityID"] = 5, ["IsActive"] = true,
                    ["Resources"] = new JsonArray("file:_C:\\Users\\alex\\x.exe"),
                });
            });
        });
        var m = app.Model;
        await m.RefreshAsync();

        Assert.StartsWith("Checked at", m.Status);
        // The score is not pinned exactly; it only has to reach 50 with the three problems planted
        // above.
        Assert.True(m.Score >= 50, m.Score.ToString());
        Assert.True(m.Band is RiskBand.High or RiskBand.Critical);
        Assert.Contains(m.Contributions, c => c.Detail.Contains("Trojan:Win32/Test"));
        Assert.Contains(m.Threats, t => t.Name == "Trojan:Win32/Test" && t.State == "ACTIVE");
        Assert.Contains(m.Startup, s => s.Name == "Updater");
        Assert.Contains(m.Posture, p => p.Label == "Real-time protection" && p.Value == "OFF");
        // The firewall was left untouched, so this reads the PC copy's default.
        Assert.Contains(m.Posture, p => p.Label == "Windows Firewall" && p.Value == "On");
    }

    [Fact]
    public async Task QuickScanFindsTheTestFile()
    {
        using var app = new App();
        // Written after the model is built, into the user's Downloads folder, where the scan is
        // expected to find it.
        File.WriteAllText(Path.Combine(app.Downloads, "eicar.com"), ScanJobTests.Eicar);
        await app.Model.QuickScanAsync();

        Assert.StartsWith("Quick scan finished.", app.Model.Status);
        Assert.Contains(app.Model.Threats, t => t.Name == "Virus:DOS/EICAR_Test_File" && t.Items.Contains("eicar.com"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task QuarantineAndRestore(bool yes)
    {
        using var app = new App(answer: yes);
        var file = Path.Combine(app.Downloads, "tool.exe");
        File.WriteAllText(file, "MZ suspicious");
        var m = app.Model;

        await m.QuarantineFileAsync(file);
        // With Yes the file is moved away, and with No it stays, so this checks that the
        // confirmer's answer was obeyed.
        Assert.Equal(!yes, File.Exists(file));
        if (!yes)
        {
            Assert.Empty(m.QuarantineItems);
            return;
        }
        var row = Assert.Single(m.QuarantineItems);
        Assert.Equal(file, row.OriginalPath);

        // Restore writes the original content back to the original path.
        await m.RestoreAsync(row);
        Assert.Equal("MZ suspicious", File.ReadAllText(file));
        Assert.Equal("Restored to: " + file, m.Status);
    }

    [Fact]
    public async Task StartupFixAndItsUndo()
    {
        using var app = new App(BadStartup);
        var m = app.Model;
        await m.RefreshAsync();
        await m.FixStartupAsync(m.Startup.Single(s => s.Name == "Updater"));

        Assert.StartsWith("Done:", m.Status);
        // Read from machine.json rather than the model, so the removal is proven on the stored
        // registry itself.
        Assert.Null(app.Pc.Machine["registry"]![RunKey]!["Updater"]);
        Assert.DoesNotContain(m.Startup, s => s.Name == "Updater");

        // The fix is undone through the change entry whose Source is "fix", and the old command
        // line comes back.
        await m.UndoChangeAsync(m.Changes.Single(c => c.Source == "fix"));
        Assert.StartsWith("Undone:", m.Status);
        Assert.Contains("upd.vbs", (string)app.Pc.Machine["registry"]![RunKey]!["Updater"]!);
        Assert.Contains(m.Startup, s => s.Name == "Updater");
    }

    [Fact]
    public async Task PasswordCheckSendsOnlyTheHashPrefix()
    {
        // SHA-1 of "password" is 5BAA61E4C9B93F3F0682250B6CF8331B7EE68FD8.
        var http = new FakeHttp(_ => FakeHttp.Reply(HttpStatusCode.OK, "1E4C9B93F3F0682250B6CF8331B7EE68FD8:3861493\r\n0018A45C4D1DEF81644B54AB7F969B88D65:1\r\n"));
        using var app = new App(http: http);
        await app.Model.CheckPasswordAsync("password");

        // Only "5BAA6", the first five hex digits, was sent. The reply's first line is the other
        // 35 digits of that hash with count 3861493, so the password counts as leaked.
        Assert.Equal("LEAKED: change this password", app.Model.LeakVerdict);
        var asked = Assert.Single(http.Requests);
        // Both checks read the single recorded request: the URL ends in the 5-character prefix,
        // and the Add-Padding header is set to true.
        Assert.Equal(LeakChecker.RangeApi + "5BAA6", asked.RequestUri!.ToString());
        Assert.Equal("true", asked.Headers.GetValues("Add-Padding").Single());

        // FakeHttp gives the same body for every request, and the new phrase's hash suffix matches
        // neither line, so nothing is found.
        await app.Model.CheckPasswordAsync("a much longer and rarer phrase");
        Assert.Equal("Not found in known breaches", app.Model.LeakVerdict);
    }

    [Fact]
    public async Task LicenceRefusedAndProActionsLocked()
    {
        using var app = new App();
        var m = app.Model;
        var locked = new List<string>();
        m.FeatureLocked += (_, why) => locked.Add(why);
        var file = Path.Combine(app.Pc.Folder, "license.json");
        File.WriteAllText(file, "not a licence");

        await m.InstallLicenseAsync(file);
        // The file cannot be read as a licence, so installing fails and the state stays NoLicense.
        Assert.StartsWith("Install license failed:", m.Status);
        Assert.Equal(LicenseState.NoLicense, app.Services.Gate.Status().State);
        Assert.StartsWith("No license", m.LicenseSummary);

        await m.GenerateReportAsync();
        m.StartWatch(null);
        // The report and the watch each raised FeatureLocked once, and neither ran: no watch is
        // running and no reports folder exists.
        Assert.Equal(2, locked.Count);
        Assert.False(m.WatchRunning);
        Assert.False(Directory.Exists(app.Services.ReportsDir));
    }

    [Fact]
    public async Task AuditLogCheckFindsTampering()
    {
        using var app = new App();
        var m = app.Model;
        await m.RefreshAsync();
        await m.VerifyAuditAsync();
        Assert.StartsWith("Intact:", m.AuditSummary);
        Assert.NotEmpty(m.AuditLines);

        var log = Path.Combine(app.Pc.Home, "audit.jsonl");
        var lines = File.ReadAllLines(log);
        // Changing one word in the first entry must break verification, and the failure is
        // reported with 1-based line numbers.
        lines[0] = lines[0].Replace("\"ok\"", "\"changed\"");
        File.WriteAllLines(log, lines);
        await m.VerifyAuditAsync();
        Assert.StartsWith("TAMPERING OR CORRUPTION at line 1", m.AuditSummary);
        Assert.Equal("Audit log verification FAILED.", m.Status);
    }

    [Fact]
    public async Task DownloadWatchFlagsTheTestFile()
    {
        using var app = new App();
        var m = app.Model;
        // Checked at once, with Status as the message, since a watch that failed to start would
        // otherwise show up only as a timeout.
        m.StartDownloadWatch();
        Assert.True(m.DownloadWatchRunning, m.Status);
        File.WriteAllText(Path.Combine(app.Downloads, "invoice.com"), ScanJobTests.Eicar);

        App.Until(() => m.DownloadEvents.Count > 0, "download scan");
        var row = m.DownloadEvents[0];
        Assert.Equal("invoice.com", row.File);
        // Either result counts: the row may report the threat, or that Defender already removed
        // the file.
        Assert.Contains(row.Result, new[] { "THREAT", "Removed by Defender" });
        m.StopDownloadWatch();
    }

    [Theory]
    [InlineData("shield", "On:")]
    [InlineData("firewall", "On for every kind")]
    [InlineData("schedule", "wednesday at 03:00")]
    [InlineData("autostart", "On:")]
    public async Task ProtectionChangeAndItsUndo(string what, string changed)
    {
        // Turns off the profile at index 2, the one enabled below as "Public", so the firewall
        // case has something to change.
        using var app = new App(pc => pc.Edit(m => m["firewall"]!["profiles"]![2]!["Enabled"] = false));
        var m = app.Model;
        // read gives each case's raw value in machine.json, and shown gives the model's text for
        // it; the same case picks the action below.
        Func<JsonObject, string?> read = what switch
        {
            "shield" => pc => pc["defender"]!["preferences"]!["EnableControlledFolderAccess"]!.ToString(),
            "firewall" => pc => pc["firewall"]!["profiles"]![2]!["Enabled"]!.ToString(),
            "schedule" => pc => pc["defender"]!["preferences"]!["ScanScheduleDay"]!.ToString(),
            _ => pc => pc["registry"]![RunKey]!["ALNETO Security"]?.ToString(),
        };
        Func<string> shown = what switch
        {
            "shield" => () => m.ShieldHeadline,
            "firewall" => () => m.FirewallHeadline,
            "schedule" => () => m.ScheduleText,
            _ => () => m.AutoStartText,
        };
        var before = read(app.Pc.Machine);
        await (what switch
        {
            "shield" => m.SetShieldModeAsync(ShieldMode.On),
            "firewall" => m.EnableFirewallProfileAsync(new FirewallProfileRow("Public", "", "OFF", "", "")),
            "schedule" => m.SetScanScheduleAsync(new ScanSchedule(1, 4, TimeSpan.FromHours(3))),
            _ => m.EnableAutoStartAsync(),
        });
        Assert.StartsWith("Done:", m.Status);
        Assert.NotEqual(before, read(app.Pc.Machine));
        Assert.Contains(changed, shown());

        // Assert.Single requires that the action recorded exactly one change. Undoing it must
        // restore the exact value read before, and the model's text must drop the changed wording.
        await m.UndoChangeAsync(Assert.Single(m.Changes));
        Assert.StartsWith("Undone:", m.Status);
        Assert.Equal(before, read(app.Pc.Machine));
        Assert.DoesNotContain(changed, shown());
    }

    [Fact]
    public async Task BlockedProgramIsUnblocked()
    {
        using var app = new App();
        var exe = Path.Combine(app.Downloads, "game.exe");
        File.WriteAllText(exe, "MZ");
        var m = app.Model;
        await m.BlockProgramAsync(exe);
        var row = Assert.Single(m.FirewallRules);
        Assert.Equal((exe, "Blocked"), (row.Program, row.State));
        // Blocking one program adds two ALNETO- firewall rules, but the model shows it as a single
        // row; unblocking removes both.
        Assert.Equal(2, app.Pc.Machine["firewall"]!["rules"]!.AsArray().Count(r => ((string)r!["Name"]!).StartsWith("ALNETO-")));

        await m.UnblockProgramAsync(row);
        Assert.Equal("Unblocked: " + exe, m.Status);
        Assert.Empty(m.FirewallRules);
        Assert.DoesNotContain(app.Pc.Machine["firewall"]!["rules"]!.AsArray(), r => ((string)r!["Name"]!).StartsWith("ALNETO-"));
    }

    [Fact]
    public async Task WebSettingBlockListAndLinkCheck()
    {
        using var app = new App();
        var m = app.Model;
        await m.RefreshWebAsync();
        await m.EnableWebSettingAsync(m.WebSettings.Single(w => w.Id == WebSettingId.NetworkProtection));
        Assert.Equal(1, (int)app.Pc.Machine["defender"]!["preferences"]!["EnableNetworkProtection"]!);
        // Once the setting is on, it can no longer be enabled.
        Assert.False(m.WebSettings.Single(w => w.Id == WebSettingId.NetworkProtection).CanEnable);

        var list = Path.Combine(app.Downloads, "bad-sites.txt");
        // The list is in hosts-file format: the comment line is skipped, and both domains are
        // blocked, each as its own "web" change.
        File.WriteAllText(list, "# my list\n0.0.0.0 phish.example\n0.0.0.0 malware.example.net\n");
        await m.ImportBlocklistAsync(list);
        Assert.StartsWith("Blocking 2 domains from bad-sites.txt.", m.Status);
        Assert.Contains("phish.example", File.ReadAllText(Path.Combine(app.Pc.Folder, "drivers", "etc", "hosts")));
        Assert.Equal(2, m.Changes.Count(c => c.Source == "web"));

        // askVirusTotal: false keeps the check offline. A subdomain of a blocked domain is rated
        // Danger, and an unlisted site None.
        await m.CheckUrlAsync("http://login.phish.example/account", askVirusTotal: false);
        Assert.Equal("Danger", m.UrlLevel);
        await m.CheckUrlAsync("https://www.wikipedia.org/", askVirusTotal: false);
        Assert.Equal("None", m.UrlLevel);
    }

    [Fact]
    public async Task TrackerLogRecordsTheDnsCache()
    {
        using var app = new App();
        var m = app.Model;
        m.StartTrackerLog();
        Assert.True(m.TrackerLogRunning, m.Status);
        // Waits for at least two rows from the 300 ms poll, then stops the log.
        App.Until(() => m.TrackerRows.Count >= 2, "tracker poll");
        await m.StopTrackerLogAsync();
        Assert.False(m.TrackerLogRunning);
        Assert.Contains(m.TrackerRows, t => t.Domain == "connect.facebook.net" && t.Company == "Meta (Facebook)");
        Assert.Contains(m.TrackerRows, t => t.Company == "Google");
        // Domains that are not trackers, like the bbc ones, are left out of the rows.
        Assert.DoesNotContain(m.TrackerRows, t => t.Domain.Contains("bbc"));
        Assert.True(File.Exists(app.Services.TrackerLogFile));

        // The scripted confirmer answers Yes by default, so the log is cleared.
        await m.ClearTrackerLogAsync();
        Assert.Empty(m.TrackerRows);
    }

    [Fact]
    public async Task UsbScanFindsTheTestFile()
    {
        using var app = new App();
        // The folder named "E:\" inside the PC folder is the removable drive's content; the model
        // lists it as a ready drive.
        File.WriteAllText(Path.Combine(app.Pc.Folder, @"E:\", "game.com"), ScanJobTests.Eicar);
        await app.Model.ScanUsbNowAsync();
        App.Until(() => app.Model.UsbEvents.Count > 0, "USB result row");

        var row = Assert.Single(app.Model.UsbEvents);
        // The row's drive name combines the drive's label and its root.
        Assert.Equal(("KINGSTON (E:)", "THREAT"), (row.Drive, row.Result));
        Assert.Contains("Virus:DOS/EICAR_Test_File", row.Detail);
    }

    /// <summary>
    /// No test here writes the .conf, so the PC copy's Downloads folder must already hold
    /// amsterdam.conf.
    /// </summary>
    private static string Conf(App app, string name) => Path.Combine(app.Downloads, name + ".conf");

    [Fact]
    public async Task VpnImportConnectDisconnect()
    {
        using var app = new App();
        var m = app.Model;
        await m.ImportVpnConfigAsync(Conf(app, "amsterdam"));
        Assert.True(m.VpnHasConfig, m.Status);
        Assert.Contains(m.VpnServers, s => s.Name == "amsterdam");

        await m.ConnectVpnAsync();
        Assert.True(m.VpnConnected, m.Status);
        // Connecting adds a tunnel named AlnetoVPN to machine.json, and disconnecting removes it
        // again.
        Assert.NotNull(app.Pc.Machine["wireguard"]!["tunnels"]!["AlnetoVPN"]);

        await m.DisconnectVpnAsync();
        Assert.False(m.VpnConnected, m.Status);
        Assert.Equal("Off: not protected by the VPN", m.VpnHeadline);
        Assert.Null(app.Pc.Machine["wireguard"]!["tunnels"]!["AlnetoVPN"]);
    }

    [Fact]
    public async Task UnsafeWifiTurnsTheVpnOn()
    {
        using var app = new App(pc => pc.Edit(m =>
        {
            // Makes the first Wi-Fi interface an open network with no encryption.
            var wifi = m["wifi"]!["interfaces"]![0]!;
            (wifi["SSID"], wifi["Authentication"], wifi["Cipher"]) = ("CafeFree", "Open", "None");
        }));
        var m = app.Model;
        await m.CheckWifiAsync();
        Assert.Equal("Danger", m.WifiRiskLevel);
        Assert.Equal("\"CafeFree\" is NOT safe", m.WifiHeadline);

        var notes = new List<string>();
        m.Notify += (_, e) => notes.Add(e.Message);
        await m.ImportVpnConfigAsync(Conf(app, "amsterdam"));
        // Turning auto-VPN on while the network is unsafe connects in the background; Until waits
        // for that, and exactly one notification must have been raised.
        await m.SetWifiAutoVpnAsync(true);
        Assert.True(m.WifiAutoVpn, m.Status);
        App.Until(() => m.VpnConnected, "auto-VPN");
        Assert.Equal("Unsafe Wi-Fi (CafeFree): ALNETO turned the VPN on for you.", Assert.Single(notes));
        Assert.NotNull(app.Pc.Machine["wireguard"]!["tunnels"]!["AlnetoVPN"]);
        await m.SetWifiAutoVpnAsync(false);
        Assert.False(m.WifiAutoVpn);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TrackerLogIsClearedOnlyAfterAYes(bool yes)
    {
        using var app = new App(answer: yes);
        var m = app.Model;
        // One poll fills the rows without starting the timer.
        await m.PollTrackersOnceAsync();
        Assert.NotEmpty(m.TrackerRows);

        await m.ClearTrackerLogAsync();
        // The answer decides the status and whether both the rows and the log file are gone.
        Assert.Equal(yes ? "Tracker log cleared." : "Not cleared.", m.Status);
        Assert.Equal(!yes, m.TrackerRows.Count > 0);
        Assert.Equal(!yes, File.Exists(app.Services.TrackerLogFile));
    }
}
