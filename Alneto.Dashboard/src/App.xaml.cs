/*
 * Starts the dashboard. It reads the data folder and start-up flags, runs the Administrator
 * question through ElevationFlow and records the outcome in the audit log. It then either hands
 * over to an elevated copy and quits, or builds one DashboardModel over Windows-backed services
 * and shows the window. Relaunch starts that elevated copy with the same data folder, and
 * MessageBoxConfirmer routes the model's yes/no questions to message boxes on the window's thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using Alneto.App;
using Alneto.Core;

namespace Alneto.Dashboard;

/// <summary>
/// The dashboard's start: <c>--home DIR</c> (the CLI's data folder), <c>--tray</c> (started at sign-in: minimised
/// to the tray, never asks about Administrator) and <see cref="ElevationFlow.RelaunchArg"/> (the Administrator copy).
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        var at = Array.IndexOf(args, "--home");
        // A --home with no value after it falls back to the default folder. The path is made
        // absolute here because it is passed on to the elevated copy, which then does not depend
        // on that copy's own current folder.
        var home = at >= 0 && at + 1 < args.Length ? Path.GetFullPath(args[at + 1])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALNETO");
        var tray = args.Contains("--tray");
        var relaunched = args.Contains(ElevationFlow.RelaunchArg);
        var elevated = Environment.IsPrivilegedProcess;
        var audit = new AuditLog(Path.Combine(home, "audit.jsonl"));

        var outcome = ElevationFlow.Run(elevated,
            () => !tray && MessageBox.Show(ElevationFlow.Question, "ALNETO Security", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes,
            () => Relaunch(home),
            message => MessageBox.Show(message, "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information),
            relaunched);
        // Written whatever the outcome and before any shutdown, so a declined or failed request is
        // recorded as well as a relaunch.
        audit.Write("elevation.prompt", outcome.ToString(), new Dictionary<string, string>
        {
            ["startedFrom"] = tray ? "sign-in (tray)" : "user",
            ["relaunchedCopy"] = relaunched ? "true" : "false",
        });
        if (outcome == ElevationOutcome.RelaunchStarted)
        {
            // The elevated copy takes over, and this one quits before building any services or
            // window, so only one dashboard runs.
            Shutdown();
            return;
        }

        // One PowerShellRunner, one registry writer and one audit log are shared by the services
        // that run commands, change the registry or record actions, so all their work lands in the
        // same log and data folder.
        var shell = new PowerShellRunner();
        var registryWriter = new WindowsRegistryWriter();
        var model = new DashboardModel(new DashboardServices
        {
            Shell = shell,
            Registry = new WindowsRegistryReader(),
            RegistryWriter = registryWriter,
            Audit = audit,
            Quarantine = new QuarantineStore(Path.Combine(home, "quarantine"), audit),
            Remediator = new Remediator(shell, registryWriter, audit, home),
            Gate = new FeatureGate(new LicenseService(home, KeyStore.LoadPublicKey("license", _ => null)!, audit), audit, enforce: true),
            Processes = new SystemProcessApi(),
            Confirmer = new MessageBoxConfirmer(),
            ReportsDir = Path.Combine(home, "reports"),
            Web = new WebProtection(shell, audit, Path.Combine(home, "webprotection")),
            DownloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            PreferencesFile = Path.Combine(home, "preferences.json"),
            TrackerLogFile = Path.Combine(home, "trackers.json"),
            Leaks = new LeakChecker(new HttpClient(), audit),
            Vpn = new VpnManager(shell, new WireGuardLocator(), audit, home),
            Drives = new SystemDriveLister(),
            Journal = new ChangeJournal(Path.Combine(home, "changes"), audit),
            Wifi = new WifiChecker(shell, audit),
            LocalAi = LocalAiServices.Create(home, audit, new LocalAiSettings(
                OllamaClient.ResolveBaseUrl(Environment.GetEnvironmentVariable), LocalAiDefaults.ChatModel, LocalAiDefaults.EmbedModel)),
            AppUpdates = new AppUpdateChecker(shell, audit),
            ExePath = Environment.ProcessPath,
            IsElevated = elevated,
        });

        var window = new MainWindow(model);
        // The tray icon is attached before Show, so a window started minimised at sign-in already
        // has it.
        window.AttachTray(new TrayIcon());
        MainWindow = window;
        if (tray) window.WindowState = WindowState.Minimized;
        window.Show();
    }

    // Starts this program again as Administrator (Windows asks first), in the same data folder.
    private static RelaunchResult Relaunch(string home)
    {
        // The runas verb takes effect only through the shell, hence UseShellExecute.
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
        // Each argument is added on its own, so a data folder path with spaces reaches the new
        // copy as one argument.
        foreach (var arg in new[] { ElevationFlow.RelaunchArg, "--home", home }) start.ArgumentList.Add(arg);
        // Only Win32Exception is turned into a result; any other exception from Process.Start
        // reaches the caller.
        try
        {
            Process.Start(start);
            return RelaunchResult.Started;
        }
        catch (Win32Exception ex)
        {
            return ex.NativeErrorCode == 1223 ? RelaunchResult.UacDeclined : RelaunchResult.Failed; // 1223: the user said No to UAC
        }
    }
}

/// <summary>Asks each confirmation with a Yes/No message box (default No) on the window's thread.</summary>
internal sealed class MessageBoxConfirmer : IConfirmer
{
    /// <summary>
    /// Invoke blocks a caller on a background thread until the user answers, and only Yes returns
    /// true.
    /// </summary>
    public bool Confirm(string prompt) => Application.Current.Dispatcher.Invoke(() =>
        MessageBox.Show(prompt, "ALNETO Security", MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes);
}
