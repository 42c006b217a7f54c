/*
 * Applies and reverses startup fixes, keeping one JSON record per change under
 * home/remediation/ID/. Apply snapshots the entry, asks the confirmer, saves the record as
 * Pending, makes the change, checks that Windows kept it, then saves the record as Applied or
 * Failed; every outcome, a declined question included, goes to the audit log. Undo loads an
 * Applied record, checks that the entry is still as the fix left it, asks, reverses the change and
 * saves the record as Undone. Registry work goes through the registry writer, scheduled tasks
 * through PowerShell, and Startup files are moved into the record's folder.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// Carries out the startup fixes <see cref="RemediationPlanner"/> plans, and puts them back.
/// Each fix is written down as a <see cref="ChangeRecord"/> under the data folder before it is made,
/// with what undo needs: a removed registry value keeps its data and kind, a Startup-folder file is
/// moved into the record's own folder (nothing is deleted), a scheduled task is only disabled.
/// Undo refuses when the entry has changed since.
/// </summary>
public sealed class Remediator
{
    /// <summary>
    /// Matches the 32 lowercase hex digits of Guid.ToString("N"), the form Apply gives every id;
    /// RecordPath and List accept no other folder name, so an id can only name a folder directly
    /// under _root.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9a-f]{32}$", RegexOptions.Compiled);

    private readonly IShellRunner _shell;
    private readonly IRegistryWriter _reg;
    private readonly AuditLog _audit;
    private readonly string _root;

    /// <summary>Records and backups live in <c>home/remediation/ID/</c>.</summary>
    public Remediator(IShellRunner shell, IRegistryWriter registry, AuditLog audit, string home)
    {
        _shell = shell;
        _reg = registry;
        _audit = audit;
        _root = Path.Combine(home, "remediation");
        // Created up front so List can enumerate the folder even before any fix has been made.
        Directory.CreateDirectory(_root);
    }

    /// <summary>Makes one fix after asking. <paramref name="forced"/>: ALNETO flagged the entry, so the
    /// question says why; otherwise it warns that nothing looked wrong with it.</summary>
    public ChangeRecord Apply(RemediationAction action, IConfirmer confirmer, bool forced)
    {
        string id = Guid.NewGuid().ToString("N");
        // Empty strings become null in the record; Undo turns those nulls back into empty strings.
        var rec = new ChangeRecord(id, DateTimeOffset.UtcNow, action.Kind, TitleOf(action),
            Empty(action.Hive), Empty(action.SubKey), Empty(action.Name), Empty(action.Path),
            null, null, null, ChangeStatus.Pending, null);
        Action apply;
        Func<bool> verify;
        switch (action.Kind)
        {
            case RemediationKind.RunValue or RemediationKind.IfeoDebugger:
                // The value's data and kind are read before asking, so undo can write it back as
                // it was; a missing value stops here with nothing saved.
                var snap = Value(action.Hive, action.SubKey, action.Name)
                    ?? throw new InvalidOperationException("That entry is no longer there.");
                rec = rec with { OriginalData = snap.Data, OriginalKind = snap.Kind };
                apply = () => _reg.DeleteValue(action.Hive, action.SubKey, action.Name);
                verify = () => Value(action.Hive, action.SubKey, action.Name) is null;
                break;
            case RemediationKind.StartupFile:
                if (!File.Exists(action.Path)) throw new InvalidOperationException("That file is no longer there: " + action.Path);
                // The backup goes into the record's own folder, which the first Save below creates
                // before apply moves the file, so files of the same name from different fixes
                // never collide.
                string backup = Path.Combine(_root, id, Path.GetFileName(action.Path));
                rec = rec with { BackupFile = backup };
                apply = () => File.Move(action.Path, backup);
                verify = () => !File.Exists(action.Path) && File.Exists(backup);
                break;
            case RemediationKind.ScheduledTask:
                // The current state, for example Ready, is kept in OriginalData; undo enables the
                // task rather than restoring that value.
                string state = TaskState(action.SubKey, action.Name);
                if (state == "Disabled") throw new InvalidOperationException("That scheduled task is already disabled.");
                rec = rec with { OriginalData = state };
                apply = () => Run("Disable-ScheduledTask", action.SubKey, action.Name);
                verify = () => TaskState(action.SubKey, action.Name) == "Disabled";
                break;
            default:
                throw new InvalidOperationException("ALNETO does not know how to make this change.");
        }

        string why = forced
            ? "ALNETO flagged this entry."
            : "ALNETO found nothing wrong with this entry; it may belong to a program you use.";
        // Asking comes after every check and before anything is written, so a declined change
        // leaves only an audit entry and no record.
        if (!confirmer.Confirm($"{rec.Title}?\n\n{why} Nothing is deleted, and you can undo this from the Changes tab."))
        {
            _audit.Write("remediation.apply", "declined", new() { ["title"] = rec.Title });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }

        // Saved as Pending before the change, so the folder exists for a Startup-file backup and
        // the change is on record even if applying it fails.
        Save(rec);
        try
        {
            apply();
            // verify reads the entry again, so a delete, move or disable that Windows did not keep
            // counts as a failure.
            if (!verify())
                throw new InvalidOperationException("Windows did not keep the change. Administrator rights may be needed.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The failed attempt stays on record with the first line of its error, and Undo
            // refuses it because its status is not Applied.
            Save(rec with { Status = ChangeStatus.Failed, Note = ChangeJournal.FirstLine(ex.Message) });
            _audit.Write("remediation.apply", "failed", new() { ["id"] = id, ["error"] = ChangeJournal.FirstLine(ex.Message) });
            throw new InvalidOperationException(ChangeJournal.FirstLine(ex.Message), ex);
        }
        rec = rec with { Status = ChangeStatus.Applied };
        Save(rec);
        _audit.Write("remediation.apply", "ok", new() { ["id"] = id, ["title"] = rec.Title, ["forced"] = forced.ToString() });
        return rec;
    }

    /// <summary>Puts one fix back, after asking; refuses when the entry has changed since.</summary>
    public ChangeRecord Undo(string id, IConfirmer confirmer)
    {
        // Load gives null for a missing or unreadable record, and RecordPath throws
        // KeyNotFoundException for an id that is not 32 hex digits.
        var rec = Load(id) ?? throw new KeyNotFoundException("No such change.");
        if (rec.Status != ChangeStatus.Applied)
            throw new InvalidOperationException($"This change is {rec.Status}, so it cannot be undone.");
        string hive = rec.Hive ?? "", sub = rec.SubKey ?? "", name = rec.Name ?? "", path = rec.Path ?? "";
        Action undo;
        switch (rec.Kind)
        {
            // Each case checks that the entry is still as the fix left it before asking, so undo
            // never overwrites something set since.
            case RemediationKind.RunValue or RemediationKind.IfeoDebugger:
                if (Value(hive, sub, name) is not null)
                    throw new InvalidOperationException("The entry has been set again since. ALNETO will not overwrite that.");
                // A record without a saved kind is written back as a String value.
                undo = () => _reg.SetValue(hive, sub, name, rec.OriginalData ?? "", rec.OriginalKind ?? "String");
                break;
            case RemediationKind.StartupFile:
                if (File.Exists(path))
                    throw new InvalidOperationException("A file of that name is in the Startup folder again. ALNETO will not overwrite it.");
                if (rec.BackupFile is null || !File.Exists(rec.BackupFile))
                    throw new InvalidOperationException("The kept copy of the file is missing.");
                undo = () => File.Move(rec.BackupFile, path);
                break;
            // Apply records only three kinds of change, so this case is the scheduled task, which
            // undo enables again.
            default:
                if (TaskState(sub, name) != "Disabled")
                    throw new InvalidOperationException("The task has been enabled since. Nothing to undo.");
                undo = () => Run("Enable-ScheduledTask", sub, name);
                break;
        }
        if (!confirmer.Confirm($"Undo: {rec.Title}?"))
        {
            _audit.Write("remediation.undo", "declined", new() { ["id"] = id });
            throw new OperationCanceledException("Undo declined; nothing was modified.");
        }
        // On failure the record is not rewritten and stays Applied, so the undo can be tried
        // again.
        try { undo(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _audit.Write("remediation.undo", "failed", new() { ["id"] = id, ["error"] = ChangeJournal.FirstLine(ex.Message) });
            throw new InvalidOperationException(ChangeJournal.FirstLine(ex.Message), ex);
        }
        var undone = rec with { Status = ChangeStatus.Undone };
        Save(undone);
        _audit.Write("remediation.undo", "ok", new() { ["id"] = id, ["title"] = rec.Title });
        return undone;
    }

    /// <summary>Every fix on record, newest first.</summary>
    public IReadOnlyList<ChangeRecord> List() =>
        [.. Directory.EnumerateDirectories(_root).Select(Path.GetFileName)
            .Where(n => IdPattern.IsMatch(n!)).Select(n => Load(n!)).OfType<ChangeRecord>()
            .OrderByDescending(r => r.Time)];

    /// <summary>
    /// The remaining kind, IfeoDebugger, is titled by the last segment of its subkey; for example,
    /// A\B\x.exe gives x.exe.
    /// </summary>
    private static string TitleOf(RemediationAction a) => a.Kind switch
    {
        RemediationKind.RunValue => $"Remove the startup entry '{a.Name}'",
        RemediationKind.StartupFile => $"Move '{Path.GetFileName(a.Path)}' out of the Startup folder",
        RemediationKind.ScheduledTask => $"Disable the scheduled task '{a.Name}'",
        _ => "Remove the debugger setting for " + a.SubKey.Split('\\')[^1],
    };

    private static string? Empty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// NotSupportedException from the registry writer is rethrown as InvalidOperationException, the
    /// type the callers here catch and report; inside Apply's verify step it therefore marks the
    /// fix Failed.
    /// </summary>
    private RegistryValueSnapshot? Value(string hive, string sub, string name)
    {
        try { return _reg.TryGetValue(hive, sub, name); }
        catch (NotSupportedException ex) { throw new InvalidOperationException(ex.Message, ex); }
    }

    /// <summary>The task's state as Windows names it ("Ready", "Disabled", ...).</summary>
    private string TaskState(string taskPath, string taskName)
    {
        // The State enum is cast to a string and emitted as compressed JSON, so stdout is a quoted
        // string such as "Disabled" that the lines below deserialize.
        var r = _shell.RunPowerShell(
            $"[string](Get-ScheduledTask -TaskPath {PowerShellRunner.Quote(taskPath)} -TaskName {PowerShellRunner.Quote(taskName)} -ErrorAction Stop).State | ConvertTo-Json -Compress");
        if (!r.Success) throw new InvalidOperationException("Could not read the scheduled task: " + ChangeJournal.FirstLine(r.StdErr));
        try { return JsonSerializer.Deserialize<string>(r.StdOut.Trim()) ?? ""; }
        catch (JsonException) { throw new InvalidOperationException("Windows gave an answer ALNETO could not read."); }
    }

    private void Run(string cmdlet, string taskPath, string taskName)
    {
        // -ErrorAction Stop makes a cmdlet error terminating, and Out-Null discards the task
        // object the cmdlet returns, so the output carries nothing to read.
        var r = _shell.RunPowerShell(
            $"{cmdlet} -TaskPath {PowerShellRunner.Quote(taskPath)} -TaskName {PowerShellRunner.Quote(taskName)} -ErrorAction Stop | Out-Null");
        if (!r.Success) throw new InvalidOperationException("Windows refused the change: " +
            ChangeJournal.FirstLine(r.StdErr) + " (Administrator rights are needed.)");
    }

    private string RecordPath(string id)
    {
        if (!IdPattern.IsMatch(id)) throw new KeyNotFoundException("No such change.");
        return Path.Combine(_root, id, "record.json");
    }

    private void Save(ChangeRecord r)
    {
        string path = RecordPath(r.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a .tmp file and then moved over record.json, so the record is replaced in one
        // step rather than rewritten in place.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private ChangeRecord? Load(string id)
    {
        string path = RecordPath(id);
        if (!File.Exists(path)) return null;
        // A record that fails to parse counts as missing, and List drops such nulls.
        try { return JsonSerializer.Deserialize<ChangeRecord>(File.ReadAllText(path)); }
        catch (JsonException) { return null; }
    }
}
