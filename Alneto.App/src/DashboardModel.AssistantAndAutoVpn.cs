/*
 * Imports documents for the local AI assistant and answers its questions, applies a block list
 * read from a file, and switches automatic VPN on unsafe Wi-Fi on and off. The public assistant
 * entry points go through AssistantWork, which sets AssistantBusy for the whole operation and
 * turns any exception into a Status line, with a cancellation shown as "stopped". Turning on Wi-Fi
 * auto-VPN needs both services, a stored VPN config and the person's confirmation; only then is
 * the choice saved, audited and acted on with one immediate check and a running watch. ShowError
 * formats failures the same way, but shows a cancellation's own message as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alneto.Core;

namespace Alneto.App;

public sealed partial class DashboardModel : NotifyBase
{
    /// <summary>
    /// Files that are missing, have an extension outside DocumentExtensions or are larger than
    /// MaxFileBytes are skipped by name instead of failing the whole import; the index is rebuilt
    /// only when at least one file was actually copied.
    /// </summary>
    private async Task AddKnowledgeAsync(LocalAiServices ai, IEnumerable<string> paths)
    {
        var folder = ai.Knowledge.KnowledgeFolder;
        Directory.CreateDirectory(folder);
        var imported = new List<string>();
        var skipped = new List<string>();
        foreach (var path in paths)
        {
            // Lowercased before the DocumentExtensions lookup, so "Notes.TXT" is checked as
            // ".txt".
            var extension = Path.GetExtension(path).ToLowerInvariant();
            var info = new FileInfo(path);
            if (!info.Exists || !KnowledgeSources.DocumentExtensions.Contains(extension) || info.Length > KnowledgeSources.MaxFileBytes)
            {
                skipped.Add(Path.GetFileName(path));
                continue;
            }
            var target = Path.Combine(folder, info.Name);
            // A name clash gets a numbered suffix starting at 2: if "notes.txt" exists, "notes
            // (2).txt" is tried, then "notes (3).txt", until a free name is found, always using
            // the lowercased extension.
            var copy = 2;
            while (File.Exists(target))
            {
                target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(info.Name)} ({copy}){extension}");
                copy++;
            }
            // With overwrite off, a file that appears between the Exists check and the copy makes
            // File.Copy throw rather than replace it.
            await Task.Run(() => File.Copy(path, target, overwrite: false));
            imported.Add(Path.GetFileName(target));
        }
        _s.Audit.Write("ai.knowledge.add", "ok", new Dictionary<string, string> { ["added"] = imported.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), ["skipped"] = skipped.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        // Each progress message from indexing is shown in AssistantIndexText as it arrives.
        if (imported.Count > 0) await ai.Knowledge.UpdateAsync(new Progress<string>(m => AssistantIndexText = m));
        ShowIndexText();
        Status = $"Added {imported.Count} document(s) to the AI assistant." +
                 (skipped.Count == 0 ? "" : $" Skipped {string.Join(", ", skipped)}: only text files up to 5 MB ({string.Join(" ", KnowledgeSources.DocumentExtensions)}).");
    }

    private async Task AskAssistantAsync(LocalAiServices ai, string question, List<ChatTurn> history)
    {
        // When nothing is indexed yet, the index is built before the first question so that
        // matching sources can be found.
        if (ai.Knowledge.FileCount == 0) await ai.Knowledge.UpdateAsync(new Progress<string>(msg => AssistantIndexText = msg));
        AssistantIndexText = "Thinking... (on a PC without a graphics card this can take a minute)";
        // A new token source is made for each question and kept in the _askCts field rather than a
        // local.
        _askCts = new CancellationTokenSource();
        var answer = await ai.Assistant.AskAsync(question, history, _askCts.Token);
        // Sources are numbered from 1 and separated by three spaces, for example "Sources: [1]
        // a.md   [2] b.txt".
        var sources = answer.Sources.Count == 0
            ? "No ALNETO files matched; this is general advice."
            : "Sources: " + string.Join("   ", answer.Sources.Select((h, i) => $"[{i + 1}] {h.Source}"));
        ChatMessages.Add(new ChatMessageRow("ALNETO AI", answer.Text.Length == 0 ? "(The model gave an empty answer. Try asking again.)" : answer.Text, sources, IsUser: false, Now()));
        ShowIndexText();
    }

    /// <summary>
    /// Rejects a missing file, or one over 30 MiB (31,457,280 bytes), before reading, because the
    /// whole file is read into one string; after applying, the first 8 characters of the change id
    /// are shown for undo.
    /// </summary>
    private async Task ApplyBlocklistFileAsync(string path)
    {
        var web = RequireWeb();

        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("File not found.", path);
        if (info.Length > 30L * 1024 * 1024) throw new InvalidDataException("That file is too large for a block list.");

        var list = await Task.Run(() => BlocklistParser.Parse(File.ReadAllText(path)));
        var record = await Task.Run(() => web.ApplyBlocklist(list, "file " + info.Name, _s.Confirmer));
        await LoadWeb();
        await LoadChanges();
        Status = $"Blocking {list.Domains.Count:N0} domains from {info.Name}. Undo any time on the Changes tab (id {record.Id[..8]}).";
    }

    /// <summary>
    /// Returns at once when the setting already matches. A refusal is audited as "declined" and
    /// thrown as OperationCanceledException, whose message ShowError shows as it is, and the
    /// preference stays unchanged.
    /// </summary>
    private async Task ApplyWifiAutoVpnAsync(bool on)
    {
        if (on == WifiAutoVpn) return;
        if (on)
        {
            if (_s.Vpn is null || _s.Wifi is null) throw new InvalidOperationException("The VPN or Wi-Fi check is not available in this build.");
            if (!_s.Vpn.HasConfig)
            {
                throw new InvalidOperationException("Set up the VPN on the VPN tab first, then turn this on.");
            }
            var confirmed = await Task.Run(() => _s.Confirmer.Confirm(
                "Connect the VPN automatically on unsafe Wi-Fi?\n\n"
                + "While ALNETO is open, whenever you join an open, WEP or old-WPA network, ALNETO will connect your VPN without asking each time. "
                + "Each automatic connection is written to the audit log, and you can disconnect on the VPN tab or turn this off at any time.\n\n"
                + "Connecting needs ALNETO to run as Administrator."));
            if (!confirmed)
            {
                _s.Audit.Write("wifi.autovpn", "declined");
                throw new OperationCanceledException("Not turned on; nothing was changed.");
            }
        }
        // The setting is saved and audited only after every check and the confirmation have
        // passed.
        WifiAutoVpn = on;
        SavePreference(on, "wifiAutoVpn");
        _s.Audit.Write("wifi.autovpn", on ? "enabled" : "disabled");
        if (on)
        {
            _autoVpnTriedFor = null;
            // The network already joined is checked once right away instead of waiting for the
            // watch.
            await CheckWifiCore();
            StartWifiWatch();
        }
        else StopWifiWatch();
        Status = WifiAutoVpnText;
    }

    /// <summary>
    /// The status is always shown, but it is passed to AutoVpnIfNeeded only while auto-VPN is on;
    /// it is also returned to the caller.
    /// </summary>
    private async Task<WifiStatus> CheckWifiCore()
    {
        var checker = _s.Wifi ?? throw new InvalidOperationException("The Wi-Fi check is not available in this build.");
        var status = await Task.Run(checker.Check);
        ShowWifi(status);
        if (WifiAutoVpn) await AutoVpnIfNeeded(status);
        return status;
    }

    private async Task AssistantWork(string name, Func<LocalAiServices, Task> work)
    {
        var ai = _s.LocalAi;
        // Without the assistant, the message goes to AssistantStatus and nothing is thrown.
        if (ai is null) { AssistantStatus = "The AI assistant is not available in this build."; return; }
        AssistantBusy = true;
        try
        {
            await work(ai);
        }
        catch (OperationCanceledException) { Status = name + " stopped."; }
        catch (Exception ex)
        {
            // Only the first line of the message is shown, or the exception type name when there
            // is none.
            Status = name + ": " + FirstLine(ex.Message, ex.GetType().Name);
        }
        finally { AssistantBusy = false; }
    }

    /// <summary>Asks the assistant a question, with the chat so far as context.</summary>
    public Task AskAssistantAsync(string question) => AssistantWork("Question", ai =>
    {
        // The history is captured before the new question is added, so the question is passed
        // once, separately, and does not appear twice.
        var history = ChatMessages.Select(m => new ChatTurn(m.IsUser ? "user" : "assistant", m.Text)).ToList();
        ChatMessages.Add(new ChatMessageRow("You", question, "", IsUser: true, Now()));
        return AskAssistantAsync(ai, question, history);
    });

    public Task AddKnowledgeFilesAsync(IEnumerable<string> paths) => AssistantWork("Add documents", ai => AddKnowledgeAsync(ai, paths));

    public Task CheckAppUpdatesAsync() => Guard("App updates", CheckAppUpdates);

    private void ShowError(string what, Exception ex)
        => Status = ex is OperationCanceledException ? ex.Message : $"{what} failed: {FirstLine(ex.Message, ex.GetType().Name)}";
}
