/*
 * Fills the firewall, scan schedule, auto-start, ransomware shield, VPN, Wi-Fi and tracker panels
 * of the dashboard. Each loader first checks whether its component exists. If it does not, the
 * loader writes a "not available" headline and returns, leaving the panel's other properties
 * untouched. Otherwise the blocking read runs on the thread pool through Task.Run, and the bound
 * properties and observable collections are set after the await. LoadProtectionQuietly and the
 * action helpers call these loaders again after a change, so they must stay side-effect free. Any
 * exception a read throws goes back to the caller.
 */
using System.Globalization;
using System.IO;
using Alneto.Core;

namespace Alneto.App;

public sealed partial class DashboardModel : NotifyBase
{
    /// <summary>Reads the firewall's state in the background.</summary>
    private async Task LoadFirewall()
    {
        // _firewall stays null when InitProtection found no journal. The detail text and rows from
        // any earlier load are left as they were.
        if (_firewall is null)
        {
            FirewallHeadline = "The firewall manager is not available in this build.";
            return;
        }

        // Reading the status goes through Task.Run so the query does not block the UI thread.
        var status = await Task.Run(_firewall.Status);
        FirewallAllOn = status.AllOn;
        // Only profiles whose Enabled is exactly false are counted. Profiles with an unknown
        // (null) state are left out, which is why a status with no error, not all on and nothing
        // off falls through to "Partly unknown".
        var off = status.Profiles.Where(p => p.Enabled == false).Select(p => p.Name).ToList();
        // The checks run in order: an error beats AllOn, and AllOn beats the off list. For
        // example, two disabled profiles named A and B give "OFF for: A, B".
        FirewallHeadline = status.Error is not null ? "Could not read the firewall"
            : status.AllOn ? "On for every kind of network"
            : off.Count > 0 ? "OFF for: " + string.Join(", ", off)
            : "Partly unknown";
        // A read error replaces the whole detail line. Otherwise the ALNETO rule count is halved
        // by integer division, so 5 rules report 2 programs.
        FirewallDetail = status.Error
            ?? $"{status.InboundAllowRules} rule(s) currently let programs accept incoming connections. ALNETO blocks {status.AlnetoRules.Count / 2} program(s).";

        // Each profile becomes one row. Action shows "NotConfigured" or empty defaults as the
        // standard Windows behaviour for that direction.
        Replace(FirewallProfiles, status.Profiles.Select(p => new FirewallProfileRow(
            p.Name,
            FirewallManager.Explain(p.Name),
            p.Enabled is null ? "Unknown" : p.Enabled.Value ? "On" : "OFF",
            Action(p.DefaultInbound, "Block"),
            Action(p.DefaultOutbound, "Allow"))));

        // Only outbound ALNETO rules are listed. A rule's Enabled flag picks "Blocked" or "Rule
        // disabled".
        var blocked = status.AlnetoRules.Where(r => r.Direction == "Outbound");
        Replace(FirewallRules, blocked.Select(r => new FirewallRuleRow(r.Name, r.DisplayName, r.Program, r.Enabled ? "Blocked" : "Rule disabled")));
    }

    /// <summary>Reads Defender's scan schedule and the start-with-Windows setting in the background.</summary>
    private async Task LoadSchedule()
    {
        // There is no return in this branch, so the start-with-Windows part below still runs when
        // the scheduler is missing.
        if (_scheduler is null)
        {
            ScheduleText = "Scheduled scans are not available in this build.";
        }
        else
        {
            // A null result from Read means the schedule could not be read. The text then says so
            // instead of describing a schedule.
            var schedule = await Task.Run(_scheduler.Read);
            CurrentSchedule = schedule;
            ScheduleText = schedule is null
                ? "Could not read Defender's scan schedule."
                : "Now: " + schedule.Describe() + ".";
        }

        // Both the registry-backed component and the program path are needed, because IsOn
        // compares the registered entry against this ExePath.
        if (_autoStart is null || _s.ExePath is null)
        {
            AutoStartText = "Start with Windows is not available in this build.";
            return;
        }

        // Current returns null when no entry exists. A non-null entry that IsOn rejects is shown
        // verbatim, so the user can see which other copy is registered.
        var current = await Task.Run(_autoStart.Current);
        AutoStartText = current is null ? "Off: ALNETO starts only when you open it."
            : _autoStart.IsOn(_s.ExePath) ? "On: ALNETO starts in the tray when you sign in."
            : "On, but pointing at a different copy of ALNETO: " + current;
    }

