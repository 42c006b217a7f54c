/*
 * Command-line entry point that parses the arguments, builds shared services rooted in one home
 * folder, and sends each command to a small handler that prints results and returns an exit code:
 * 0 for success, 1 for a refusal or failure, 2 for input it does not recognise. Main creates the
 * audit log, the licence gate, a console confirmer and the registry and drive services once and
 * passes them down. Most handlers then build their own core service objects for that single call.
 * Changes that can be undone are recorded by a change journal, a remediator or web protection,
 * each under the home folder, and the changes and undo commands read all three. Exceptions of the
 * listed types, thrown anywhere in a handler, end in Main's catch, which prints only the first
 * line of the message.
 */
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
        // With redirected input nobody can answer, so the prompt is not even printed and the
        // action is declined.
        if (Console.IsInputRedirected) return false;
        Console.Write(prompt + " [y/N] ");
        // ReadLine returns null at end of input, which counts as a no. Only a trimmed "y" in
        // either case confirms: "Y" and " y " do, "yes" does not.
        var answer = Console.ReadLine();
        return answer != null
               && answer.Trim().Equals("y", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Command-line front end, for scripts and headless use of the same checks.</summary>
internal class Program
{
    /// <summary>
    /// A raw string literal: the indentation in front of the closing quotes is removed from every
    /// line, so the text prints flush left. It is printed to standard error for unknown commands
    /// and wrong argument counts in Main and in Vpn, both of which then return 2.
    /// </summary>
    private const string Usage = """
        alneto [--home DIR] COMMAND
          version                                   the running version
          scan                                      the security check: score, contributions, protection, flagged items
          threats                                   Defender's detections, explained
          defender-scan quick|full|PATH             starts a Defender scan, then lists the detections
          usb | usb scan                            the removable drives; each one scanned
          wifi                                      how safe the Wi-Fi network is
          vpn [status] | vpn servers | vpn import FILE | vpn connect [NAME] | vpn fastest | vpn test
              | vpn disconnect | vpn remove NAME | vpn killswitch on|off
          web [status] | web setting on NAME        web protection (NAME: smart-screen, network-protection, pua-protection)
          web block [URL] | web unblock | web adblock [URL] | web adblock-off | web check URL
          trackers [poll|clear]                     trackers seen in the DNS cache: the log, read once more, or clear it
          startup | fix NAME                        startup entries and their flags; fix one (or why it is left to you)
          changes | undo ID                         the changes ALNETO made, newest first; put one back
          shield [status] | shield on|audit|off | shield folder DIR | shield allow EXE | shield blocks
          firewall [status] | firewall on PROFILE | firewall block EXE
          schedule | schedule set quick|full DAY HH:MM   Defender's scan schedule (DAY: every-day, sunday ... saturday, never)
          autostart on|off                          start ALNETO in the tray at sign-in
          scan --watch SECONDS                      (Pro) watches behaviour that long, then scans with its alerts
          watch [--seconds N] [--folder DIR]        (Pro) watches new processes and a folder's file activity
          report [--out DIR]                        (Pro) writes the scan as .md and .html (default: HOME/reports)
          apps                                      apps with updates (winget), security-sensitive first
          update check [URL]                        checks for a newer signed ALNETO (URL else ALNETO_UPDATE_URL)
          update download [URL] [DIR]               stages the verified package (default DIR: HOME/updates)
          vmtest [--dry-run] [--work DIR]           the disposable-VM self-test V01-V13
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

    /// <summary>
    /// Handles the home option first, then matches the first argument against the command cases in
    /// order. The when guards check argument counts and shapes, so a known command given the wrong
    /// arguments falls through to the usage text and exit code 2.
    /// </summary>
    internal static int Main(string[] args)
    {
        // The home folder can be given anywhere on the line. Flag returns null when "--home" is
        // missing or is the last argument, and in that case nothing is removed.
        string? home = Flag(args, "--home");
        if (home != null)
        {
            int at = Array.IndexOf(args, "--home");
            // Removes "--home" and its value so later positional checks see only the command:
            // ["--home", "D", "scan"] becomes ["scan"], and ["vpn", "--home", "D", "servers"]
            // becomes ["vpn", "servers"]. Only the first occurrence is removed.
            args = args[..at].Concat(args[(at + 2)..]).ToArray();
        }
        // Without the option, state lives in an ALNETO folder under the user's local application
        // data. Every store below (audit log, licence, changes, quarantine, reports) is placed
        // relative to this path.
        home ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALNETO");

        // One audit log is shared by every service for the whole run, so all commands append to
        // the same audit.jsonl that "audit verify" later checks.
        var audit = new AuditLog(Path.Combine(home, "audit.jsonl"));
        // The gate checks Pro features against the licence service. Gated and the licence commands
        // consult it; reports, watch and explain are refused without a valid licence.
        var gate = new FeatureGate(new LicenseService(home, KeyStore.LoadPublicKey("license", _ => null)!, audit), audit, enforce: true);
        var confirmer = new ConsoleConfirmer();
        // On Windows the real registry, drive and registry-writer classes are used; on other
        // systems the alternative classes named here are used, one instance each for reading and
        // writing.
        IRegistryReader registry = OperatingSystem.IsWindows() ? new WindowsRegistryReader() : new StandInRegistry();
        IDriveLister drives = OperatingSystem.IsWindows() ? new SystemDriveLister() : new StandInDriveLister();
        IRegistryWriter registryWriter = OperatingSystem.IsWindows() ? new WindowsRegistryWriter() : new StandInRegistry();

        try
        {
            // With no arguments the empty string matches no case, so the usage text is printed and
            // 2 is returned.
            switch (args.Length == 0 ? "" : args[0])
            {
                case "version":
                    Console.WriteLine(CurrentVersion());
                    return 0;
                // This guard must come before the plain "scan" case, which would otherwise match
                // first. The watch runs silently for the given seconds, then its alerts feed into
                // the normal scan; a missing or non-positive number makes Seconds throw, ending
                // with exit code 1.
                case "scan" when args.Contains("--watch"):
                    if (Gated(gate, "watch")) return 1;
                    return Scan(audit, registry, Watch(audit, Seconds(Flag(args, "--watch") ?? ""), null, print: false));
                case "scan":
                    return Scan(audit, registry);
                case "threats":
                    return Threats(audit);
                case "defender-scan" when args.Length == 2:
                    return DefenderScan(audit, args[1]);
                // Accepts exactly "usb" (list only) or "usb scan" (scan each drive); the length
                // check tells Usb which one was asked for.
                case "usb" when args.Length == 1 || args is [_, "scan"]:
                    return Usb(audit, drives, args.Length == 2);
                case "wifi":
                    return Wifi(audit);
                case "vpn":
                    return Vpn(audit, home, confirmer, args);
                // Only these shapes reach WebCommand, so later indexing of args[2] and args[3] in
                // it is guaranteed: "check" always has a URL, and "setting" always has "on"
                // followed by a name.
                case "web" when args is [_] or [_, "status" or "unblock" or "adblock-off"] or [_, "block" or "adblock"] or [_, "block" or "adblock", _] or [_, "check", _] or [_, "setting", "on", _]:
                    return WebCommand(Web(audit, home), confirmer, args);
                case "trackers" when args is [_] or [_, "poll" or "clear"]:
                    return Trackers(audit, home, args.Length == 1 ? null : args[1]);
                case "startup" when args.Length == 1:
                    return Startup(registry);
                case "fix" when args.Length == 2:
                    return Fix(audit, home, registry, registryWriter, confirmer, args[1]);
                case "changes" when args.Length == 1:
                    return Changes(audit, home, registryWriter);
                case "undo" when args.Length == 2:
                    return Undo(audit, home, registryWriter, confirmer, args[1]);
                case "shield" when args is [_] or [_, "status" or "on" or "audit" or "off" or "blocks"] or [_, "folder" or "allow", _]:
                    // Each of these commands builds a fresh journal with every protection handler
                    // registered, and the handler takes the one it needs from it.
                    return Shield(Journal(audit, home, registryWriter), confirmer, args);
                case "firewall" when args is [_] or [_, "status"] or [_, "on" or "block", _]:
                    return Firewall(Journal(audit, home, registryWriter), confirmer, args);
                case "schedule" when args is [_] or [_, "set", "quick" or "full", _, _]:
                    return Schedule(Journal(audit, home, registryWriter), confirmer, args);
                case "autostart" when args is [_, "on" or "off"]:
                    return Autostart(Journal(audit, home, registryWriter), confirmer, args[1] == "on");
                case "watch":
                    if (Gated(gate, "watch")) return 1;
                    // The foreground watch prints alerts as they come and discards the returned
                    // list; without "--seconds" it runs 60 seconds.
                    Watch(audit, Seconds(Flag(args, "--seconds") ?? "60"), Flag(args, "--folder"), print: true);
                    return 0;
                case "report":
                    return Report(audit, registry, gate, Flag(args, "--out") ?? Path.Combine(home, "reports"));
                case "apps":
                    return Apps(audit);
                // Accepts "update check" or "update download" with up to two more arguments; which
                // extra argument is the URL is decided inside Update by looking for "://".
                case "update" when args.Length is >= 2 and <= 4 && args[1] is "check" or "download":
                    return Update(audit, home, args);
                case "vmtest":
                    return VmTest(args.Contains("--dry-run"), Flag(args, "--work"));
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
                // Every word after "ask" is joined with single spaces, so the question needs no
                // quoting.
                case "ai" when args.Length > 2 && args[1] == "ask":
                    return AiAsk(audit, home, string.Join(" ", args[2..]));
                // "list" is tested before the general two-argument case, so "quarantine list"
                // lists the store instead of quarantining a file named list.
                case "quarantine" when args.Length == 2 && args[1] == "list":
                    return QuarantineList(audit, home);
                case "quarantine" when args.Length == 2:
                    return Quarantine(audit, home, confirmer, args[1]);
                // Either just an ID, or an ID followed by "--to PATH"; with two arguments Flag
                // finds no "--to" and passes null.
                case "restore" when args.Length == 2 || (args.Length == 4 && args[2] == "--to"):
                    return Restore(audit, home, confirmer, args[1], Flag(args, "--to"));
                // A PID that does not parse as an integer makes the guard fail, so such input ends
                // at the usage text rather than in Kill.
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
                                     or OperationCanceledException or KeyNotFoundException or InvalidDataException
                                     or UriFormatException)
        {
            // Only the first line of a multi-line message is shown, keeping error output to one
            // line; the exit code is 1, distinct from the usage code 2.
            Console.Error.WriteLine(e.Message.Split('\n')[0]);
            return 1;
        }
    }

    /// <summary>
    /// Collects the assessment once, scores it, and prints the score, each contribution, checks
    /// that could not run, the protection state, then flagged startup entries, flagged connections
    /// and any behaviour alerts. It returns 0 whatever the score is.
    /// </summary>
    private static int Scan(AuditLog audit, IRegistryReader registry, IReadOnlyList<BehaviorAlert>? alerts = null)
    {
        var data = Gather(audit, registry, alerts);
        var risk = RiskScorer.Score(data.ToInputs());
        Console.WriteLine($"Risk score: {risk.Score}/100 ({risk.Band})");
        foreach (var c in risk.Contributions)
            Console.WriteLine($"  +{c.Points} {c.Source}: {c.Detail}");
        // Inputs the scorer could not judge and notes from the gathering step are printed together
        // under the same label.
        foreach (var u in risk.Unknown.Concat(data.Notes))
            Console.WriteLine("  Could not check: " + u);

        // The posture may be null; each property then reads as null and OnOff prints it as unknown
        // rather than failing.
        var p = data.Posture;
        Console.WriteLine("Protection:");
        Console.WriteLine("  Real-time protection: " + OnOff(p?.RealTimeProtection));
        Console.WriteLine("  Antivirus:            " + OnOff(p?.AntivirusEnabled));
        Console.WriteLine("  Tamper protection:    " + OnOff(p?.TamperProtection));
        Console.WriteLine("  Firewall:             " + OnOff(p?.FirewallEnabled));
        Console.WriteLine("  Signatures:           " + (p?.SignatureAgeDays is int age ? $"{age} day(s) old" : "unknown"));

        // Only flagged entries are shown here, each followed by its reasons on separate indented
        // lines; the startup command shows every entry.
        foreach (var s in data.Startup.Where(s => s.IsFlagged))
            Console.WriteLine($"Startup [{s.Source}] {s.Name}: {s.Command}\n  - " + string.Join("\n  - ", s.Flags));
        foreach (var c in data.Connections.Where(c => c.IsFlagged))
            Console.WriteLine($"Connection {c.ProcessName ?? "?"} ({c.Pid}) -> {c.RemoteAddress}:{c.RemotePort}\n  - " + string.Join("\n  - ", c.Flags));
        foreach (var a in data.Alerts)
            Console.WriteLine($"Alert [{a.Severity}] {a.Rule}: {a.Description}");
        return 0;
    }

    /// <summary>
    /// Only a positive whole number passes: "30" gives 30, while "0", "-5", "abc" and the empty
    /// string throw ArgumentException, which Main turns into exit code 1.
    /// </summary>
    private static int Seconds(string text) => int.TryParse(text, out int n) && n > 0
        ? n : throw new ArgumentException($"'{text}' is not a number of seconds.");

    /// <summary>
    /// A Pro feature. Gathers and scores the data, then writes the same report as Markdown and HTML
    /// under one base name and records the write in the audit log.
    /// </summary>
    private static int Report(AuditLog audit, IRegistryReader registry, FeatureGate gate, string dir)
    {
        if (Gated(gate, "reports")) return 1;
        var data = Gather(audit, registry);
        var report = ReportBuilder.Build(data, RiskScorer.Score(data.ToInputs()), null);
        Directory.CreateDirectory(dir);
        // The stamp uses the invariant culture and second precision, so names sort by time and
        // look the same on every locale.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var baseName = Path.Combine(dir, "alneto-report-" + stamp);
        // If either file of the pair already exists, suffixes -2, -3 and so on are tried until
        // neither does, so a report made within the same second never overwrites an earlier one.
        for (int n = 2; File.Exists(baseName + ".md") || File.Exists(baseName + ".html"); n++)
            baseName = Path.Combine(dir, $"alneto-report-{stamp}-{n}");
        File.WriteAllText(baseName + ".md", report.Markdown);
        File.WriteAllText(baseName + ".html", report.Html);
        audit.Write("report.write", "ok", new Dictionary<string, string> { ["file"] = baseName, ["source"] = "cli" });
        Console.WriteLine($"Report written: {baseName}.md and {baseName}.html");
        return 0;
    }

    /// <summary>
    /// Lists available app updates, security-sensitive ones marked with "!", each with the command
    /// that updates it; on failure the checker's message goes to standard error with exit code 1.
    /// </summary>
    private static int Apps(AuditLog audit)
    {
        var result = new AppUpdateChecker(new PowerShellRunner(), audit).Check();
        if (!result.Ok)
        {
            Console.Error.WriteLine(result.Message);
            return 1;
        }
        Console.WriteLine(result.Message);
        foreach (var u in result.Updates)
            Console.WriteLine($"{(u.SecuritySensitive ? "! " : "  ")}{u.Name}: {u.Installed} -> {u.Available}\n    {u.Command}");
        if (result.Updates.Count > 0)
            Console.WriteLine("Update everything: " + AppUpdateChecker.UpdateAllCommand);
        return 0;
    }

    /// <summary>update check [URL] | update download [URL] [DIR]: the URL is the argument with "://" in it.</summary>
    private static int Update(AuditLog audit, string home, string[] args)
    {
        // Without the update verification key nothing is fetched at all, because no downloaded
        // manifest could be checked.
        var key = KeyStore.LoadPublicKey("update");
        if (key == null)
        {
            Console.Error.WriteLine("No update verification key is installed, so no update can be trusted; nothing was checked.");
            return 1;
        }
        // The arguments after the subcommand are searched by content, not position: the one
        // containing "://" is the URL and the first other one is the folder, so either order
        // works.
        var rest = args.Skip(2).ToList();
        var url = rest.FirstOrDefault(a => a.Contains("://")) ?? Environment.GetEnvironmentVariable("ALNETO_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(url))
        {
            Console.Error.WriteLine("No update address: give a URL or set ALNETO_UPDATE_URL.");
            return 1;
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        var checker = new UpdateChecker(http, key, CurrentVersion(), audit);
        // CheckAsync returns null when no newer version is offered, which is reported as up to
        // date with exit code 0.
        var offer = checker.CheckAsync(new Uri(url)).GetAwaiter().GetResult();
        if (offer == null)
        {
            Console.WriteLine($"ALNETO {CurrentVersion()} is up to date.");
            return 0;
        }
        var m = offer.Manifest;
        Console.WriteLine($"ALNETO {offer.Version} is available (this is {CurrentVersion()}), released {m.ReleasedAt:yyyy-MM-dd}, signature verified.");
        if (m.Notes.Length > 0) Console.WriteLine(m.Notes);
        // "check" stops after showing the offer; only "download" goes on to fetch and verify the
        // package.
        if (args[1] == "check") return 0;
        var dir = rest.FirstOrDefault(a => !a.Contains("://")) ?? Path.Combine(home, "updates");
        // The package is staged in the folder and its path returned; it is never started here.
        var staged = checker.DownloadAsync(offer, dir).GetAwaiter().GetResult();
        Console.WriteLine($"Downloaded and verified ({m.SizeBytes} bytes, SHA-256 {m.Sha256}): {staged}");
        Console.WriteLine("Nothing was run; install it yourself when ready.");
        return 0;
    }

    /// <summary>
    /// Runs the VM self-test checklist and prints each result. A real run on a machine not detected
    /// as a VM needs the machine name typed back before it is marked as confirmed disposable.
    /// </summary>
    private static int VmTest(bool dryRun, string? work)
    {
        var env = new VmChecklistEnvironment(new PowerShellRunner(), new SystemProcessApi());
        bool confirmed = false;
        // The typed-name prompt appears only for a real run when detection says this is not a
        // virtual machine; in every other case confirmed stays false and the decision is left to
        // the checklist.
        if (!dryRun && env.DetectVm() is { IsVirtualMachine: false } vm)
        {
            Console.WriteLine($"This computer does not look like a virtual machine ({vm.Evidence}). The real test writes " +
                              "the antivirus test file and briefly changes a Defender setting.");
            Console.Write($"Only on a disposable machine: type its name ({env.MachineName}) to go on: ");
            // Redirected input can never confirm, and the name comparison ignores case and
            // surrounding spaces.
            confirmed = Console.IsInputRedirected ? false
                : string.Equals(Console.ReadLine()?.Trim(), env.MachineName, StringComparison.OrdinalIgnoreCase);
            Console.WriteLine();
        }
        // Without "--work", each run gets a new temporary folder named with the local time down to
        // the second.
        work ??= Path.Combine(Path.GetTempPath(), "alneto-vmtest-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var report = new VmChecklist(env, new VmChecklistOptions { DryRun = dryRun, ConfirmedDisposable = confirmed, WorkDir = work }).Run();
        var counts = new CheckCounts();
        // Outcomes are upper-cased so that Step can count failures by comparing with "FAIL".
        foreach (var r in report.Results)
            Step(r.Outcome.ToString().ToUpperInvariant(), $"{r.Id} {r.Title}: {r.Detail}", ref counts);
        Console.WriteLine($"{report.Results.Count} checks ({report.Mode}, {report.MachineName}), {counts.Failures} failed. Work folder: {work}");
        // Any failed check makes the exit code 1.
        return counts.Failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Reads Defender's detections and prints each through the basic explainer; an empty list still
    /// returns 0.
    /// </summary>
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
        // Any argument other than "quick" or "full" is taken as a path for a custom scan and made
        // absolute before it is passed on.
        var kind = what switch { "quick" => ScanKind.Quick, "full" => ScanKind.Full, _ => ScanKind.Custom };
        var result = new DefenderService(new PowerShellRunner(), audit)
            .StartScan(kind, kind == ScanKind.Custom ? Path.GetFullPath(what) : null);
        // A failed scan throws, so Main prints the first line of Defender's error output and exits
        // with 1; detections are only listed after a successful scan.
        if (!result.Success) throw new InvalidOperationException("Defender scan failed: " + result.StdErr.Trim());
        Console.WriteLine($"Defender {kind.ToString().ToLowerInvariant()} scan finished.");
        return Threats(audit);
    }

    /// <summary>
    /// Lists the removable drives or, with scan set, scans each one. A failed scan sets exit code 1
    /// but the remaining drives are still scanned.
    /// </summary>
    private static int Usb(AuditLog audit, IDriveLister drives, bool scan)
    {
        var scanner = new UsbScanner(new PowerShellRunner(), audit, drives);
        var list = scanner.ListDrives();
        if (list.Count == 0) Console.WriteLine("No removable drives.");
        int code = 0;
        foreach (var drive in list)
        {
            // Sizes use decimal gigabytes: 16,000,000,000 bytes prints as 16.0 GB.
            if (!scan) { Console.WriteLine($"{UsbScanner.Describe(drive)}  {drive.SizeBytes / 1e9:0.0} GB"); continue; }
            var result = scanner.Scan(drive);
            PrintUsbResult(result);
            if (result.Verdict == UsbVerdict.Failed) code = 1;
        }
        return code;
    }

    /// <summary>
    /// Network details are printed only while connected; the risk and its reasons are printed in
    /// every case.
    /// </summary>
    private static int Wifi(AuditLog audit)
    {
        var w = new WifiChecker(new PowerShellRunner(), audit).Check();
        if (w.Connected)
        {
            Console.WriteLine($"Network:    {w.Ssid}");
            Console.WriteLine($"Protection: {w.Authentication}, cipher {w.Cipher}");
            Console.WriteLine($"Signal:     {w.Signal ?? "not reported"}");
            Console.WriteLine($"Category:   {(string.IsNullOrEmpty(w.NetworkCategory) ? "unknown" : w.NetworkCategory)}");
        }
        Console.WriteLine($"Risk:       {w.Risk}");
        foreach (var reason in w.Reasons) Console.WriteLine("  - " + reason);
        return 0;
    }

    /// <summary>
    /// VPN subcommands. Read-only ones print and return directly; those that change something store
    /// a VpnResult, whose message goes to standard output on success and standard error on failure.
    /// </summary>
    private static int Vpn(AuditLog audit, string home, IConfirmer confirmer, string[] args)
    {
        var vpn = new VpnManager(new PowerShellRunner(), new WireGuardLocator(), audit, home);
        VpnResult result;
        switch (args.Length > 1 ? args[1] : "status")
        {
            case "status" when args.Length <= 2:
                var s = vpn.GetStatus();
                // The message is skipped when it only repeats the state followed by a full stop,
                // so a plain status shows up once.
                Console.WriteLine($"VPN: {s.State}" + (s.Message == s.State + "." ? "" : ". " + s.Message));
                if (vpn.ActiveServerName != null) Console.WriteLine($"Server:         {vpn.ActiveServerName} ({s.Endpoint})");
                if (s.LastHandshake is DateTimeOffset hs)
                    Console.WriteLine($"Last handshake: {(int)(DateTimeOffset.UtcNow - hs).TotalSeconds}s ago");
                if (s.State == VpnState.Connected || s.LastHandshake != null)
                    Console.WriteLine($"Traffic:        {s.ReceivedBytes} bytes in, {s.SentBytes} bytes out");
                Console.WriteLine("Kill switch:    " + (s.KillSwitch ? "on" : "off"));
                return 0;
            case "servers" when args.Length == 2:
                var servers = vpn.ListServers();
                if (servers.Count == 0) Console.WriteLine("No VPN servers yet. Add one with: alneto vpn import FILE");
                foreach (var server in servers)
                    Console.WriteLine($"{(server.IsActive ? "*" : " ")} {server.Name}  {server.Endpoint}");
                return 0;
            case "test" when args.Length == 2:
                var results = vpn.TestServers();
                if (results.Count == 0) Console.WriteLine("No VPN servers yet. Add one with: alneto vpn import FILE");
                foreach (var r in results)
                    Console.WriteLine($"{r.Server.Name}  {r.Server.Endpoint}  {(r.Ms == null ? "no answer" : r.Ms + " ms")}  ({r.Lost} of {r.Tries} lost)");
                return 0;
            case "import" when args.Length == 3: result = vpn.Import(args[2], confirmer); break;
            // "vpn connect" with a name connects to that server; without one, Connect is called
            // and picks the server itself.
            case "connect" when args.Length <= 3: result = args.Length == 3 ? vpn.ConnectTo(args[2], confirmer) : vpn.Connect(confirmer); break;
            case "fastest" when args.Length == 2: result = vpn.ConnectFastest(confirmer); break;
            case "disconnect" when args.Length == 2: result = vpn.Disconnect(confirmer); break;
            case "remove" when args.Length == 3: result = vpn.RemoveServer(args[2], confirmer); break;
            case "killswitch" when args is [_, _, "on" or "off"]: result = vpn.SetKillSwitch(args[2] == "on", confirmer); break;
            // Known subcommands with the wrong number of arguments fail their guard and end here
            // too.
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
        (result.Ok ? Console.Out : Console.Error).WriteLine(result.Message);
        return result.Ok ? 0 : 1;
    }

    /// <summary>
    /// Web protection commands. Those that change something return a change record whose id is
    /// printed for use with "alneto undo".
    /// </summary>
    private static int WebCommand(WebProtection web, IConfirmer confirmer, string[] args)
    {
        string? url = args.Length > 2 ? args[2] : null;
        WebChangeRecord rec;
        switch (args.Length == 1 ? "status" : args[1])
        {
            case "setting":
                // Setting names are matched with spaces dropped from the enum name and hyphens
                // from the argument, both ignoring case, so "smart-screen" matches a value named
                // SmartScreen. The fallback -1 is not a defined value, which marks "no match".
                var id = Enum.GetValues<WebSettingId>().FirstOrDefault(i => NameMatchesArgument(args, i.ToString()), (WebSettingId)(-1));
                if (!Enum.IsDefined(id)) throw new ArgumentException("No such setting: " + args[3] + " (smart-screen, network-protection, pua-protection).");
                rec = web.EnableSetting(id, confirmer);
                break;
            case "block":
                // Without a URL the default malicious-site list and its name are used; with one,
                // the URL also serves as the list's name in the record.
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
                // Main only lets "check" through with a URL, so url is set here.
                var result = web.CheckUrl(url);
                Console.WriteLine(result.Verdict);
                foreach (var f in result.Findings)
                    Console.WriteLine($"  [{f.Level}] {f.Text}");
                return 0;
            // "status", or no subcommand, lands here and prints each setting, with a note when
            // policy manages it, and the state of both block lists.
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
        // The monitor keeps its log in trackers.json and asks web protection for the domains on
        // the ad list, which decides whether a sighting shows as blocked.
        var monitor = new TrackerMonitor(new PowerShellRunner(), audit, Path.Combine(home, "trackers.json"),
            () => web.BlockedDomains(BlockListKind.Ads));
        if (what == "clear")
        {
            monitor.Clear();
            Console.WriteLine("Tracker log cleared.");
            return 0;
        }
        // "poll" reads the DNS cache again and shows only what is new; no argument shows the
        // stored log.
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
        // Returning false lets Undo try the other change stores with the same id.
        if (!web.Owns(id)) return false;
        Console.WriteLine("Undone: " + web.Undo(id, confirmer).Title);
        return true;
    }

    /// <summary>Every startup entry (Run keys, Startup folders, Winlogon, IFEO, scheduled tasks) with its flags.</summary>
    private static List<StartupItem> StartupItems(IRegistryReader registry) =>
        [.. new StartupScanner(registry, OperatingSystem.IsWindows() ? null : StandInFolders.Startup).Scan()
            .Concat(new TaskScanner(new PowerShellRunner()).Scan())];

    /// <summary>
    /// Prints every startup entry with its flags, flagged or not.
    /// </summary>
    private static int Startup(IRegistryReader registry)
    {
        foreach (var s in StartupItems(registry))
        {
            Console.WriteLine($"[{s.Source}] {s.Name}: {s.Command}");
            foreach (var flag in s.Flags) Console.WriteLine("  - " + flag);
        }
        return 0;
    }

    /// <summary>
    /// A new remediator per call; its records are kept under the home folder, so list and undo see
    /// what earlier runs applied.
    /// </summary>
    private static Remediator Fixes(AuditLog audit, string home, IRegistryWriter registry) =>
        new(new PowerShellRunner(), registry, audit, home);

    private static int Fix(AuditLog audit, string home, IRegistryReader registry, IRegistryWriter writer, IConfirmer confirmer, string name)
    {
        // The first entry whose name matches, ignoring case, is used; with no match the command
        // ends with exit code 1.
        var item = StartupItems(registry).FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("No startup entry is named " + name + ".");
        var plan = RemediationPlanner.Plan(item);
        // When the planner offers no automatic action, its reason why the fix is left to the user
        // becomes the error message.
        if (plan.Action is null) throw new InvalidOperationException(plan.ManualReason);
        // Whether the entry is flagged is passed as forced to Apply.
        var rec = Fixes(audit, home, writer).Apply(plan.Action, confirmer, forced: item.IsFlagged);
        Console.WriteLine($"Done: {plan.Summary}. Nothing was deleted from disk. Undo: alneto undo {rec.Id}");
        return 0;
    }

    private static int Changes(AuditLog audit, string home, IRegistryWriter registry)
    {
        // Records from the journal, the remediator and web protection are turned into the same
        // tuple shape so they can be merged into one list.
        var rows = Journal(audit, home, registry).List().Select(r => (r.Id, r.Time, r.Title, r.Status, r.Note))
            .Concat(Fixes(audit, home, registry).List().Select(r => (r.Id, r.Time, r.Title, r.Status, r.Note)))
            .Concat(Web(audit, home).List().Select(r => (r.Id, r.Time, r.Title, r.Status, r.Note)));
        // Newest first across all three sources; the status is padded to 8 characters so titles
        // line up.
        foreach (var r in rows.OrderByDescending(r => r.Time))
            Console.WriteLine($"{r.Id}  {r.Time.LocalDateTime:yyyy-MM-dd HH:mm:ss}  {r.Status,-8} {r.Title}" + (r.Note is null ? "" : $" ({r.Note})"));
        return 0;
    }

    /// <summary>
    /// Tries web protection first, then the journal if it owns the id, and otherwise hands the id
    /// to the remediator, so an id unknown to all three is reported by the remediator's Undo.
    /// </summary>
    private static int Undo(AuditLog audit, string home, IRegistryWriter registry, IConfirmer confirmer, string id)
    {
        if (UndoWeb(audit, home, confirmer, id)) return 0;
        var journal = Journal(audit, home, registry);
        string title = journal.Owns(id) ? journal.Undo(id, confirmer).Title
            : Fixes(audit, home, registry).Undo(id, confirmer).Title;
        Console.WriteLine("Undone: " + title);
        return 0;
    }

    /// <summary>
    /// Shared success output for journal changes: the title and the id to undo it with.
    /// </summary>
    private static int Done(JournalRecord rec)
    {
        Console.WriteLine($"Done: {rec.Title}. Undo: alneto undo {rec.Id}");
        return 0;
    }

    private static int Shield(ChangeJournal journal, IConfirmer confirmer, string[] args)
    {
        // The handler comes from the journal built in Journal, so its changes are recorded there
        // and can be undone.
        var shield = journal.Handler<RansomwareShield>();
        switch (args.Length == 1 ? "status" : args[1])
        {
            case "on": return Done(shield.SetMode(ShieldMode.On, confirmer));
            case "audit": return Done(shield.SetMode(ShieldMode.Audit, confirmer));
            case "off": return Done(shield.SetMode(ShieldMode.Off, confirmer));
            // Main only allows "folder" and "allow" with a third argument, so args[2] exists.
            case "folder": return Done(shield.AddProtectedFolder(args[2], confirmer));
            case "allow": return Done(shield.AllowApp(args[2], confirmer));
            case "blocks":
                var blocks = shield.RecentBlocks();
                if (blocks.Count == 0) Console.WriteLine("Defender's log holds no blocked or audited changes.");
                foreach (var b in blocks)
                    Console.WriteLine($"{b.Time.LocalDateTime:yyyy-MM-dd HH:mm}  {(b.Blocked ? "blocked" : "audited")}  {b.Program} -> {b.Target}");
                return 0;
        }
        var s = shield.Status();
        // A status that carries an error is turned into an exception, giving exit code 1 through
        // Main.
        if (s.Error != null) throw new InvalidOperationException(s.Error);
        Console.WriteLine("Ransomware shield: " + RansomwareShield.NameOf(s.Mode));
        Console.WriteLine("Protected folders (besides Windows' own): " + (s.ProtectedFolders.Count == 0 ? "none" : string.Join(", ", s.ProtectedFolders)));
        // The pattern treats a null list the same as an empty one, both printing "none".
        Console.WriteLine("Allowed programs: " + (s.AllowedApps is not { Count: > 0 } ? "none" : string.Join(", ", s.AllowedApps)));
        return 0;
    }

    private static int Firewall(ChangeJournal journal, IConfirmer confirmer, string[] args)
    {
        var firewall = journal.Handler<FirewallManager>();
        // Main allows three arguments only for "on PROFILE" or "block EXE", so anything other than
        // "on" here is "block".
        if (args.Length == 3)
            return Done(args[1] == "on" ? firewall.EnableProfile(args[2], confirmer) : firewall.BlockProgram(args[2], confirmer));
        var s = firewall.Status();
        if (s.Error != null) throw new InvalidOperationException(s.Error);
        foreach (var p in s.Profiles)
            Console.WriteLine($"{p.Name,-8} {OnOff(p.Enabled),-3}  {FirewallManager.Explain(p.Name)}");
        foreach (var r in s.AlnetoRules)
            Console.WriteLine($"ALNETO rule {r.Name} ({r.Direction}{(r.Enabled ? "" : ", disabled")}): {r.Program}");
        Console.WriteLine("Inbound allow rules: " + s.InboundAllowRules);
        return 0;
    }

    private static int Schedule(ChangeJournal journal, IConfirmer confirmer, string[] args)
    {
        var scheduler = journal.Handler<ScanScheduler>();
        if (args.Length == 1)
        {
            // A schedule that cannot be read is an error here, not "none".
            var now = scheduler.Read() ?? throw new InvalidOperationException("ALNETO could not read Defender's scan schedule.");
            Console.WriteLine("Defender's scheduled scan: " + now.Describe());
            return 0;
        }
        // Day names are compared with spaces turned into hyphens and case ignored, so "every-day"
        // matches "every day"; the index found is what is passed as the day.
        int day = Array.FindIndex(ScanSchedule.DayNames, d => d.Replace(' ', '-').Equals(args[3], StringComparison.OrdinalIgnoreCase));
        if (day < 0) throw new ArgumentException("DAY must be every-day, sunday ... saturday or never.");
        if (!TimeSpan.TryParseExact(args[4], @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, out var time))
            throw new ArgumentException("The time must be HH:MM, for example 02:30.");
        // "full" passes 2 as the scan type and "quick" passes 1.
        return Done(scheduler.Set(new ScanSchedule(args[2] == "full" ? 2 : 1, day, time), confirmer));
    }

    private static int Autostart(ChangeJournal journal, IConfirmer confirmer, bool on)
    {
        var autoStart = journal.Handler<AutoStart>();
        // The dashboard is expected next to this program on Windows; elsewhere the path comes from
        // StandInFolders.
        string dashboardExe = OperatingSystem.IsWindows() ? Path.Combine(AppContext.BaseDirectory, "Alneto.Dashboard.exe") : StandInFolders.DashboardPath;
        return Done(on ? autoStart.Enable(dashboardExe, confirmer) : autoStart.Disable(confirmer));
    }

    /// <summary>
    /// A Pro feature: gathers and scores the data, then shows the exact text before anything is
    /// sent; a missing provider or a declined send gives exit code 1.
    /// </summary>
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
        // The key comes only from the environment; without it nothing is looked up.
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
            // For addresses the audit entry records only the kind and whether it was found, not
            // the address itself.
            audit.Write("virustotal.lookup", v.Found ? "found" : "not-found", new() { ["kind"] = "url" });
            Console.WriteLine(v.Url);
            Console.WriteLine(v.Summary());
            if (v.Found) Console.WriteLine($"Malicious {v.Malicious}, suspicious {v.Suspicious}, harmless {v.Harmless}, undetected {v.Undetected}");
            Console.WriteLine(v.Permalink);
            return 0;
        }
        // Only the lower-case SHA-256 of the file is sent for lookup, never its contents, and the
        // same hash goes into the audit entry.
        string sha256 = QuarantineStore.ComputeSha256(target).ToLowerInvariant();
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
        // Redirected input supplies the password as its first line; end of input gives the empty
        // string.
        if (Console.IsInputRedirected) password = Console.In.ReadLine() ?? "";
        else
        {
            // The prompt goes to standard error so standard output carries only the advice.
            Console.Error.Write("Password (not shown): ");
            var typed = new System.Text.StringBuilder();
            // Keys are read without echo until Enter. Backspace drops the last character, never
            // going below zero, and keys that produce no character, such as arrows, are skipped.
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
        var result = new LeakChecker(http, audit)
            .CheckEmailAsync(address, Environment.GetEnvironmentVariable("HIBP_API_KEY"), confirmer).GetAwaiter().GetResult();
        if (!result.Found)
        {
            Console.WriteLine("This address was not found in any breach Have I Been Pwned knows of.");
            return 0;
        }
        // The count and list come from the result, shown in its own order.
        Console.WriteLine($"Found in {result.Breaches.Count} known breach(es), newest first:");
        foreach (var b in result.Breaches)
            Console.WriteLine($"  {b.Date}  {b.Title}: {string.Join(", ", b.DataClasses)}");
        Console.WriteLine("Change the password of those accounts, and anywhere the same password is used.");
        return 0;
    }

    /// <summary>
    /// The model comes from ALNETO_LOCAL_MODEL when it is set and not empty, otherwise the default
    /// chat model; the embedding model is always the default.
    /// </summary>
    private static LocalAiSettings AiSettings() => new(
        OllamaClient.ResolveBaseUrl(Environment.GetEnvironmentVariable),
        Environment.GetEnvironmentVariable("ALNETO_LOCAL_MODEL") is { Length: > 0 } model ? model : LocalAiDefaults.ChatModel,
        LocalAiDefaults.EmbedModel);

    /// <summary>
    /// The quarantine always lives in the quarantine folder under home, so quarantine, list and
    /// restore share one store.
    /// </summary>
    private static QuarantineStore Store(AuditLog audit, string home) => new(Path.Combine(home, "quarantine"), audit);

    private static int Quarantine(AuditLog audit, string home, ConsoleConfirmer confirmer, string file)
    {
        var entry = Store(audit, home).Quarantine(file, confirmer, "alneto quarantine");
        Console.WriteLine($"Quarantined {entry.OriginalPath} as {entry.Id} (SHA-256 {entry.Sha256}).");
        return 0;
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
        // Restore receives the optional target path; with null the store decides where the file
        // goes back.
        Console.WriteLine("Restored " + Store(audit, home).Restore(id, confirmer, to));
        return 0;
    }

    private static int Kill(AuditLog audit, ConsoleConfirmer confirmer, int pid)
    {
        // Terminate throws when the process may not be ended, so "ended" is printed only after it
        // returned.
        new ProcessGuard(new SystemProcessApi(), audit).Terminate(pid, confirmer);
        Console.WriteLine($"Process {pid} ended.");
        return 0;
    }

    private static int AuditVerify(AuditLog audit)
    {
        // A broken chain gives exit code 1 with the first bad line and how many entries verified
        // before it.
        var v = audit.Verify();
        if (!v.Ok)
        {
            Console.Error.WriteLine($"Audit log broken at line {v.FirstBadLine}: {v.BadReason} ({v.Chained} entries verified before it).");
            return 1;
        }
        // Entries written before chaining are counted apart from the chained ones.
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
            // Each feature line shows Free or Pro and whether it is available; locked ones get an
            // extra note line.
            Console.WriteLine($"  {(f.RequiresLicense ? "Pro " : "Free")}  {(f.Available ? "available" : "LOCKED   ")}  {f.Name}: {f.Description}");
            if (!f.Available) Console.WriteLine("        " + f.Note);
        }
        return 0;
    }

    private static int LicenseInstall(FeatureGate gate, string file)
    {
        var status = gate.InstallLicense(file);
        Console.WriteLine($"License installed: {status.State}. {status.Message}");
        return 0;
    }

    private static int Yara(string rules, string path)
    {
        // Without a YARA program found, nothing is scanned and the exit code is 1.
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
        // The file is hashed and compared with the list; either way the exit code is 0, and the
        // message shows the list size.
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
        // Three states are told apart: ready, running but not ready (for example a model not yet
        // there), and not running.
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
        // The knowledge base is brought up to date before every question, so files added since the
        // last run are indexed first.
        var update = knowledge.UpdateAsync().GetAwaiter().GetResult();
        if (update.Indexed > 0) Console.WriteLine($"Indexed {update.Indexed} file(s) into {update.Chunks} piece(s).");
        foreach (var note in update.Notes) Console.WriteLine("  " + note);
        var answer = new LocalAssistant(new OllamaProvider(client, settings.ChatModel), knowledge, audit)
            .AskAsync(question).GetAwaiter().GetResult();
        Console.WriteLine(answer.Text);
        if (answer.Sources.Count > 0) Console.WriteLine("Sources:");
        // Sources are numbered from 1 and parts are shown one-based, so part 0 is printed as "part
        // 1".
        for (int i = 0; i < answer.Sources.Count; i++)
            Console.WriteLine($"  [{i + 1}] {answer.Sources[i].Source} (part {answer.Sources[i].Part + 1})");
        return 0;
    }

    /// <summary>The running version, with a build number of at least zero.</summary>
    internal static Version CurrentVersion()
    {
        // Without an entry assembly version the result is 0.0.0.
        var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        // Version.Build is -1 when the version has only two parts, so 1.2 becomes 1.2.0; the
        // revision is dropped.
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
    }

    internal static void PrintUsbResult(UsbScanResult result)
    {
        Console.WriteLine($"[{result.Verdict}] {result.Message}");
        foreach (string warning in result.Warnings)
            Console.WriteLine("  ! " + warning);
    }

    /// <summary>
    /// A null value means the state could not be read, which is often a matter of rights, hence the
    /// Administrator hint.
    /// </summary>
    internal static string OnOff(bool? value)
    {
        if (value.HasValue) return value.Value ? "on" : "OFF";
        return "unknown (may need Administrator)";
    }

    /// <summary>
    /// True means the feature is refused and the caller should return 1; the refusal goes to
    /// standard error, while a warning for an allowed feature goes to standard output.
    /// </summary>
    private static bool Gated(FeatureGate gate, string feature)
    {
        var result = gate.Check(feature);
        if (!result.Allowed) { Console.Error.WriteLine(result.Message); return true; }
        if (result.Warning != null) Console.WriteLine($"Warning: {result.Warning}");
        return false;
    }

    /// <summary>
    /// Builds a fresh runner per call; off Windows it is given StandInFolders.Startup. Behaviour
    /// alerts from a watch can be passed in to be part of the assessment.
    /// </summary>
    private static AssessmentData Gather(AuditLog audit, IRegistryReader registry, IReadOnlyList<BehaviorAlert>? alerts = null) =>
        new AssessmentRunner(new PowerShellRunner(), audit, registry, OperatingSystem.IsWindows() ? null : StandInFolders.Startup)
            .Run(alerts);

    /// <summary>
    /// Returns the argument right after the first occurrence of name, or null when the name is
    /// missing or is the last argument: ["watch", "--seconds"] gives null.
    /// </summary>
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
        // The token source cancels itself after the given seconds, and Ctrl+C cancels it early.
        var monitor = new BehaviorMonitor(new PowerShellRunner(), audit, null, null);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));

        void Add(BehaviorAlert alert)
        {
            // Add is reached both from the poll loop and from the file watcher's callback, so the
            // list is locked while adding.
            lock (alerts) alerts.Add(alert);
            if (print) Console.WriteLine($"[{alert.Severity}] {alert.Rule}: {alert.Description}");
        }

        // Setting e.Cancel keeps the process alive on Ctrl+C; the loop then ends and the finally
        // block unhooks the handler and disposes the watcher.
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cts.Cancel(); };
        Console.CancelKeyPress += onCancel;
        FileActivityWatcher? watcher = null;
        try
        {
            if (folder != null)
                watcher = new FileActivityWatcher(folder, new RansomwareHeuristic(null, 40), alert =>
                {
                    Add(alert);
                    // Folder alerts are also written to the audit log with their rule and folder;
                    // alerts from the process poll are not written here.
                    audit.Write("behavior.alert", alert.Severity.ToString(), new Dictionary<string, string>
                    {
                        ["rule"] = alert.Rule,
                        ["folder"] = folder,
                    });
                });

            // The return value of this first poll is ignored, so whatever it reports is never
            // added to the alerts.
            monitor.Poll();
            if (print)
                Console.WriteLine($"Watching for {seconds}s{(folder == null ? "" : " and " + folder)} (Ctrl+C to stop)...");

            while (!cts.IsCancellationRequested)
            {
                // WaitOne returns true as soon as the token is cancelled, so a stop is noticed at
                // once instead of after the full 2-second pause; otherwise the monitor is polled
                // every 2 seconds.
                if (cts.Token.WaitHandle.WaitOne(2000)) break;
                foreach (var alert in monitor.Poll()) Add(alert);
            }
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
            watcher?.Dispose();
        }
        // The collected alerts are returned for the "scan --watch" path; the "watch" command
        // ignores them.
        return alerts;
    }

    /// <summary>Shows the exact masked text first and sends it to the AI provider only when confirmed.</summary>
    private static async Task<string?> ExplainAsync(AuditLog audit, ConsoleConfirmer confirmer,
        AssessmentData data, RiskResult risk)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        // The provider is picked from environment variables; null means none is configured and
        // nothing is sent.
        var provider = AiProviderFactory.FromEnvironment(http, null);
        if (provider == null)
        {
            Console.Error.WriteLine("No AI provider configured. Set ANTHROPIC_API_KEY (or OPENAI_API_KEY and ALNETO_AI_MODEL).");
            return null;
        }

        // The payload is built once and the same string is both shown and sent, so the user
        // approves exactly what leaves the machine.
        string payload = AiAnalyzer.BuildPayload(data, risk, new Redactor(null, null));
        Console.WriteLine($"----- This exact text would be sent to {provider.Name} -----");
        Console.WriteLine(payload);
        Console.WriteLine("----- end (user and computer names are masked; no file contents are included) -----");

        // ConsoleConfirmer declines when input is redirected, so unattended runs never send the
        // text.
        if (!confirmer.Confirm($"Send this text to {provider.Name} for an explanation?"))
        {
            // A declined send is still audited, with only the provider name.
            audit.Write("ai.analysis", "declined", new Dictionary<string, string>
            {
                ["provider"] = provider.Name,
            });
            Console.WriteLine("Not sent.");
            return null;
        }
        return await new AiAnalyzer(provider, audit).AnalyzeAsync(payload, default);
    }

    /// <summary>
    /// A fresh instance per call; its state and change records live in the webprotection folder
    /// under home, so separate runs see the same block lists and undo ids.
    /// </summary>
    private static WebProtection Web(AuditLog audit, string home) =>
        new WebProtection(new PowerShellRunner(), audit, Path.Combine(home, "webprotection"), null, null, null);

    private static ChangeJournal Journal(AuditLog audit, string home, IRegistryWriter registry)
    {
        // Every call builds a new journal over the same changes folder, and RegisterAll registers
        // the protection handlers that Handler<T> later returns.
        var journal = new ChangeJournal(Path.Combine(home, "changes"), audit, null);
        ProtectionWiring.RegisterAll(journal, new PowerShellRunner(), audit, registry);
        return journal;
    }

    /// <summary>
    /// Reads args[3], which Main guarantees for "web setting on NAME".
    /// </summary>
    private static bool NameMatchesArgument(string[] args, string name) =>
        name.Replace(" ", "").Equals(args[3].Replace("-", ""), StringComparison.OrdinalIgnoreCase);

    private static void Step(string status, string what, ref CheckCounts counts)
    {
        Console.WriteLine("[" + status + "] " + what);
        // Only the exact upper-case text "FAIL" counts; other outcomes are printed but not
        // counted.
        if (status == "FAIL") counts.Failures++;
    }

    /// <summary>
    /// A mutable struct passed by ref to Step, so each increment lands in the caller's copy.
    /// </summary>
    private struct CheckCounts
    {
        public int Failures;
    }
}
