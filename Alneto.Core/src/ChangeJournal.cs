/*
 * Keeps a durable record of each change so it can be checked and later reversed. Apply saves a
 * pending record under a fresh id, runs the caller's apply and optional verify delegates, then
 * saves the record again as applied or failed and writes an audit entry. Undo loads a record that
 * is still applied and passes it to the handler registered for its feature, which must be
 * registered first. Each record sits in its own folder under the root as change.json, and List
 * reads them all back, newest first.
 */
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Alneto.Core;

public sealed record JournalRecord(string Id, DateTimeOffset Time, string Feature, string Title,
    string Target, string? Original, string? Applied, ChangeStatus Status, string? Note);

/// <summary>
/// The journal means: every change is written down BEFORE it is made,
/// checked against what Windows reports afterwards, and can be undone later.
/// Each change is its own record, so undoing one leaves the others alone.
/// </summary>
public sealed class ChangeJournal
{
    /// <summary>
    /// Guid "N" format gives 32 lowercase hex digits, which is exactly what this accepts. Checking
    /// it before any path is built means an id can never name a file outside its own folder under
    /// the root.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9a-f]{32}$", RegexOptions.Compiled);

    private readonly string _root;
    private readonly AuditLog _audit;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Dictionary<string, IUndoHandler> _handlers = new(StringComparer.OrdinalIgnoreCase);

    public ChangeJournal(string root, AuditLog audit, Func<DateTimeOffset>? clock = null)
    {
        _root = root;
        _audit = audit;
        // The clock can be injected so record times are predictable; otherwise it is UTC now.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Handlers are keyed by feature, ignoring case, so registering a second handler for the same
    /// feature replaces the first.
    /// </summary>
    public void Register(IUndoHandler handler) => _handlers[handler.Feature] = handler;

    /// <summary>The registered owner of type <typeparamref name="T"/>.</summary>
    public T Handler<T>() where T : IUndoHandler => _handlers.Values.OfType<T>().First();

    /// <summary>Write first, apply second, verify third, and call it applied only
    /// if it all goes through. A record left 'pending' is a real
    /// outcome and is not hidden.</summary>
    public JournalRecord Apply(string feature, string title, string target,
        string? original, string applied, Action apply, Func<bool>? verify = null)
    {
        // The pending record is saved before apply runs, so a crash during apply still leaves the
        // attempt on disk.
        var rec = new JournalRecord(Guid.NewGuid().ToString("N"), _clock(),
            feature, title, target, original, applied, ChangeStatus.Pending, null);
        Save(rec);
        try
        {
            apply();
            if (verify is not null && !verify())
                throw new InvalidOperationException(
                    "Windows did not keep the change. It may be controlled by a policy, or Administrator rights may be needed.");
        }
        // Expected failures mark the record 'failed' and are rethrown as
        // InvalidOperationException.
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Any other exception type escapes without this update, and the record stays Pending
            // on disk.
            Save(rec with { Status = ChangeStatus.Failed, Note = FirstLine(ex.Message) });
            _audit.Write(feature + ".change", "failed",
                new() { ["id"] = rec.Id, ["target"] = target, ["error"] = FirstLine(ex.Message) });
            throw new InvalidOperationException(FirstLine(ex.Message), ex);
        }
        // The record is marked applied only after apply and verify have both succeeded.
        rec = rec with { Status = ChangeStatus.Applied };
        Save(rec);
        _audit.Write(feature + ".change", "ok", new()
        {
            ["id"] = rec.Id, ["title"] = title, ["target"] = target,
            ["original"] = original ?? "(not set)", ["new"] = applied ?? "(not set)",
        });
        return rec;
    }

    /// <summary>True if the id names a change THIS journal recorded.</summary>
    public bool Owns(string id) => IdPattern.IsMatch(id) && File.Exists(RecordPath(id));

    public JournalRecord Undo(string id, IConfirmer confirmer)
    {
        // RecordPath rejects a malformed id with ArgumentException, and Load returns null for a
        // missing or unreadable file, so both cases end here.
        var rec = Load(id) ?? throw new KeyNotFoundException("No such change.");
        if (rec.Status != ChangeStatus.Applied)
            throw new InvalidOperationException($"This change is {rec.Status}, so it cannot be undone.");
        if (!_handlers.TryGetValue(rec.Feature, out var handler))
            throw new InvalidOperationException("This ALNETO build cannot undo '" + rec.Feature + "' changes.");
        // If the user declines, the record stays Applied and the audit log records "declined", so
        // the undo can be tried again later.
        try { handler.Undo(rec, confirmer); }
        catch (OperationCanceledException)
        {
            _audit.Write(rec.Feature + ".undo", "declined", new() { ["id"] = id });
            throw;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _audit.Write(rec.Feature + ".undo", "failed",
                new() { ["id"] = id, ["error"] = FirstLine(ex.Message) });
            throw;
        }
        // The status changes only after the handler returns, so a failed undo still leaves the
        // change marked as undoable.
        var undone = rec with { Status = ChangeStatus.Undone };
        Save(undone);
        _audit.Write(rec.Feature + ".undo", "ok", new() { ["id"] = id, ["title"] = rec.Title });
        return undone;
    }

    public IReadOnlyList<JournalRecord> List()
    {
        var list = new List<JournalRecord>();
        if (!Directory.Exists(_root)) return list;
        foreach (var dir in Directory.EnumerateDirectories(_root))
        {
            string name = Path.GetFileName(dir);
            if (!IdPattern.IsMatch(name)) continue; // not ours, not our problem
            var rec = Load(name);
            if (rec is not null) list.Add(rec);
        }
        // Newest first, so LatestApplied's FirstOrDefault returns the most recent applied change
        // for that target.
        return [.. list.OrderByDescending(r => r.Time)];
    }

    public JournalRecord? LatestApplied(string feature, string target)
        => List().FirstOrDefault(r => r.Status == ChangeStatus.Applied
                                      && r.Feature == feature && r.Target == target);

    private string RecordPath(string id)
    {
        if (!IdPattern.IsMatch(id)) throw new ArgumentException("Not a valid change id.", nameof(id));
        return Path.Combine(_root, id, "change.json");
    }

    private void Save(JournalRecord r)
    {
        string path = RecordPath(r.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));
        // Writing to a .tmp file first means a write that stops partway leaves only the temp file
        // behind, not a truncated change.json.
        File.Move(tmp, path, overwrite: true);
    }

    private JournalRecord? Load(string id)
    {
        string path = RecordPath(id);
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<JournalRecord>(File.ReadAllText(path)); }
        catch (JsonException) { return null; } // a broken record never takes down List()
    }

    /// <summary>
    /// For "Access denied.\r\nmore", splitting at '\n' gives "Access denied.\r" and Trim removes
    /// the '\r'. A null message becomes "".
    /// </summary>
    internal static string FirstLine(string? s) => (s ?? "").Split('\n', 2)[0].Trim();
}
