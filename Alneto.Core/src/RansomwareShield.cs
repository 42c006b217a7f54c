/*
 * Reads and changes Windows Defender's Controlled Folder Access by running PowerShell through the
 * injected shell runner and parsing the compressed JSON it prints. Each change (the mode, an extra
 * protected folder, an allowed program) is validated and confirmed, then handed to the change
 * journal with a target key, the original and applied values, an action and a read-back check. The
 * constructor registers the instance with the journal, which can then call back into Undo for
 * records filed under this feature. Undo picks its branch from the target key's prefix and runs
 * the matching Set-MpPreference or Remove-MpPreference command. Recent block and audit events come
 * from the Defender event log, and the program and file are pulled out of each event message with
 * regular expressions.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// The "Ransomware shield" tab. It manages Defender's Controlled Folder Access
/// (<c>EnableControlledFolderAccess</c>), the protected folders and the allowed programs.
/// While it is on, only trusted programs can change files inside the protected folders.
///
/// All changes go through the Defender cmdlets (Set-MpPreference, Add-MpPreference,
/// Remove-MpPreference), and each one is recorded in the change journal before it is made.
/// Undoing a mode change only puts back the earlier value if nothing changed it since.
/// </summary>
public sealed class RansomwareShield : IUndoHandler
{
    /// <summary>
    /// Journal records written by this class are filed under this id, and the Feature property
    /// returns it to the journal.
    /// </summary>
    public const string FeatureId = "shield";

    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;
    private readonly ChangeJournal _journal;

    public string Feature => FeatureId;

    public RansomwareShield(IShellRunner shell, AuditLog audit, ChangeJournal journal)
    {
        _shell = shell;
        _audit = audit;
        _journal = journal;
        // Registration happens in the constructor, so every instance is known to the journal
        // before it can record or undo anything.
        _journal.Register(this);
    }

    /// <summary>Plain name for the tab's summary card and the confirmation text.</summary>
    public static string NameOf(ShieldMode? m) => m switch
    {
        ShieldMode.Off => "Off",
        ShieldMode.On => "On (blocking)",
        ShieldMode.Audit => "Test mode (logs only, blocks nothing)",
        ShieldMode.BlockDiskOnly => "Blocks disk changes only",
        ShieldMode.AuditDiskOnly => "Logs disk changes only",
        _ => "Unknown",
    };

    /// <summary>The exact Defender parameter ALNETO writes for each mode. Fixed list, never free input.</summary>
    private static string ParamOf(ShieldMode m) => m switch
    {
        ShieldMode.Off => "Disabled",
        ShieldMode.On => "Enabled",
        ShieldMode.Audit => "AuditMode",
        ShieldMode.BlockDiskOnly => "BlockDiskModificationOnly",
        ShieldMode.AuditDiskOnly => "AuditDiskModificationOnly",
        _ => throw new ArgumentOutOfRangeException(nameof(m)),
    };

    // ------------------------------------------------------------- detect

    public ShieldStatus Status()
    {
        // The mode is cast to int so the JSON holds a number. The @(... | Where-Object { $_ })
        // wrappers drop null or empty entries before conversion.
        var r = _shell.RunPowerShell(
            "$p = Get-MpPreference -ErrorAction Stop; " +
            "[ordered]@{ mode = [int]$p.EnableControlledFolderAccess; " +
            "folders = @($p.ControlledFolderAccessProtectedFolders | Where-Object { $_ }); " +
            "apps = @($p.ControlledFolderAccessAllowedApplications | Where-Object { $_ }) } | ConvertTo-Json -Compress -Depth 3");
        // A failed read gives a null mode and a null allowed list, with the first stderr line as
        // the error. SetMode refuses to act on that null mode.
        if (!r.Success)
            return new ShieldStatus(null, Array.Empty<string>(), null,
                "Could not read the shield setting: " + ChangeJournal.FirstLine(r.StdErr));
        return ParseStatus(r.StdOut);
    }

    /// <summary>Parse the JSON status. ConvertTo-Json emits a bare string for one item.</summary>
    public static ShieldStatus ParseStatus(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json.Trim());
            var root = doc.RootElement;
            // The mode is only set when the number is a defined ShieldMode member. Any other value
            // becomes null and is treated as unreadable.
            ShieldMode? mode = root.TryGetProperty("mode", out var m) && m.TryGetInt32(out var v) && Enum.IsDefined(typeof(ShieldMode), v)
                ? (ShieldMode)v
                : null;
            var folders = Strings(root, "folders");
            // PowerShell writes a placeholder when Defender has no allowed apps.
            var apps = Strings(root, "apps");
            // One entry starting with "N/A" turns the whole list into null, which is kept apart
            // from an empty list. AllowApp's read-back check counts null as success.
            IReadOnlyList<string>? allowed = apps.Any(a => a.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)) ? null : apps;
            return new ShieldStatus(mode, folders, allowed, null);
        }
        catch (JsonException)
        {
            // Only JsonException is caught here. Any other exception from parsing reaches the
            // caller.
            return new ShieldStatus(null, Array.Empty<string>(), null, "Windows gave an answer ALNETO could not read.");
        }
    }

    /// <summary>
    /// Turns a property into a list. A missing property gives an empty list, and a single non-blank
    /// string gives a one-item list, e.g. "D:\\Data" becomes ["D:\\Data"]. For an array, only its
    /// non-empty string items are kept, and any other kind of value gives an empty list.
    /// </summary>
    private static List<string> Strings(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e)) return new List<string>();
        if (e.ValueKind == JsonValueKind.String)
            return string.IsNullOrWhiteSpace(e.GetString()) ? new List<string>() : new List<string> { e.GetString()! };
        if (e.ValueKind != JsonValueKind.Array) return new List<string>();
        return e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)
            .Where(s => s.Length > 0)
            .ToList();
    }

    // --------------------------------------------------------------- mode

    /// <summary>The whole job of the tab. Records the CURRENT value before changing it.</summary>
    public JournalRecord SetMode(ShieldMode mode, IConfirmer confirmer)
    {
        // The setting is read fresh on every call, so the value the journal records as the
        // original is the live one at the moment of change.
        var current = Status();
        if (current.Mode is null)
            throw new InvalidOperationException(current.Error ?? "ALNETO could not read the shield setting, so it will not change it.");
        // Asking for the current mode is refused, so no journal entry is written for a change that
        // would do nothing.
        if (current.Mode == mode)
            throw new InvalidOperationException("The ransomware shield is already: " + NameOf(mode) + ".");

        // BlockDiskOnly and AuditDiskOnly have no note of their own and fall through to the
        // general sentence.
        string? headlineNote = mode switch
        {
            ShieldMode.On =>
                "Only trusted programs will be able to change files in your protected folders " +
                "(Documents, Pictures, Videos, Music, Desktop and any you add). Ransomware cannot encrypt them.\n\n" +
                "Side effect: an older or unusual program that saves into those folders may be blocked. Windows shows a " +
                "notice when that happens, and you can allow that program on this tab.",
            ShieldMode.Audit =>
                "Nothing is blocked. Windows only records which programs WOULD have been blocked, so you can see " +
                "whether turning it fully on would get in your way.",
            ShieldMode.Off => "Programs, including ransomware, will be able to change files in your protected folders again.",
            _ => "This changes how Controlled Folder Access protects your folders.",
        };
        if (!confirmer.Confirm(
            $"Ransomware shield: change from \"{NameOf(current.Mode)}\" to \"{NameOf(mode)}\"?\n\n{headlineNote}\n\n" +
            "ALNETO records the current setting first and you can undo this from the Changes tab."))
        {
            // A decline is audited with the requested mode's name. The cancellation exception lets
            // callers tell a decline apart from a failure.
            _audit.Write("shield.mode", "declined", new Dictionary<string, string> { ["to"] = mode.ToString() });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }

        // Original and applied are the enum's integer values written as invariant-culture strings,
        // which Undo parses back the same way. The action only ever passes a fixed parameter from
        // ParamOf.
        return _journal.Apply(
            FeatureId,
            $"Ransomware shield: {NameOf(current.Mode)} -> {NameOf(mode)}",
            "mode",
            ((int)current.Mode.Value).ToString(CultureInfo.InvariantCulture),
            ((int)mode).ToString(CultureInfo.InvariantCulture),
            () => Run("Set-MpPreference -EnableControlledFolderAccess " + ParamOf(mode) + " -ErrorAction Stop"),
            // Read back: a silent no-op must never be reported as success.
            () => Status().Mode == mode);
    }

    // -------------------------------------------------------- folders

    /// <summary>Protect one more folder on top of the defaults. A whole drive is refused.</summary>
    public JournalRecord AddProtectedFolder(string folder, IConfirmer confirmer)
    {
        // Relative paths are resolved first. Trimming the trailing backslash turns "C:\" into
        // "C:", which the drive check catches, and lets "D:\Data\" match "D:\Data" in Defender's
        // list.
        string full = Path.GetFullPath(folder).TrimEnd('\\');
        if (full.Length == 2 && full[1] == ':')
            throw new InvalidOperationException("Protect folders, not a whole drive.");
        if (!Directory.Exists(full))
            throw new InvalidOperationException("Folder not found: " + full);
        // Defender's folder list is compared without regard to case.
        if (Status().ProtectedFolders.Contains(full, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("That folder is already protected.");

        if (!confirmer.Confirm($"Add this folder to the ransomware shield?\n\n{full}\n\n" +
            "While the shield is on, only trusted programs can change files in it. You can undo this from the Changes tab."))
        {
            _audit.Write("shield.folder", "declined", new Dictionary<string, string> { ["folder"] = full });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }

        // The "folder:" prefix tells Undo which kind of record this is. Original is null because
        // the folder was not in the list, and the applied value is the path that Undo later
        // removes.
        return _journal.Apply(FeatureId, "Ransomware shield: protect " + full, "folder:" + full, null, full,
            () => Run("Add-MpPreference -ControlledFolderAccessProtectedFolders " + PowerShellRunner.Quote(full) + " -ErrorAction Stop"),
            () => Status().ProtectedFolders.Contains(full, StringComparer.OrdinalIgnoreCase));
    }

    public JournalRecord AllowApp(string exe, IConfirmer confirmer)
    {
        // Unlike folders, the program path is not trimmed. It must name an existing file that ends
        // in ".exe", compared without regard to case.
        string full = Path.GetFullPath(exe);
        if (!File.Exists(full) || !full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a program (.exe) that exists on this PC.");
        if (!confirmer.Confirm($"Allow this program to change files in your protected folders?\n\n{full}\n\n" +
            "Only do this for a program you trust that the shield blocked. You can undo this from the Changes tab."))
        {
            _audit.Write("shield.allow", "declined", new Dictionary<string, string> { ["app"] = full });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }

        return _journal.Apply(FeatureId, "Ransomware shield: allow " + Path.GetFileName(full), "app:" + full, null, full,
            () => Run("Add-MpPreference -ControlledFolderAccessAllowedApplications " + PowerShellRunner.Quote(full) + " -ErrorAction Stop"),
            () => { var a = Status().AllowedApps; return a is null || a.Contains(full, StringComparer.OrdinalIgnoreCase); });
    }

    // ------------------------------------------------------------ blocks

    /// <summary>
    /// Recent Controlled Folder Access events (ids 1123 and 1124) from the Defender log.
    /// The message carries the program and the file.
    /// </summary>
    public IReadOnlyList<ShieldBlock> RecentBlocks(int max = 30)
    {
        // The event count is kept between 1 and 200, e.g. max 500 asks for 200 and max 0 asks for
        // 1. SilentlyContinue means a log with no matching events gives an empty array instead of
        // an error. Times are written as UTC round-trip ("o") strings.
        var r = _shell.RunPowerShell(
            "$e = @(Get-WinEvent -FilterHashtable @{ LogName = 'Microsoft-Windows-Windows Defender/Operational'; Id = 1123, 1124 } " +
            $"-MaxEvents {Math.Clamp(max, 1, 200)} -ErrorAction SilentlyContinue); " +
            "ConvertTo-Json -Compress -InputObject @($e | ForEach-Object { [ordered]@{ time = $_.TimeCreated.ToUniversalTime().ToString('o'); id = $_.Id; message = $_.Message } })");
        // A failed run gives an empty list instead of throwing, so the block list simply shows
        // nothing.
        if (!r.Success) return Array.Empty<ShieldBlock>();
        return ParseBlocks(r.StdOut);
    }

    /// <summary>
    /// Multiline makes ^ and $ match at each line of the event message. Group 1 may end with a
    /// carriage return, which the Trim in ParseBlocks removes.
    /// </summary>
    private static readonly Regex ProgramLine = new(@"^\s*Process Name:\s*(.+)$", RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex PathLine = new(@"^\s*Path:\s*(.+)$", RegexOptions.Multiline | RegexOptions.Compiled);

    public static IReadOnlyList<ShieldBlock> ParseBlocks(string json)
    {
        var blocks = new List<ShieldBlock>();
        if (string.IsNullOrWhiteSpace(json)) return blocks;
        try
        {
            using var doc = JsonDocument.Parse(json.Trim());
            // A root that is a single object, not an array, is wrapped in a one-item list so the
            // loop handles both shapes.
            var arr = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : [doc.RootElement];
            foreach (var e in arr)
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                string msg = e.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                // A missing or unreadable time becomes DateTimeOffset.MinValue. A time without an
                // offset is taken as UTC.
                var time = e.TryGetProperty("time", out var t) && DateTimeOffset.TryParse(t.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
                    ? d : DateTimeOffset.MinValue;
                int id = e.TryGetProperty("id", out var i) && i.TryGetInt32(out var v) ? v : 0;
                string program = ProgramLine.Match(msg) is { Success: true } pm ? pm.Groups[1].Value.Trim() : "(unknown program)";
                string path = PathLine.Match(msg) is { Success: true } pl ? pl.Groups[1].Value.Trim() : "(unknown file)";
                // The flag is true only for event id 1123. Id 1124, and a missing id read as 0,
                // give false.
                blocks.Add(new ShieldBlock(time, id == 1123, program, path));
            }
        }
        catch (JsonException) { }
        return blocks;
    }

    // ------------------------------------------------------------ undo

    public void Undo(JournalRecord rec, IConfirmer confirmer)
    {
        if (rec.Target == "mode")
        {
            // These strings are the invariant-culture integers that SetMode wrote as the original
            // and applied values.
            var before = (ShieldMode)int.Parse(rec.Original, CultureInfo.InvariantCulture);
            int appliedVal = int.Parse(rec.Applied, CultureInfo.InvariantCulture);
            var now = Status().Mode;
            // The undo goes ahead only if the live mode still equals the value that was applied. A
            // later change, or an unreadable mode (null), stops it before anything is written.
            if (now != (ShieldMode)appliedVal)
                throw new InvalidOperationException("The shield has been changed since (it is now: " + NameOf(now) +
                    "). ALNETO will not overwrite that.");
            if (!confirmer.Confirm($"Undo: put the ransomware shield back to \"{NameOf(before)}\"?"))
                throw new OperationCanceledException("Undo declined; nothing was modified.");
            Run("Set-MpPreference -EnableControlledFolderAccess " + ParamOf(before) + " -ErrorAction Stop");
            // Set-MpPreference is read back the same way SetMode checks its change, so an undo
            // that did nothing is reported as a failure.
            if (Status().Mode != before)
                throw new InvalidOperationException("The earlier setting did not read back correctly after the undo.");
        }
        else if (rec.Target.StartsWith("folder:", StringComparison.Ordinal))
        {
            // For folder records the applied value is the full path that AddProtectedFolder added.
            string folder = rec.Applied;
            if (!confirmer.Confirm($"Undo: stop protecting this folder with the ransomware shield?\n\n{folder}\n\n" +
                "The folder and its files are not touched."))
                throw new OperationCanceledException("Undo declined; nothing was modified.");
            Run("Remove-MpPreference -ControlledFolderAccessProtectedFolders " + PowerShellRunner.Quote(folder) + " -ErrorAction Stop");
        }
        else if (rec.Target.StartsWith("app:", StringComparison.Ordinal))
        {
            // For program records the applied value is the full .exe path that AllowApp added.
            string app = rec.Applied;
            if (!confirmer.Confirm($"Undo: stop allowing this program to change protected files?\n\n{app}\n\n" +
                "The program itself is not touched."))
                throw new OperationCanceledException("Undo declined; nothing was modified.");
            Run("Remove-MpPreference -ControlledFolderAccessAllowedApplications " + PowerShellRunner.Quote(app) + " -ErrorAction Stop");
        }
        else
        {
            // Records with a target this class does not recognize are rejected without running any
            // command.
            throw new InvalidOperationException("Unknown shield change in the record.");
        }
    }

    private void Run(string script)
    {
        var r = _shell.RunPowerShell(script);
        // Any failed command throws with the first stderr line. Callers depend on this exception
        // to stop before the read-back or the next step.
        if (!r.Success)
            throw new InvalidOperationException("Windows refused the change: " + ChangeJournal.FirstLine(r.StdErr) + " (Administrator rights are needed.)");
    }
}
