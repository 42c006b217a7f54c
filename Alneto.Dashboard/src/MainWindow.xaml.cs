/*
 * Main window code-behind that turns clicks, key presses and file or folder picks into calls on
 * one shared DashboardModel, which is also the window's DataContext for XAML bindings. Most
 * handlers check first (a grid selection, a dialog result or a file still on disk) and show an
 * information box instead of calling the model when the check fails. AttachTray links the window
 * to the tray icon: minimising hides to the tray, and tray events restore the window, run checks
 * or close it. Loading refreshes the model and resumes background jobs. Closing runs twice: the
 * first pass cancels the close, stops background work, then posts a second close that is let
 * through.
 */
using Alneto.App;

using Microsoft.Win32;

using System;


using System.Diagnostics;

using System.IO;

using System.Linq;

using System.Threading.Tasks;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;



namespace Alneto.Dashboard;



public partial class MainWindow : Window

{

    /// <summary>
    /// All actions go through this model; the same instance is the DataContext, so bindings and
    /// handlers see the same state.
    /// </summary>
    private readonly DashboardModel _model;

    /// <summary>
    /// Null until AttachTray runs and again after the first closing pass disposes it; Window_Loaded
    /// hides to the tray only when it is set.
    /// </summary>
    private TrayIcon? _tray;

    /// <summary>
    /// Keeps the "still running" balloon to one showing per run; also set when the window starts
    /// straight in the tray.
    /// </summary>
    private bool _trayHintShown;

    /// <summary>
    /// False on the first Closing pass; set only after background work has stopped, so the
    /// re-posted Close passes through.
    /// </summary>
    private bool _stopped;



    public MainWindow(DashboardModel model)

    {

        _model = model;

        // Set before InitializeComponent so bindings created while the XAML loads resolve against
        // the model at once.
        DataContext = model;

        InitializeComponent();

        // The PropertyChanged handler below only reacts to later WatchRunning changes, so Stop's
        // starting state is set here by hand.
        StopWatchButton.IsEnabled = false;

        // Needs the named controls, so it must come after InitializeComponent.
        InitScheduleBoxes();

        // Asking for a Pro feature without a license - tell the user what is going on and take them to Licence where they can install one.

        _model.FeatureLocked += (_, message) =>

        {

            // Modal with this window as owner; the tab switch happens only after the user closes
            // the box.
            MessageBox.Show(this, message, "ALNETO Security - Pro feature", MessageBoxButton.OK, MessageBoxImage.Information);

            MainTabs.SelectedItem = LicenseTab;

        };

        // Start and Stop follow whether the folder watch is running.

        _model.PropertyChanged += (_, e) =>

        {

            // Other property changes are ignored, so the buttons change only when WatchRunning is
            // raised.
            if (e.PropertyName == nameof(DashboardModel.WatchRunning))

            {

                StartWatchButton.IsEnabled = !_model.WatchRunning;

                StopWatchButton.IsEnabled = _model.WatchRunning;

            }

        };

    }



    /// <summary>Hooks the window into the tray icon.</summary>

    public void AttachTray(TrayIcon tray)

    {

        // Kept so Window_Closing can dispose it and Window_Loaded can tell whether hiding is
        // allowed.
        _tray = tray;

        tray.OpenRequested += (_, _) => RestoreFromTray();

        // The tray menu can also run two checks by itself.

        tray.QuickScanRequested += (_, _) => _model.QuickScanCommand.Execute(null);

        // Waits for the check to finish before reading WifiHeadline, so the balloon shows the new
        // result; it is flagged as a warning only for risk level "Danger" or "Caution".
        tray.WifiCheckRequested += async (_, _) =>

        {

            await _model.CheckWifiAsync();

            tray.Notify("Wi-Fi", _model.WifiHeadline, _model.WifiRiskLevel is "Danger" or "Caution");

        };

        // Exit from the tray is the real way out - let Closing run as normal.

        tray.ExitRequested += (_, _) => Close();

        // Every model notification is forwarded as a tray balloon from here on.
        _model.Notify += (_, n) => tray.Notify(n.Title, n.Message, n.Warning);

        // Only a change to Minimized hides the window, taking it off the taskbar; restoring or
        // maximising returns early.
        StateChanged += (_, _) =>

        {

            if (WindowState != WindowState.Minimized)

            {

                return;

            }

            Hide();

            if (!_trayHintShown)

            {

                // Set before notifying, so later minimises skip the balloon.
                _trayHintShown = true;

                tray.Notify("Still running", "ALNETO is in the tray. Double-click the icon to open it; right-click for more.", false);

            }

        };

    }



