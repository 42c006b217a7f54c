/*
 * Turns the program's per-user sign-in launch on or off by writing or deleting one string value
 * under the current user's Run key. Every change goes through ChangeJournal, and AuditLog records
 * declines. Enable and Disable each read the current value and ask the confirmer. They then pass
 * the journal the old and new values, an apply action and a verify check that re-reads the
 * registry. Undo restores the recorded original only while the value still equals what was
 * applied, then reads it back. All value comparisons ignore case.
 */
using System;
using System.IO;

namespace Alneto.Core;

public sealed class AutoStart : IUndoHandler
{
    public const string FeatureId = "autostart";
    public const string Hive = "HKCU";
    /// <summary>Per-user Run key: no elevation, no UAC prompt on every sign-in.</summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "ALNETO Security";

    private readonly IRegistryWriter _reg;
    private readonly AuditLog _audit;
    private readonly ChangeJournal _journal;

    public AutoStart(IRegistryWriter reg, AuditLog audit, ChangeJournal journal)
    {
        _reg = reg; _audit = audit; _journal = journal;
        _journal.Register(this);
    }

    public string Feature => FeatureId;

    /// <summary>The command ALNETO registers: its own executable, quoted, with <c>--tray</c>.</summary>
    public static string CommandFor(string exe) => $"\"{exe}\" --tray";

    /// <summary>
    /// Null when the Run value does not exist, which IsOn, Disable and Undo all treat as "not
    /// starting at sign-in".
    /// </summary>
    public string? Current() => _reg.TryGetValue(Hive, RunKey, ValueName)?.Data;

    /// <summary>
    /// Only the exact quoted command for this exe counts as on, so an entry naming another path
    /// reads as off.
    /// </summary>
    public bool IsOn(string exe) => string.Equals(Current(), CommandFor(exe), StringComparison.OrdinalIgnoreCase);

    public JournalRecord Enable(string exe, IConfirmer confirmer)
    {
        // A quote in the path would break the quoting CommandFor adds, so a path like C:\a"b.exe
        // is refused along with relative paths and non-.exe files.
        if (!Path.IsPathFullyQualified(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || exe.Contains('"'))
            throw new ArgumentException("Not a program path ALNETO can use.");

        // Null here means no entry existed, and that null is what the journal keeps as the
        // original value.
        var original = Current();
        var cmd = CommandFor(exe);
        if (string.Equals(original, cmd, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("ALNETO already starts when you sign in.");

        if (!confirmer.Confirm("Start ALNETO in the system tray each time you sign in to Windows?\n\n" +
            "It starts quietly (no Administrator question) so the tray icon, USB auto-scan and Wi-Fi checks are " +
            "running. ALNETO adds one entry to your Startup list. You can undo this from the Changes tab."))
        {
            _audit.Write(FeatureId, "declined"); throw new OperationCanceledException("Change declined; nothing was modified.");
        }

        return _journal.Apply(FeatureId, "Start ALNETO in the tray at sign-in",
            "run", original, cmd,
            apply: () => _reg.SetValue(Hive, RunKey, ValueName, cmd, "String"),
            verify: () => string.Equals(Current(), cmd, StringComparison.OrdinalIgnoreCase));
    }

    public JournalRecord Disable(IConfirmer confirmer)
    {
        // Disable needs an existing entry, so a missing one throws before the user is asked
        // anything.
        var original = Current() ?? throw new InvalidOperationException("ALNETO does not start at sign-in.");
        if (!confirmer.Confirm("Stop starting ALNETO when you sign in? (You can turn it back on any time.)"))
        {
            _audit.Write(FeatureId, "declined"); throw new OperationCanceledException("Change declined; nothing was modified.");
        }
        return _journal.Apply(FeatureId, "Stop starting ALNETO at sign-in",
            "run", original, null,
            apply: () => _reg.DeleteValue(Hive, RunKey, ValueName),
            verify: () => Current() is null);
    }

    public void Undo(JournalRecord rec, IConfirmer confirmer)
    {
        // If the value no longer equals what the record applied, something else changed it, and
        // undo stops without writing.
        if (!string.Equals(Current(), rec.Applied, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("ALNETO's startup entry has been changed since. ALNETO will not overwrite that.");
        if (!confirmer.Confirm(rec.Original is null
            ? "Undo: stop starting ALNETO when you sign in?" : "Undo: put ALNETO's startup entry back as it was?"))
            throw new OperationCanceledException("Undo declined; nothing was modified.");

        // A null original means the entry did not exist before the change, so undo deletes it
        // instead of writing a value.
        if (rec.Original is null) _reg.DeleteValue(Hive, RunKey, ValueName);
        else _reg.SetValue(Hive, RunKey, ValueName, rec.Original, "String");

        if (!string.Equals(Current(), rec.Original, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The startup entry did not read back correctly after the undo.");
    }
}
