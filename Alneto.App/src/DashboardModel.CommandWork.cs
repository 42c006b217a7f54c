/*
 * Worker routines behind dashboard commands: a VPN speed test, an app update check through winget,
 * clearing the tracker log after confirmation, and scanning every USB drive that is plugged in.
 * Each runs its slow part with Task.Run, then updates Status and the bound rows, and throws
 * InvalidOperationException when the service it needs is absent.
 */
using Alneto.Core;

namespace Alneto.App;

/// <summary>
/// View model behind the dashboard: reads the real detection state and drives
/// the real scanner. Every operation runs off the UI thread and reports a
/// human result.
/// </summary>
public sealed partial class DashboardModel : NotifyBase
{
    private async Task TestVpnSpeeds()
    {
        var vpn = _s.Vpn ?? throw new InvalidOperationException("The VPN is not available in this build.");
        Status = "Testing your VPN servers (a few seconds)...";
        IReadOnlyList<VpnSpeedResult> results = await Task.Run(() => vpn.TestServers());
        RecordSpeeds(results);
        await LoadVpn();
        // Takes the first result, in the order TestServers returns them, whose Ms is 0 or more; a
        // null Ms compares false, so servers that did not answer are passed over.
        VpnSpeedResult? fastest = results.FirstOrDefault(r => r.Ms >= 0);
        // No results at all means no server is stored, which is checked before the no-answer case.
        Status = results.Count == 0
            ? "Import at least one VPN server first."
            : fastest is null
                ? "None of your servers answered the speed test."
                : $"Fastest: {fastest.Server.Name} ({fastest.Ms} ms)." + (VpnConnected ? " Measured through your current VPN connection." : "");
    }

    private async Task CheckAppUpdates()
    {
        var checker = _s.AppUpdates ?? throw new InvalidOperationException("The app update checker is not available in this build.");
        Status = "Asking Windows' package manager (winget) which apps have updates. This can take a minute...";
        AppUpdateResult result = await Task.Run(checker.Check);
        AppsText = result.Message;
        Replace(AppUpdates, result.Updates.Select(u =>
            new AppUpdateRow(u.Name, u.Installed, u.Available, u.SecuritySensitive ? "Yes" : "", u.Id, u.Command)));
        Status = result.Ok ? "App update check finished. Nothing was installed." : result.Message;
    }

    private async Task ClearTrackers()
    {
        var trackers = EnsureTrackers();
        // Declining throws, so nothing is deleted, and the message "Not cleared." is all the
        // caller gets.
        if (!_s.Confirmer.Confirm("Delete the tracker log?\n\nThis removes the list of tracking servers ALNETO has recorded. It cannot be undone, and nothing else is affected."))
            throw new OperationCanceledException("Not cleared.");
        await Task.Run(trackers.Clear);
        // An empty list clears the rows and sets the summary to "The tracker log is empty."
        ShowTrackers(Array.Empty<TrackerSighting>());
        Status = "Tracker log cleared.";
    }

    /// <summary>
    /// Drives are scanned one at a time, and each result goes through OnUsbResult as soon as it is
    /// ready; the drive list is read again at the end, and with no drives the method stops early.
    /// </summary>
    private async Task ScanUsbDrives()
    {
        var usb = RequireUsb();
        IReadOnlyList<RemovableDrive> drives = await Task.Run(usb.ListDrives);
        if (drives.Count == 0)
        {
            UsbDrivesText = "No USB drives are plugged in.";
            Status = "No USB drives to scan.";
            return;
        }
        foreach (var drive in drives)
        {
            Status = "Scanning " + UsbScanner.Describe(drive) + " with Microsoft Defender. Large drives can take a while...";
            UsbScanResult result = await Task.Run(() => usb.Scan(drive));
            OnUsbResult(result);
        }
        await LoadUsbDrives();
    }
}