    /// <summary>
    /// Shows the window first, then sets Normal because a window hidden while minimised stays
    /// Minimized; Activate brings it to the front.
    /// </summary>
    private void RestoreFromTray()

    {

        Show();

        WindowState = WindowState.Normal;

        Activate();

    }



    /// <summary>
    /// Hides at startup only when a tray icon exists; without one, a hidden window would leave no
    /// way back.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)

    {

        // Started minimised with a tray icon - go straight to the tray.

        if (WindowState == WindowState.Minimized && _tray != null)

        {

            Hide();

            // Starting in the tray is the user's choice, so the hint balloon is not shown on a
            // later minimise.
            _trayHintShown = true;

        }

        // The calls below run in this order on the UI thread; the Async ones are started without
        // await, so the handler returns without waiting for them.
        _model.RefreshCommand.Execute(null);

        _model.ResumeDownloadWatchIfWanted();

        _model.ResumeTrackerLogIfWanted();

        _model.LoadVpnQuietlyAsync();

        _model.ResumeUsbAutoScanIfWanted();

        _model.ResumeWifiWatchIfWanted();

        _model.LoadProtectionQuietly();

        _model.CheckAssistantAsync();

    }



    /// <summary>
    /// A close cannot be held open across awaits, so the first pass cancels it, does the async
    /// shutdown, then closes again.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)

    {

        // Closing the window ends the program for good - the tray icon goes with it.

        // It closes once the background work has stopped, so the program does not end first.

        if (_stopped) return;

        // Must be set before the first await: once the handler yields, WPF reads e.Cancel and
        // would finish the close.
        e.Cancel = true;

        // The tray goes first and the field is nulled, so nothing later in shutdown reaches a
        // disposed icon.
        _tray?.Dispose();

        _tray = null;

        // These stops pass remember: false, while the toggle buttons call the same methods with
        // the default.
        _model.StopDownloadWatch(remember: false);

        _model.StopUsbAutoScan(remember: false);

        _model.StopWifiWatch();

        await _model.StopTrackerLogAsync(remember: false);

        // StopWatchAsync is awaited only when the watch is running.
        if (_model.WatchRunning)

        {

            await _model.StopWatchAsync();

        }

        // Set before posting Close so the second Closing pass returns at once without cancelling.
        _stopped = true;

        // InvokeAsync queues Close to run after this handler returns, not inside the current
        // Closing event.
        _ = Dispatcher.InvokeAsync(Close);

    }



    // Sends whatever is in the message box (shared by the button and the Enter key).

    private async Task SendQuestion()

    {

        var question = AssistantInputBox.Text;

        // Blank text, or a question already in progress, does nothing and leaves the text in the
        // box.
        if (string.IsNullOrWhiteSpace(question) || _model.AssistantBusy)

        {

            return;

        }

        AssistantInputBox.Clear();

        // The task is kept, not awaited yet, so the chat scrolls once while the answer is pending
        // and again after it completes.
        var ask = _model.AskAssistantAsync(question);

        ChatScroll.ScrollToEnd();

        await ask;

        ChatScroll.ScrollToEnd();

        // Focus returns to the box so the next question can be typed at once.
        AssistantInputBox.Focus();

    }



    private async void AssistantSend_Click(object sender, RoutedEventArgs e) => await SendQuestion();



    private async void AssistantInputBox_KeyDown(object sender, KeyEventArgs e)

    {

        // Only Enter sends; all other keys reach the text box as normal.
        if (e.Key != Key.Enter)

        {

            return;

        }

        e.Handled = true;

        await SendQuestion();

    }



    private void AssistantStop_Click(object sender, RoutedEventArgs e) => _model.CancelAssistant();



    private async void AssistantCheck_Click(object sender, RoutedEventArgs e) => await _model.CheckAssistantAsync();



    private async void AssistantUpdate_Click(object sender, RoutedEventArgs e) => await _model.UpdateKnowledgeAsync();



    private void AssistantClear_Click(object sender, RoutedEventArgs e) => _model.ClearChat();



    // Files the user picks are copied, nothing is moved or deleted.

    private async void AssistantAddDocs_Click(object sender, RoutedEventArgs e)