    /// <summary>Reads the ransomware shield's setting and its recent blocks in the background.</summary>
    private async Task LoadShield()
    {
        if (_shield is null)
        {
            ShieldHeadline = "The ransomware shield is not available in this build.";
            return;
        }

        // The status and the recent blocks are read one after the other. Both reads happen before
        // any property changes.
        var status = await Task.Run(_shield.Status);
        var blocks = await Task.Run(() => _shield.RecentBlocks(30));
        ShieldOn = status.IsOn;
        // A null mode means the setting could not be read. Any mode not listed here falls back to
        // RansomwareShield.NameOf.
        ShieldHeadline = status.Mode switch
        {
            null => "Could not read the shield setting",
            ShieldMode.On => "On: your folders are protected from ransomware",
            ShieldMode.Audit => "Test mode: watching, but not blocking yet",
            ShieldMode.Off => "Off: programs can change your files freely",
            _ => RansomwareShield.NameOf(status.Mode),
        };

        // The detail text is built line by line. A read error, when there is one, always comes
        // first.
        var lines = new List<string>();
        if (status.Error is not null)
        {
            lines.Add(status.Error);
        }
        lines.Add("Always protected by Windows when on: Documents, Pictures, Videos, Music, Desktop and Favorites.");
        lines.Add(status.ProtectedFolders.Count == 0
            ? "Extra folders you added: none."
            : $"Extra folders you added: {status.ProtectedFolders.Count}.");
        // A null AllowedApps list means the list could not be read without Administrator rights,
        // which is different from an empty list. Only file names are shown, not full paths.
        lines.Add(status.AllowedApps is null ? "Allowed programs: only visible when ALNETO runs as Administrator."
            : status.AllowedApps.Count == 0 ? "Allowed programs: none added (Windows trusts well-known programs on its own)."
            : "Allowed programs: " + string.Join(", ", status.AllowedApps.Select(a => Path.GetFileName(a))));
        ShieldDetail = string.Join("\n", lines);

        Replace(ShieldFolders, status.ProtectedFolders);
        // A time of DateTimeOffset.MinValue is shown as "?". Any other time is shown as local time
        // in a fixed invariant format.
        Replace(ShieldBlocks, blocks.Select(b => new ShieldBlockRow(
            b.Time == DateTimeOffset.MinValue ? "?" : b.Time.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            b.Blocked ? "Blocked" : "Would block (test mode)",
            b.Program,
            b.Target)));
    }

    /// <summary>Reads the VPN's status, servers and configuration in the background.</summary>
    private async Task LoadVpn()
    {
        var vpn = _s.Vpn;
        if (vpn is null)
        {
            VpnHeadline = "The VPN is not available in this build.";
            return;
        }

        // Status, servers and configuration are read in sequence on the thread pool, and only then
        // are both panels updated together.
        var status = await Task.Run(vpn.GetStatus);
        var servers = await Task.Run(vpn.ListServers);
        var config = await Task.Run(vpn.LoadConfig);
        ShowVpn(status, config);
        ShowServers(servers);
    }

    /// <summary>Checks the current Wi-Fi network in the background.</summary>
    private async Task LoadWifi()
    {
        if (_s.Wifi is null)
        {
            WifiHeadline = "The Wi-Fi check is not available in this build.";
            return;
        }

        // The Wi-Fi check runs on the thread pool, and ShowWifi formats the result.
        var wifi = await Task.Run(_s.Wifi.Check);
        ShowWifi(wifi);
    }

    /// <summary>Looks for tracking servers this PC contacted, in the background.</summary>
    private async Task RefreshTrackersAsync()
    {
        // EnsureTrackers supplies the monitor. Poll runs off the UI thread, and the sightings it
        // collects are then shown.
        var monitor = EnsureTrackers();
        await Task.Run(monitor.Poll);
        ShowTrackers(monitor.Sightings);
    }
}
