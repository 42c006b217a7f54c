using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Alneto.Core;

/// <summary>Answers confirmation prompts from the terminal.</summary>
internal sealed class ConsoleConfirmer : IConfirmer
{
    /// <summary>Asks the user on the terminal (no answer when input is redirected).</summary>
    public bool Confirm(string prompt)
    {
        if (Console.IsInputRedirected) return false;
        Console.Write(prompt + " [y/N] ");
        var answer = Console.ReadLine();
        return answer != null
               && answer.Trim().Equals("y", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Command-line front end, for scripts and headless use of the same checks.</summary>
internal class Program
{
    private const string Usage = """
        alneto [--home DIR] COMMAND
          version                                   the running version
          scan                                      the security check: score, contributions, protection, flagged items
          threats                                   Defender's detections, explained
          defender-scan quick|full|PATH             starts a Defender scan, then lists the detections
          web [status] | web setting on NAME        web protection (NAME: smart-screen, network-protection, pua-protection)
          web block [URL] | web unblock | web adblock [URL] | web adblock-off | web check URL
          trackers [poll|clear]                     trackers seen in the DNS cache: the log, read once more, or clear it
          undo ID                                   put a change back
          explain                                   Pro: an AI explanation of the scan (shows the masked text first)
          vt FILE|URL                               VirusTotal's verdict by hash or address (VT_API_KEY)
          leak password | leak email ADDRESS        known breaches (password read from standard input; email needs HIBP_API_KEY)
          ai status | ai ask QUESTION               the local AI assistant (Ollama at ALNETO_OLLAMA_URL)
          quarantine FILE | quarantine list         moves a file into the quarantine (home/quarantine), or lists it
          restore ID [--to PATH]                    puts a quarantined file back, if its bytes are unchanged
          kill PID                                  ends a process (never a critical one, nor alneto itself)
          audit verify                              checks the audit log's hash chain
          license | license install FILE            the licence state and every feature, Free or Pro; installs a licence
          yara RULES PATH                           the YARA rules that match PATH (yara64.exe or yara.exe on PATH)
          hashcheck LIST FILE                       is FILE's SHA-256 in the blocklist LIST
        """;

    internal static int Main(string[] args)
    {
        string? home = Flag(args, "--home");
        if (home != null)
        {
            int at = Array.IndexOf(args, "--home");
            args = args[..at].Concat(args[(at + 2)..]).ToArray();
        }
        home ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALNETO");

        var audit = new AuditLog(Path.Combine(home, "audit.jsonl"));
        var gate = new FeatureGate(new LicenseService(home, KeyStore.LoadPublicKey("license")!, audit), audit, enforce: true);
        var confirmer = new ConsoleConfirmer();
        IRegistryReader registry = OperatingSystem.IsWindows() ? new WindowsRegistryReader() : new StandInRegistry();

        try
        {
            switch (args.Length == 0 ? "" : args[0])
            {
                case "version":
                    Console.WriteLine(CurrentVersion());
                    return 0;
                case "scan":
                    return Scan(audit, registry);
                case "threats":
                    return Threats(audit);
                case "defender-scan" when args.Length == 2:
                    return DefenderScan(audit, args[1]);
                case "web" when args is [_] or [_, "status" or "unblock" or "adblock-off"] or [_, "block" or "adblock"] or [_, "block" or "adblock", _] or [_, "check", _] or [_, "setting", "on", _]:
                    return WebCommand(Web(audit, home), confirmer, args);
                case "trackers" when args is [_] or [_, "poll" or "clear"]:
                    return Trackers(audit, home, args.Length == 1 ? null : args[1]);
                case "undo" when args.Length == 2:
                    return UndoWeb(audit, home, confirmer, args[1]) ? 0 : throw new KeyNotFoundException("No change has the id " + args[1] + ".");
                case "explain":
                    return Explain(audit, gate, confirmer, registry);
                case "vt" when args.Length == 2:
                    return Vt(audit, args[1]);
                case "leak" when args.Length == 2 && args[1] == "password":
                    return LeakPassword(audit);
                case "leak" when args.Length == 3 && args[1] == "email":
                    return LeakEmail(audit, confirmer, args[2]);
                case "ai" when args.Length == 2 && args[1] == "status":
                    return AiStatus();
                case "ai" when args.Length > 2 && args[1] == "ask":
                    return AiAsk(audit, home, string.Join(" ", args[2..]));
                case "quarantine" when args.Length == 2 && args[1] == "list":
                    return QuarantineList(audit, home);
                case "quarantine" when args.Length == 2:
                    return Quarantine(audit, home, confirmer, args[1]);
                case "restore" when args.Length == 2 || (args.Length == 4 && args[2] == "--to"):
                    return Restore(audit, home, confirmer, args[1], Flag(args, "--to"));
                case "kill" when args.Length == 2 && int.TryParse(args[1], out int pid):
                    return Kill(audit, confirmer, pid);
                case "audit" when args.Length == 2 && args[1] == "verify":
                    return AuditVerify(audit);
                case "license" when args.Length == 1:
                    return License(gate);
                case "license" when args.Length == 3 && args[1] == "install":
                    return LicenseInstall(gate, args[2]);
                case "yara" when args.Length == 3:
                    return Yara(args[1], args[2]);
                case "hashcheck" when args.Length == 3:
                    return HashCheck(args[1], args[2]);
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException
                                     or ArgumentException or System.Text.Json.JsonException or HttpRequestException
                                     or OperationCanceledException or KeyNotFoundException)
        {
            Console.Error.WriteLine(e.Message.Split('\n')[0]);
            return 1;
        }
    }

    private static int Scan(AuditLog audit, IRegistryReader registry)
    {
        var data = Gather(audit, registry);
        var risk = RiskScorer.Score(data.ToInputs());
        Console.WriteLine($"Risk score: {risk.Score}/100 ({risk.Band})");
        foreach (var c in risk.Contributions)
            Console.WriteLine($"  +{c.Points} {c.Source}: {c.Detail}");
        foreach (var u in risk.Unknown.Concat(data.Notes))
            Console.WriteLine("  Could not check: " + u);

        var p = data.Posture;
        Console.WriteLine("Protection:");
        Console.WriteLine("  Real-time protection: " + OnOff(p?.RealTimeProtection));
        Console.WriteLine("  Antivirus:            " + OnOff(p?.AntivirusEnabled));
        Console.WriteLine("  Tamper protection:    " + OnOff(p?.TamperProtection));
        Console.WriteLine("  Firewall:             " + OnOff(p?.FirewallEnabled));
        Console.WriteLine("  Signatures:           " + (p?.SignatureAgeDays is int age ? $"{age} day(s) old" : "unknown"));

        foreach (var s in data.Startup.Where(s => s.IsFlagged))
            Console.WriteLine($"Startup [{s.Source}] {s.Name}: {s.Command}\n  - " + string.Join("\n  - ", s.Flags));
        foreach (var c in data.Connections.Where(c => c.IsFlagged))
            Console.WriteLine($"Connection {c.ProcessName ?? "?"} ({c.Pid}) -> {c.RemoteAddress}:{c.RemotePort}\n  - " + string.Join("\n  - ", c.Flags));
        return 0;
    }

    private static int Threats(AuditLog audit)
    {
        var threats = new DefenderService(new PowerShellRunner(), audit).GetThreats();
        if (threats.Count == 0) Console.WriteLine("Defender reports no threats.");
        var explainer = new BasicExplainer();
        foreach (var t in threats)
            Console.WriteLine("- " + explainer.Explain(t));
        return 0;
    }

    private static int DefenderScan(AuditLog audit, string what)
    {
        var kind = what switch { "quick" => ScanKind.Quick, "full" => ScanKind.Full, _ => ScanKind.Custom };
        var result = new DefenderService(new PowerShellRunner(), audit)
            .StartScan(kind, kind == ScanKind.Custom ? Path.GetFullPath(what) : null);
        if (!result.Success)
        {
            Console.Error.WriteLine("Defender scan failed: " + result.StdErr.Trim());
            return 1;
        }
        Console.WriteLine($"Defender {kind.ToString().ToLowerInvariant()} scan finished.");
        return Threats(audit);
    }

    private static int WebCommand(WebProtection web, IConfirmer confirmer, string[] args)
    {
        string? url = args.Length > 2 ? args[2] : null;
        WebChangeRecord rec;
        switch (args.Length == 1 ? "status" : args[1])
        {
            case "setting":
                var id = Enum.GetValues<WebSettingId>().FirstOrDefault(i => NameMatchesArgument(args, i.ToString()), (WebSettingId)(-1));
                if (!Enum.IsDefined(id)) throw new ArgumentException("No such setting: " + args[3] + " (smart-screen, network-protection, pua-protection).");
                rec = web.EnableSetting(id, confirmer);
                break;
            case "block":
                var list = web.DownloadBlocklistAsync(new Uri(url ?? WebProtection.UrlhausHostsUrl)).GetAwaiter().GetResult();
                rec = web.ApplyBlocklist(list, url ?? WebProtection.UrlhausName, confirmer);
                break;
            case "adblock":
                var ads = web.DownloadBlocklistAsync(new Uri(url ?? WebProtection.AdListUrl)).GetAwaiter().GetResult();
                rec = web.ApplyBlocklist(ads, url ?? WebProtection.AdListName, confirmer, BlockListKind.Ads);
                break;
            case "unblock":
                rec = web.RemoveBlocklist(confirmer);
                break;
            case "adblock-off":
                rec = web.RemoveBlocklist(confirmer, BlockListKind.Ads);
                break;
            case "check":
                var result = web.CheckUrl(url);
                Console.WriteLine(result.Verdict);
                foreach (var f in result.Findings)
                    Console.WriteLine($"  [{f.Level}] {f.Text}");
                return 0;
            default:
                foreach (var s in web.ReadSettings())
                    Console.WriteLine($"{s.Name}: {s.Display}" + (s.ManagedByPolicy ? " (managed by policy)" : ""));
                foreach (var kind in new[] { BlockListKind.Malware, BlockListKind.Ads })
                {
                    var b = web.BlockStatus(kind);
                    Console.WriteLine((kind == BlockListKind.Ads ? "Ad and tracker block list: " : "Malicious-site block list: ") +
                        (b.Active ? $"on, {b.Count:N0} domains from {b.Source}, updated {b.Updated?.LocalDateTime:yyyy-MM-dd HH:mm}" : "off"));
                }
                return 0;
        }
        Console.WriteLine($"Done: {rec.Title}. Undo: alneto undo {rec.Id}");
        return 0;
    }

    private static int Trackers(AuditLog audit, string home, string? what)
    {
        var web = Web(audit, home);
        var monitor = new TrackerMonitor(new PowerShellRunner(), audit, Path.Combine(home, "trackers.json"),
            () => web.BlockedDomains(BlockListKind.Ads));
        if (what == "clear")
        {
            monitor.Clear();
            Console.WriteLine("Tracker log cleared.");
            return 0;
        }
        var rows = what == "poll" ? monitor.Poll() : monitor.Sightings;
        if (rows.Count == 0) Console.WriteLine(what == "poll" ? "No new trackers in the DNS cache." : "The tracker log is empty.");
        foreach (var s in rows)
            Console.WriteLine($"{s.Domain}  {s.Company} ({s.Category})  seen {s.Times}x, last {s.LastSeen.LocalDateTime:yyyy-MM-dd HH:mm}" + (s.Blocked ? "  blocked" : ""));
        return 0;
    }

    /// <summary>Undoes a web-protection change; false when the id is not one of WebProtection's.</summary>
    private static bool UndoWeb(AuditLog audit, string home, IConfirmer confirmer, string id)
    {
        var web = Web(audit, home);
        if (!web.Owns(id)) return false;
        Console.WriteLine("Undone: " + web.Undo(id, confirmer).Title);
        return true;
    }

    private static int Explain(AuditLog audit, FeatureGate gate, ConsoleConfirmer confirmer, IRegistryReader registry)
    {
        if (Gated(gate, "ai")) return 1;
        var data = Gather(audit, registry);
        var text = ExplainAsync(audit, confirmer, data, RiskScorer.Score(data.ToInputs())).GetAwaiter().GetResult();
        if (text == null) return 1;
        Console.WriteLine(text);
        return 0;
    }

    private static int Vt(AuditLog audit, string target)
    {
        var key = Environment.GetEnvironmentVariable("VT_API_KEY");
        if (string.IsNullOrWhiteSpace(key))
        {
            Console.Error.WriteLine("Set VT_API_KEY to your VirusTotal API key (free at https://www.virustotal.com).");
            return 1;
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var client = new VirusTotalClient(http, key);
        bool isUrl = target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (isUrl)
        {
            var v = client.LookupUrlAsync(target).GetAwaiter().GetResult();
            audit.Write("virustotal.lookup", v.Found ? "found" : "not-found", new() { ["kind"] = "url" });
            Console.WriteLine(v.Url);
            Console.WriteLine(v.Summary());
            if (v.Found) Console.WriteLine($"Malicious {v.Malicious}, suspicious {v.Suspicious}, harmless {v.Harmless}, undetected {v.Undetected}");
            Console.WriteLine(v.Permalink);
            return 0;
        }
        string sha256;
        using (var stream = File.OpenRead(target))
            sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        var f = client.LookupAsync(sha256).GetAwaiter().GetResult();
        audit.Write("virustotal.lookup", f.Found ? "found" : "not-found", new() { ["kind"] = "file", ["sha256"] = sha256 });
        Console.WriteLine("SHA-256: " + sha256);
        Console.WriteLine(f.Summary());
        if (f.Found) Console.WriteLine($"Malicious {f.Malicious}, suspicious {f.Suspicious}, harmless {f.Harmless}, undetected {f.Undetected}");
        Console.WriteLine(f.Permalink);
        return 0;
    }

    private static int LeakPassword(AuditLog audit)
    {
        string password;
        if (Console.IsInputRedirected) password = Console.In.ReadLine() ?? "";
        else
        {
            Console.Error.Write("Password (not shown): ");
            var typed = new System.Text.StringBuilder();
            for (var k = Console.ReadKey(true); k.Key != ConsoleKey.Enter; k = Console.ReadKey(true))
                if (k.Key == ConsoleKey.Backspace) typed.Length = Math.Max(0, typed.Length - 1);
                else if (k.KeyChar != '\0') typed.Append(k.KeyChar);
            Console.Error.WriteLine();
            password = typed.ToString();
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var result = new LeakChecker(http, audit).CheckPasswordAsync(password).GetAwaiter().GetResult();
        Console.WriteLine(LeakChecker.Advice(result));
        return 0;
    }

    private static int LeakEmail(AuditLog audit, ConsoleConfirmer confirmer, string address)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        EmailLeakResult result;
        try
        {
            result = new LeakChecker(http, audit)
                .CheckEmailAsync(address, Environment.GetEnvironmentVariable("HIBP_API_KEY"), confirmer).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        if (!result.Found)
        {
            Console.WriteLine("This address was not found in any breach Have I Been Pwned knows of.");
            return 0;
        }
        Console.WriteLine($"Found in {result.Breaches.Count} known breach(es), newest first:");
        foreach (var b in result.Breaches)
            Console.WriteLine($"  {b.Date}  {b.Title}: {string.Join(", ", b.DataClasses)}");
        Console.WriteLine("Change the password of those accounts, and anywhere the same password is used.");
        return 0;
    }

    private static LocalAiSettings AiSettings() => new(
        OllamaClient.ResolveBaseUrl(Environment.GetEnvironmentVariable),
        Environment.GetEnvironmentVariable("ALNETO_LOCAL_MODEL") is { Length: > 0 } model ? model : LocalAiDefaults.ChatModel,
        LocalAiDefaults.EmbedModel);

    private static QuarantineStore Store(AuditLog audit, string home) => new(Path.Combine(home, "quarantine"), audit);

    private static int Quarantine(AuditLog audit, string home, ConsoleConfirmer confirmer, string file)
    {
        try
        {
            var entry = Store(audit, home).Quarantine(file, confirmer, "alneto quarantine");
            Console.WriteLine($"Quarantined {entry.OriginalPath} as {entry.Id} (SHA-256 {entry.Sha256}).");
            return 0;
        }
        catch (OperationCanceledException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static int QuarantineList(AuditLog audit, string home)
    {
        var entries = Store(audit, home).List();
        if (entries.Count == 0) Console.WriteLine("The quarantine is empty.");
        foreach (var e in entries)
            Console.WriteLine($"{e.Id}  {e.QuarantinedAt.LocalDateTime:yyyy-MM-dd HH:mm}  {e.SizeBytes} bytes  {e.OriginalPath}");
        return 0;
    }

    private static int Restore(AuditLog audit, string home, ConsoleConfirmer confirmer, string id, string? to)
    {
        try
        {
            Console.WriteLine("Restored " + Store(audit, home).Restore(id, confirmer, to));
            return 0;
        }
        catch (Exception e) when (e is OperationCanceledException or InvalidDataException or KeyNotFoundException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static int Kill(AuditLog audit, ConsoleConfirmer confirmer, int pid)
    {
        try
        {
            new ProcessGuard(new SystemProcessApi(), audit).Terminate(pid, confirmer);
            Console.WriteLine($"Process {pid} ended.");
            return 0;
        }
        catch (OperationCanceledException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static int AuditVerify(AuditLog audit)
    {
        var v = audit.Verify();
        if (!v.Ok)
        {
            Console.Error.WriteLine($"Audit log broken at line {v.FirstBadLine}: {v.BadReason} ({v.Chained} entries verified before it).");
            return 1;
        }
        Console.WriteLine($"Audit log intact: {v.Total} entries ({v.Chained} chained, {v.Legacy} from before chaining).");
        Console.WriteLine("Head hash: " + (v.HeadHash ?? "none"));
        return 0;
    }

    private static int License(FeatureGate gate)
    {
        var status = gate.Status();
        Console.WriteLine($"License: {status.State}. {status.Message}");
        Console.WriteLine(gate.ModeText);
        foreach (var f in gate.Describe())
        {
            Console.WriteLine($"  {(f.RequiresLicense ? "Pro " : "Free")}  {(f.Available ? "available" : "LOCKED   ")}  {f.Name}: {f.Description}");
            if (!f.Available) Console.WriteLine("        " + f.Note);
        }
        return 0;
    }

    private static int LicenseInstall(FeatureGate gate, string file)
    {
        try
        {
            var status = gate.InstallLicense(file);
            Console.WriteLine($"License installed: {status.State}. {status.Message}");
            return 0;
        }
        catch (InvalidDataException e)
        {
            Console.Error.WriteLine("License refused: " + e.Message);
            return 1;
        }
    }

    private static int Yara(string rules, string path)
    {
        var exe = YaraScanner.FindExecutable();
        if (exe == null)
        {
            Console.Error.WriteLine("YARA is not installed: put yara64.exe or yara.exe on PATH.");
            return 1;
        }
        var matches = new YaraScanner(exe, rules).Scan(path);
        if (matches.Count == 0) Console.WriteLine("No YARA rule matched.");
        foreach (var m in matches)
            Console.WriteLine($"{m.Rule}: {m.File}");
        return 0;
    }

    private static int HashCheck(string listFile, string file)
    {
        var list = HashBlocklist.FromFile(listFile);
        Console.WriteLine(list.IsKnownBadFile(file)
            ? $"KNOWN BAD: {file} has a SHA-256 on the blocklist ({list.Count} hashes)."
            : $"Not on the blocklist ({list.Count} hashes): {file}");
        return 0;
    }

    private static int AiStatus()
    {
        var settings = AiSettings();
        using var http = OllamaClient.CreateHttp();
        var status = LocalAiSetup.CheckAsync(new OllamaClient(http, settings.BaseUrl), settings.ChatModel, settings.EmbedModel, default)
            .GetAwaiter().GetResult();
        Console.WriteLine(status.Ready ? $"Local AI: ready ({status.ChatModel} at {settings.BaseUrl})"
            : status.Running ? $"Local AI: running at {settings.BaseUrl}, but not ready" : "Local AI: not running");
        Console.WriteLine(status.Message);
        return 0;
    }

    private static int AiAsk(AuditLog audit, string home, string question)
    {
        var settings = AiSettings();
        using var http = OllamaClient.CreateHttp();
        var client = new OllamaClient(http, settings.BaseUrl);
        var knowledge = new KnowledgeBase(home, new OllamaEmbedder(client, settings.EmbedModel), audit);
        if (knowledge.FileCount == 0)
        {
            var update = knowledge.UpdateAsync().GetAwaiter().GetResult();
            Console.WriteLine($"Indexed {update.Indexed} file(s) into {update.Chunks} piece(s).");
            foreach (var note in update.Notes) Console.WriteLine("  " + note);
        }
        var answer = new LocalAssistant(new OllamaProvider(client, settings.ChatModel), knowledge, audit)
            .AskAsync(question).GetAwaiter().GetResult();
        Console.WriteLine(answer.Text);
        if (answer.Sources.Count > 0) Console.WriteLine("Sources:");
        for (int i = 0; i < answer.Sources.Count; i++)
            Console.WriteLine($"  [{i + 1}] {answer.Sources[i].Source} (part {answer.Sources[i].Part + 1})");
        return 0;
    }

    /// <summary>The running version, with a build number of at least zero.</summary>
    internal static Version CurrentVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
    }

    internal static void PrintUsbResult(UsbScanResult result)
    {
        Console.WriteLine($"[{result.Verdict}] {result.Message}");
        foreach (string warning in result.Warnings)
            Console.WriteLine("  ! " + warning);
    }

    internal static string OnOff(bool? value)
    {
        if (value.HasValue) return value.Value ? "on" : "OFF";
        return "unknown (may need Administrator)";
    }

    private static bool Gated(FeatureGate gate, string feature)
    {
        var result = gate.Check(feature);
        if (!result.Allowed) { Console.Error.WriteLine(result.Message); return true; }
        if (result.Warning != null) Console.WriteLine($"Warning: {result.Warning}");
        return false;
    }

    private static AssessmentData Gather(AuditLog audit, IRegistryReader registry, IReadOnlyList<BehaviorAlert>? alerts = null) =>
        new AssessmentRunner(new PowerShellRunner(), audit, registry, null)
            .Run(alerts);

    private static string? Flag(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        if (index < 0 || index + 1 >= args.Length) return null;
        return args[index + 1];
    }

    /// <summary>Polls for suspicious behaviour (and, optionally, file activity in a folder) until the time runs out or Ctrl+C.</summary>
    private static List<BehaviorAlert> Watch(AuditLog audit, int seconds, string? folder, bool print)
    {
        var alerts = new List<BehaviorAlert>();
        var monitor = new BehaviorMonitor(new PowerShellRunner(), audit, null, null);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));

        void Add(BehaviorAlert alert)
        {
            lock (alerts) alerts.Add(alert);
            if (print) Console.WriteLine($"[{alert.Severity}] {alert.Rule}: {alert.Description}");
        }

        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cts.Cancel(); };
        Console.CancelKeyPress += onCancel;
        FileActivityWatcher? watcher = null;
        try
        {
            if (folder != null)
                watcher = new FileActivityWatcher(folder, new RansomwareHeuristic(null, 40), alert =>
                {
                    Add(alert);
                    audit.Write("behavior.alert", alert.Severity.ToString(), new Dictionary<string, string>
                    {
                        ["rule"] = alert.Rule,
                        ["folder"] = folder,
                    });
                });

            monitor.Poll();
            if (print)
                Console.WriteLine($"Watching for {seconds}s{(folder == null ? "" : " and " + folder)} (Ctrl+C to stop)...");

            while (!cts.IsCancellationRequested)
            {
                if (cts.Token.WaitHandle.WaitOne(2000)) break;
                foreach (var alert in monitor.Poll()) Add(alert);
            }
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
            watcher?.Dispose();
        }
        return alerts;
    }

    /// <summary>Shows the exact masked text first and sends it to the AI provider only when confirmed.</summary>
    private static async Task<string?> ExplainAsync(AuditLog audit, ConsoleConfirmer confirmer,
        AssessmentData data, RiskResult risk)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        var provider = AiProviderFactory.FromEnvironment(http, null);
        if (provider == null)
        {
            Console.Error.WriteLine("No AI provider configured. Set ANTHROPIC_API_KEY (or OPENAI_API_KEY and ALNETO_AI_MODEL).");
            return null;
        }

        string payload = AiAnalyzer.BuildPayload(data, risk, new Redactor(null, null));
        Console.WriteLine($"----- This exact text would be sent to {provider.Name} -----");
        Console.WriteLine(payload);
        Console.WriteLine("----- end (user and computer names are masked; no file contents are included) -----");

        if (!confirmer.Confirm($"Send this text to {provider.Name} for an explanation?"))
        {
            audit.Write("ai.analysis", "declined", new Dictionary<string, string>
            {
                ["provider"] = provider.Name,
            });
            Console.WriteLine("Not sent.");
            return null;
        }
        return await new AiAnalyzer(provider, audit).AnalyzeAsync(payload, default);
    }

    private static WebProtection Web(AuditLog audit, string home) =>
        new WebProtection(new PowerShellRunner(), audit, Path.Combine(home, "webprotection"), null, null, null);

    private static ChangeJournal Journal(AuditLog audit, string home)
    {
        var journal = new ChangeJournal(Path.Combine(home, "changes"), audit, null);
        ProtectionWiring.RegisterAll(journal, new PowerShellRunner(), audit, new WindowsRegistryWriter());
        return journal;
    }

    private static bool NameMatchesArgument(string[] args, string name) =>
        name.Replace(" ", "").Equals(args[3].Replace("-", ""), StringComparison.OrdinalIgnoreCase);

    private static void Step(string status, string what, ref CheckCounts counts)
    {
        Console.WriteLine("[" + status + "] " + what);
        if (status == "FAIL") counts.Failures++;
    }

    private struct CheckCounts
    {
        public int Failures;
    }
}