    {

        // Multiselect is on, so all picked paths go to the model in one call.
        var dialog = new OpenFileDialog

        {

            Title = "Choose documents for the AI assistant to read (they are copied, not moved)",

            Filter = "Text documents|*.md;*.txt;*.log;*.csv;*.json;*.jsonl;*.html;*.htm;*.xml|All files (*.*)|*.*",

            CheckFileExists = true,

            Multiselect = true

        };

        if (dialog.ShowDialog(this) == true)

        {

            await _model.AddKnowledgeFilesAsync(dialog.FileNames);

        }

    }



    private void AssistantOpenFolder_Click(object sender, RoutedEventArgs e)

    {

        // With no knowledge folder set, the button does nothing.
        if (string.IsNullOrEmpty(_model.KnowledgeFolder))

        {

            return;

        }

        // Creates the folder if needed, so Explorer opens the folder itself and not a default
        // location.
        Directory.CreateDirectory(_model.KnowledgeFolder);

        // The path is quoted so spaces stay in one argument; explorer.exe is started directly,
        // without the shell.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_model.KnowledgeFolder}\"") { UseShellExecute = false });

    }



    /// <summary>
    /// UseShellExecute is needed for a URL to open in the default browser.
    /// </summary>
    private void AssistantGetOllama_Click(object sender, RoutedEventArgs e) =>

        Process.Start(new ProcessStartInfo("https://ollama.com/download/windows") { UseShellExecute = true });



    private async void EnableWebSetting_Click(object sender, RoutedEventArgs e)

