/*
 * Reverses recorded changes, ends processes, imports ad-block lists and unblocks programs on
 * behalf of the dashboard. Each method catches every exception and hands it to ShowError under its
 * own label. Undo sends the request to web protection, the change journal or the remediator,
 * depending on the row's Source tag. It then reruns the full assessment and reloads the protection
 * panels. Unblocking looks up the journal record behind a firewall rule and undoes it, instead of
 * deleting the rule directly.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using Alneto.Core;

namespace Alneto.App;

public sealed partial class DashboardModel : NotifyBase
{
    /// <summary>Reverts a change and reports what happened.</summary>
    public async Task UndoChangeAsync(ChangeRow row)
    {
        try
        {
            string title;
            // Source tags come from LoadChanges. A "web" or "journal" row whose store is missing
            // in this build falls through to the remediator.
            if (row.Source == "web" && _s.Web is not null)
            {
                var rec = await Task.Run(() => _s.Web.Undo(row.Id, _s.Confirmer));
                title = rec.Title;
            }
            else if (row.Source == "journal" && _s.Journal is not null)
            {
                var rec = await Task.Run(() => _s.Journal.Undo(row.Id, _s.Confirmer));
                title = rec.Title;
            }
            else
            {
                var rec = await Task.Run(() => _s.Remediator.Undo(row.Id, _s.Confirmer));
                title = rec.Title;
            }
            // After the undo, a full refresh and a reload of the protection panels follow, because
            // the reverted change may show up on any of them.
            await DoRefresh();
            await LoadProtectionQuietly();
            Status = "Undone: " + title;
        }
        catch (Exception ex)
        {
            ShowError("Undo", ex);
        }
    }

    /// <summary>Ends one process after confirmation.</summary>
    public async Task EndProcessAsync(int pid)
    {
        try
        {
            // A new ProcessGuard is built for each call, and it asks for confirmation before it
            // ends anything.
            await Task.Run(() => new ProcessGuard(_s.Processes, _s.Audit).Terminate(pid, _s.Confirmer));
            Status = $"Process {pid} was ended after your confirmation.";
        }
        catch (Exception ex)
        {
            ShowError("Process", ex);
        }
    }
    // ------------------------------------------------------------------
    // AD BLOCKER
    // ------------------------------------------------------------------

    /// <summary>Parses a block list file and adds its domains.</summary>
    public async Task ImportBlocklistFromFileAsync(string path)
    {
        try
        {
            var web = RequireWeb();
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("File not found.", path);
            // The limit is 30 MiB, that is 31,457,280 bytes. Larger files are rejected before
            // being read.
            if (info.Length > 30L * 1024 * 1024)
                throw new InvalidDataException("That file is too large for a block list.");

            // Parsing runs off the UI thread. The result is applied as an Ads list, and the
            // confirmer shows the preview.
            var list = await Task.Run(() => BlocklistParser.Parse(File.ReadAllText(path)));
            var rec = await Task.Run(() => web.ApplyBlocklist(list, "file " + info.Name, _s.Confirmer,
                BlockListKind.Ads));
            await LoadWeb();
            await LoadChanges();
            Status = $"Ad blocker on: {list.Domains.Count:N0} domains from {info.Name}. Undo on the Changes tab (id {rec.Id.Substring(0, 8)}).";
        }
        catch (Exception ex)
        {
            ShowError("IP block list", ex);
        }
    }
    // ------------------------------------------------------------------
    // FIREWALL
    // ------------------------------------------------------------------

    /// <summary>Removes the firewall rule ALNETO created for this row by undoing its journal record.</summary>
    public async Task UnblockProgramAsync(FirewallRuleRow row)
    {
        try
        {
            var journal = _s.Journal ?? throw new InvalidOperationException("Undo is not available in this build.");

            // The search takes the first applied firewall record whose Applied value, prefixed
            // with "ALNETO-", begins the rule name. With Applied "abc", a rule named
            // "ALNETO-abc-out" matches.
            var rec = await Task.Run(() => journal.List().FirstOrDefault(r => r.Feature == "firewall"
                && r.Status == ChangeStatus.Applied
                && r.Applied is not null
                && row.RuleName.StartsWith("ALNETO-" + r.Applied, StringComparison.Ordinal)))
                ?? throw new InvalidOperationException("ALNETO has no undo record for this rule.");

            // Undoing the record removes the rule, and the firewall panel and Changes tab are then
            // reloaded.
            await Task.Run(() => journal.Undo(rec.Id, _s.Confirmer));
            await LoadFirewall();
            await LoadChanges();
            Status = "Unblocked: " + row.Program;
        }
        catch (Exception ex)
        {
            ShowError("Unblock", ex);
        }
    }
}
