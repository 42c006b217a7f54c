using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Alneto.Core;

namespace Alneto.App;

// ===== Value types shown in the tables =====

public sealed record ShieldBlockRow(string When, string What, string Program, string File);
public sealed record FirewallProfileRow(string Name, string Where, string State, string Incoming, string Outgoing);
public sealed record FirewallRuleRow(string RuleName, string Display, string Program, string State);

/// <summary>A chat message, as the UI presents it.</summary>
public sealed record ChatMessageRow(string Who, string Text, string Sources, bool IsUser, string Time);

/// <summary>A detected USB mass-storage device.</summary>
public sealed record UsbRow(string When, string Drive, string Result, string Detail);

public sealed class NotifyEventArgs : EventArgs
{
    public NotifyEventArgs(string title, string message, bool warning)
    {
        Title   = title;
        Message = message;
        Warning = warning;
    }

    public string Title   { get; }
    public string Message { get; }
    public bool   Warning { get; }
}

/// <summary>
/// Decides whether to offer a restart as Administrator, and reports what
/// happened. The restart itself is done by the caller's delegate.
/// </summary>
public static class ElevationFlow
{
    public const string RelaunchArg = "--relaunched";

    public const string Question =
        "ALNETO Security works best as Administrator.\n\n" +
        "Without it, some protection settings (such as tamper protection) and the location of some programs show as \"unknown\", so the risk score can be less complete.\n\n" +
        "Restart ALNETO as Administrator now? Windows will ask you to approve it.";

    public static ElevationOutcome Run(bool isElevated, Func<bool> askUserToRestart,
        Func<RelaunchResult> relaunchElevated, Action<string>? notify = null, bool isRelaunchedCopy = false)
    {
        if (isElevated)
            return ElevationOutcome.AlreadyElevated;

        // The relaunched copy never asks again, so a refused elevation cannot loop.
        if (isRelaunchedCopy)
        {
            notify?.Invoke("Windows restarted ALNETO but did not give it administrator rights (this happens when User Account Control is turned off or this account is not an administrator), so ALNETO is continuing without them and will not ask again this time.");
            return ElevationOutcome.ElevationNotGranted;
        }

        if (!askUserToRestart())
            return ElevationOutcome.ContinuingWithoutAdmin;

        switch (relaunchElevated())
        {
            case RelaunchResult.Started:
                return ElevationOutcome.RelaunchStarted;
            case RelaunchResult.UacDeclined:
                notify?.Invoke("Administrator access was not granted, so ALNETO is continuing without it. Some settings and process paths will show as unknown.");
                return ElevationOutcome.ElevationNotGranted;
            default:
                notify?.Invoke("ALNETO could not restart as Administrator, so it is continuing without it.");
                return ElevationOutcome.ElevationNotGranted;
        }
    }
}

/// <summary>Minimal INotifyPropertyChanged base for the ViewModels.</summary>
public abstract class NotifyBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void RaiseChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>An ICommand that runs an async task; tests can await it through ExecuteAsync.</summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<object?, Task> _run;
    private readonly Func<bool>? _can;

    public AsyncCommand(Func<Task> run, Func<bool>? can = null) : this(_ => run(), can) { }

    public AsyncCommand(Func<object?, Task> run, Func<bool>? can = null)
    {
        _run = run;
        _can = can;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _can?.Invoke() ?? true;

    public async void Execute(object? parameter) => await _run(parameter);

    public Task ExecuteAsync(object? parameter = null) => _run(parameter);

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Everything the ViewModel needs, in one bag.
/// </summary>
public sealed class DashboardServices
{
    public required IShellRunner   Shell      { get; init; }
    public required IRegistryReader Registry  { get; init; }
    public required AuditLog        Audit     { get; init; }
    public required QuarantineStore Quarantine{ get; init; }
    public required Remediator      Remediator{ get; init; }
    public required FeatureGate     Gate      { get; init; }
    public required IProcessApi     Processes { get; init; }
    public required IConfirmer      Confirmer { get; init; }
    public required string          ReportsDir { get; init; }
    public bool IsElevated { get; init; }

    /// <summary>
    /// The startup folders to watch. The app passes the real two;
    /// tests pass folders under a temp directory so nothing touches the
    /// machine and the values stay deterministic.
    /// </summary>
    public IEnumerable<string>? StartupFolders { get; init; }

    /// <summary>How often the behaviour watch looks for new processes. Tests set this small.</summary>
    public TimeSpan WatchInterval { get; init; } = TimeSpan.FromSeconds(2);

    // this machine, not the network.
    public WebProtection?           Web          { get; init; }
    /// <summary>The folder whose new files are screened. The app passes the Windows one.</summary>
    public string?                  DownloadsFolder { get; init; }
    /// <summary>The preferences file.</summary>
    public string?                  PreferencesFile { get; init; }
    /// <summary>The leak check — for the "where am I exposed" line.</summary>
    public LeakChecker?              Leaks   { get; init; }

    // exactly who connected or was blocked, on this PC.
    public string?                   TrackerLogFile    { get; init; }
    public TimeSpan                  TrackerInterval   { get; init; } = TimeSpan.FromSeconds(15);

    // VPN and USB plug-in watch.
    public VpnManager?               Vpn        { get; init; }
    public IDriveLister?             Drives     { get; init; }
    public TimeSpan                  VpnSettle  { get; init; } = TimeSpan.FromSeconds(4);
    public TimeSpan                  UsbInterval { get; init; } = TimeSpan.FromSeconds(3);

    // change journal.
    public ChangeJournal?            Journal      { get; init; }

    // Wi-Fi advice + leak check.
    public WifiChecker?              Wifi         { get; init; }
    public TimeSpan                  WifiInterval { get; init; } = TimeSpan.FromSeconds(30);
    public Func<string?>             HibpKey      { get; init; } = () => Environment.GetEnvironmentVariable("HIBP_API_KEY");

    /// <summary>The registry writer, needed by Start with Windows.
    /// Optional — only set where it is wired in.</summary>
    public IRegistryWriter?          RegistryWriter { get; init; }
    /// <summary>How long after a download settles before it is judged — so a half-written file is not scored.</summary>
    public TimeSpan                  DownloadSettle { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>The local AI assistant's services. Optional.</summary>
    public LocalAiServices?          LocalAi      { get; init; }

    /// <summary>
    /// The path of the running app's own executable. The app passes the real
    /// one; tests may leave it null.
    /// </summary>
    public string?                   ExePath      { get; init; }

    /// <summary>
    /// The checker for app updates through winget. Optional — leave it unset and
    /// the app update check is not available.
    /// </summary>
    public AppUpdateChecker?         AppUpdates   { get; init; }

    /// <summary>
    /// The VirusTotal API key, or null when absent. By default it is read from
    /// the process's own environment variable, never a file on disk. Tests set this.
    /// </summary>
    public Func<string?> VirusTotalKey { get; init; }
        = () => Environment.GetEnvironmentVariable("VT_API_KEY");
}