    {

        // Nothing selected, or a row of another type, gives a prompt and no model call.
        if (WebSettingsGrid.SelectedItem is not WebSettingRow row)

        {

            MessageBox.Show(this, "Select a protection in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.EnableWebSettingAsync(row);

    }



    private async void ImportBlocklist_Click(object sender, RoutedEventArgs e)

    {

        var dialog = new OpenFileDialog

        {

            Title = "Choose a block list (hosts format or one domain per line)",

            Filter = "Block lists (*.txt;*.hosts)|*.txt;*.hosts|All files (*.*)|*.*",

            CheckFileExists = true

        };

        // A cancelled dialog returns false or null, so only a confirmed pick is imported.
        if (dialog.ShowDialog(this) == true)

        {

            await _model.ImportBlocklistAsync(dialog.FileName);

        }

    }



    private void DownloadWatch_Click(object sender, RoutedEventArgs e)

    {

        // One button toggles the download watch by its current state.
        if (_model.DownloadWatchRunning)

        {

            _model.StopDownloadWatch();

        }

        else

        {

            _model.StartDownloadWatch();

        }

    }



    private async void QuarantineDownload_Click(object sender, RoutedEventArgs e)

    {

        // Needs a selected row whose FullPath is set and still exists; a file moved or deleted
        // since it was listed gets the prompt.
        if (DownloadsGrid.SelectedItem is not DownloadRow row || string.IsNullOrEmpty(row.FullPath) || !File.Exists(row.FullPath))

        {

            MessageBox.Show(this, "Select a downloaded file that is still on disk first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.QuarantineFileAsync(row.FullPath);

    }



    private async void EnableAdBlock_Click(object sender, RoutedEventArgs e)

    {

        await _model.EnableAdBlockAsync();

    }



    private async void DisableAdBlock_Click(object sender, RoutedEventArgs e)

    {

        await _model.DisableAdBlockAsync();

    }



    private async void ImportAdList_Click(object sender, RoutedEventArgs e)

    {

        var dialog = new OpenFileDialog

        {

            Title = "Choose an ad and tracker list (hosts format or one domain per line)",

            Filter = "Block lists (*.txt;*.hosts)|*.txt;*.hosts|All files (*.*)|*.*",

            CheckFileExists = true

        };

        if (dialog.ShowDialog(this) == true)

        {

            await _model.ImportAdListAsync(dialog.FileName);

        }

    }



    private async void TrackerLog_Click(object sender, RoutedEventArgs e)

    {

        // Only stopping is awaited; starting is a plain call.
        if (_model.TrackerLogRunning)

        {

            await _model.StopTrackerLogAsync();

        }

        else

        {

            _model.StartTrackerLog();

        }

    }



    private async void ClearTrackerLog_Click(object sender, RoutedEventArgs e) => await _model.ClearTrackerLogAsync();



    private async void VpnImport_Click(object sender, RoutedEventArgs e)

    {

        var dialog = new OpenFileDialog

        {

            Title = "Choose a WireGuard settings file from your VPN provider or server",

            Filter = "WireGuard settings (*.conf)|*.conf|All files (*.*)|*.*",

            CheckFileExists = true

        };

        if (dialog.ShowDialog(this) == true)

        {

            await _model.ImportVpnConfigAsync(dialog.FileName);

        }

    }



    private async void VpnFastest_Click(object sender, RoutedEventArgs e) => await _model.ConnectFastestVpnAsync();



    private async void VpnTest_Click(object sender, RoutedEventArgs e) => await _model.TestVpnServersAsync();



    private async void VpnUseSelected_Click(object sender, RoutedEventArgs e)

    {

        if (VpnServersGrid.SelectedItem is not VpnServerRow row)

        {

            MessageBox.Show(this, "Select a server in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        // Only the server's name is passed to the model, not the row.
        await _model.ConnectVpnServerAsync(row.Name);

    }



    private async void VpnRemove_Click(object sender, RoutedEventArgs e)

    {

        if (VpnServersGrid.SelectedItem is not VpnServerRow row)

        {

            MessageBox.Show(this, "Select a server in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.RemoveVpnServerAsync(row.Name);

    }



    private async void VpnConnect_Click(object sender, RoutedEventArgs e) => await _model.ConnectVpnAsync();



    private async void VpnDisconnect_Click(object sender, RoutedEventArgs e) => await _model.DisconnectVpnAsync();



    private async void VpnRefresh_Click(object sender, RoutedEventArgs e) => await _model.RefreshVpnAsync();



    private async void VpnKillOn_Click(object sender, RoutedEventArgs e) => await _model.SetVpnKillSwitchAsync(true);



    private async void VpnKillOff_Click(object sender, RoutedEventArgs e) => await _model.SetVpnKillSwitchAsync(false);



    private void VpnGetWireGuard_Click(object sender, RoutedEventArgs e) =>

        Process.Start(new ProcessStartInfo("https://www.wireguard.com/install/") { UseShellExecute = true });



    private async void ShieldOn_Click(object sender, RoutedEventArgs e) => await _model.SetShieldModeAsync(Alneto.Core.ShieldMode.On);



    private async void ShieldAudit_Click(object sender, RoutedEventArgs e) => await _model.SetShieldModeAsync(Alneto.Core.ShieldMode.Audit);



    private async void ShieldOff_Click(object sender, RoutedEventArgs e) => await _model.SetShieldModeAsync(Alneto.Core.ShieldMode.Off);



    private async void ShieldRefresh_Click(object sender, RoutedEventArgs e) => await _model.RefreshShieldAsync();



    private async void ShieldAddFolder_Click(object sender, RoutedEventArgs e)

    {

        // Only a confirmed folder pick reaches the model.
        var dialog = new OpenFolderDialog { Title = "Choose a folder for the ransomware shield to protect" };

        if (dialog.ShowDialog(this) == true)

        {

            await _model.AddShieldFolderAsync(dialog.FolderName);

        }

    }



    private async void ShieldAllowApp_Click(object sender, RoutedEventArgs e)

    {

        var dialog = new OpenFileDialog

        {

            Title = "Choose a program you trust (.exe)",

            Filter = "Programs (*.exe)|*.exe",

            CheckFileExists = true

        };

        if (dialog.ShowDialog(this) == true)

        {

            await _model.AllowShieldAppAsync(dialog.FileName);

        }

    }



    private async void FirewallEnable_Click(object sender, RoutedEventArgs e)

    {

        if (FirewallProfilesGrid.SelectedItem is not FirewallProfileRow profile)

        {

            MessageBox.Show(this, "Select a firewall profile in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.EnableFirewallProfileAsync(profile);

    }



    private async void FirewallRefresh_Click(object sender, RoutedEventArgs e) => await _model.RefreshFirewallAsync();



    private async void FirewallBlock_Click(object sender, RoutedEventArgs e)

    {

        var dialog = new OpenFileDialog

        {

            Title = "Choose a program to block from the internet (.exe)",

            Filter = "Programs (*.exe)|*.exe",

            CheckFileExists = true

        };

        if (dialog.ShowDialog(this) == true)

        {

            await _model.BlockProgramAsync(dialog.FileName);

        }

    }



    private async void FirewallUnblock_Click(object sender, RoutedEventArgs e)

    {

        if (FirewallRulesGrid.SelectedItem is not FirewallRuleRow rule)

        {

            MessageBox.Show(this, "Select a blocked program in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.UnblockProgramAsync(rule);

    }



    private async void WifiCheck_Click(object sender, RoutedEventArgs e) => await _model.CheckWifiAsync();



    private async void WifiAutoOn_Click(object sender, RoutedEventArgs e) => await _model.SetWifiAutoVpnAsync(true);



    private async void WifiAutoOff_Click(object sender, RoutedEventArgs e) => await _model.SetWifiAutoVpnAsync(false);



    private async void CheckPassword_Click(object sender, RoutedEventArgs e)

    {

        // The password is copied and the box cleared before the check, so the box is empty while
        // the check runs.
        var password = LeakPasswordBox.Password;

        LeakPasswordBox.Clear();

        await _model.CheckPasswordAsync(password);

    }



    private void LeakPasswordBox_KeyDown(object sender, KeyEventArgs e)

    {

        if (e.Key != Key.Enter)

        {

            return;

        }

        e.Handled = true;

        // Calls the async void click handler directly, so the check runs without being awaited
        // here.
        CheckPassword_Click(sender, e);

    }



    /// <summary>
    /// The email text is passed as typed, without trimming.
    /// </summary>
    private async void CheckEmail_Click(object sender, RoutedEventArgs e) => await _model.CheckEmailAsync(LeakEmailBox.Text);



    private void UsbAutoScan_Click(object sender, RoutedEventArgs e)

    {

        // Same toggle pattern as the download watch.
        if (_model.UsbAutoScanRunning)

        {

            _model.StopUsbAutoScan();

        }

        else

        {

            _model.StartUsbAutoScan();

        }

    }



    private async void UsbScanNow_Click(object sender, RoutedEventArgs e) => await _model.ScanUsbNowAsync();



    private async void SaveSchedule_Click(object sender, RoutedEventArgs e)

    {

        // Keeps Kind 2 when the current schedule has it; any other kind, or no schedule yet, saves
        // as Kind 1.
        var kind = _model.CurrentSchedule?.Kind == 2 ? 2 : 1;

        // Kind box index 1 uses the day box: index 2 gives Day 3, and no selection (-1) is clamped
        // to Day 1; any other kind index saves Day 0.
        var day = ScheduleKindBox.SelectedIndex == 1 ? Math.Max(0, ScheduleDayBox.SelectedIndex) + 1 : 0;

        // The time box index is the hour, e.g. index 14 gives 14:00; no selection becomes 00:00.
        var time = TimeSpan.FromHours(Math.Max(0, ScheduleTimeBox.SelectedIndex));

        await _model.SetScanScheduleAsync(new Alneto.Core.ScanSchedule(kind, day, time));

    }



    private async void RefreshSchedule_Click(object sender, RoutedEventArgs e) => await _model.RefreshScheduleAsync();



    private async void CheckApps_Click(object sender, RoutedEventArgs e) => await _model.CheckAppUpdatesAsync();



    // Copies the selected app's own update command for the user to paste into PowerShell.

    private void CopyAppCommand_Click(object sender, RoutedEventArgs e)

    {

        // Needs a row from a previous update check; the prompt says to run the check first.
        if (AppUpdatesGrid.SelectedItem is not AppUpdateRow row)

        {

            MessageBox.Show(this, "Check for app updates, then select an app in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        // Copies only; nothing is run from here.
        Clipboard.SetText(row.Command);

        MessageBox.Show(this, $"Copied:\n\n{row.Command}\n\nOpen PowerShell, paste it (right-click) and press Enter to update {row.Name}.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

    }



    private void CopyAllAppsCommand_Click(object sender, RoutedEventArgs e)

    {

        // UpdateAllCommand is read from the model type, not the instance, so it does not depend on
        // a selection.
        Clipboard.SetText(DashboardModel.UpdateAllCommand);

        MessageBox.Show(this, $"Copied:\n\n{DashboardModel.UpdateAllCommand}\n\nOpen PowerShell, paste it and press Enter to update every app winget knows about. Save your work first: some apps close while they update.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

    }



    private async void AutoStartOn_Click(object sender, RoutedEventArgs e) => await _model.EnableAutoStartAsync();



    private async void AutoStartOff_Click(object sender, RoutedEventArgs e) => await _model.DisableAutoStartAsync();



    private void InitScheduleBoxes()

    {

        // Adds 24 items "00:00" to "23:00", so an item's index equals its hour, which SaveSchedule
        // and the handler below rely on.
        for (var hour = 0; hour < 24; hour++)

        {

            ScheduleTimeBox.Items.Add($"{hour:00}:00");

        }

        // Index 2 shows 02:00 until a schedule is loaded.
        ScheduleTimeBox.SelectedIndex = 2;

        _model.PropertyChanged += (_, e) =>

        {

            // Ignores other properties and a null schedule, so clearing the schedule leaves the
            // boxes as they were.
            if (e.PropertyName != nameof(DashboardModel.CurrentSchedule) || _model.CurrentSchedule is not { } s)

            {

                return;

            }

            // Day 1 to 7 selects kind index 1 and day index Day-1 (Day 3 gives index 2); Day 0
            // gives kind index 0 and day index 0.
            ScheduleKindBox.SelectedIndex = s.Day is >= 1 and <= 7 ? 1 : 0;

            ScheduleDayBox.SelectedIndex = Math.Max(0, s.Day - 1);

            // Only whole hours are shown; minutes in the schedule time are dropped.
            ScheduleTimeBox.SelectedIndex = s.Time.Hours;

        };

    }



    /// <summary>
    /// The second argument is true only when the box is checked; unchecked or indeterminate both
    /// give false.
    /// </summary>
    private async void CheckUrl_Click(object sender, RoutedEventArgs e) =>

        await _model.CheckUrlAsync(UrlBox.Text, UrlVtBox.IsChecked == true);



    private async void UrlBox_KeyDown(object sender, KeyEventArgs e)

    {

        if (e.Key != Key.Enter)

        {

            return;

        }

        e.Handled = true;

        // Same call as the Check button, so Enter and the button behave alike.
        await _model.CheckUrlAsync(UrlBox.Text, UrlVtBox.IsChecked == true);

    }



    private void OpenReport_Click(object sender, RoutedEventArgs e)

    {

        var path = _model.LastReportPath;

        // A report path that is set but no longer on disk gets the same prompt as no report.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))

        {

            MessageBox.Show(this, "No report yet. Press 'Create report' first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        // Shell execution opens the report with the app Windows associates with its file type.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    }



    private async void QuarantineFile_Click(object sender, RoutedEventArgs e)

    {

        // No filter, so any file type can be chosen.
        var dialog = new OpenFileDialog

        {

            Title = "Choose a file to quarantine (it will be moved, not deleted)",

            CheckFileExists = true

        };

        if (dialog.ShowDialog(this) == true)

        {

            await _model.QuarantineFileAsync(dialog.FileName);

        }

    }



    private async void Restore_Click(object sender, RoutedEventArgs e)

    {

        if (QuarantineGrid.SelectedItem is not QuarantineRow row)

        {

            MessageBox.Show(this, "Select a quarantined file in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.RestoreAsync(row);

    }



    private async void FixStartup_Click(object sender, RoutedEventArgs e)

    {

        if (StartupGrid.SelectedItem is not StartupRow row)

        {

            MessageBox.Show(this, "Select a startup entry in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.FixStartupAsync(row);

    }



    private async void UndoChange_Click(object sender, RoutedEventArgs e)

    {

        if (ChangesGrid.SelectedItem is not ChangeRow row)

        {

            MessageBox.Show(this, "Select a change in the list first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.UndoChangeAsync(row);

    }



    private async void InstallLicense_Click(object sender, RoutedEventArgs e)

    {

        var dialog = new OpenFileDialog

        {

            Title = "Choose your ALNETO license file",

            Filter = "License files (*.json)|*.json|All files (*.*)|*.*",

            CheckFileExists = true

        };

        if (dialog.ShowDialog(this) == true)

        {

            await _model.InstallLicenseAsync(dialog.FileName);

        }

    }



    /// <summary>
    /// Surrounding spaces are trimmed from the folder text before it is passed.
    /// </summary>
    private void StartWatch_Click(object sender, RoutedEventArgs e) => _model.StartWatch(WatchFolderBox.Text.Trim());



    private async void StopWatch_Click(object sender, RoutedEventArgs e) => await _model.StopWatchAsync();



    private async void EndProcess_Click(object sender, RoutedEventArgs e)

    {

        // Alerts with a PID of zero or less name no process, so they are refused here.
        if (AlertGrid.SelectedItem is not AlertRow row || row.Pid <= 0)

        {

            MessageBox.Show(this, "Select an alert that names a process (PID) first.", "ALNETO Security", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }

        await _model.EndProcessAsync(row.Pid);

    }

}
