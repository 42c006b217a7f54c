using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>When Microsoft Defender runs its own scheduled scan.</summary>
/// <remarks>This is <b>the computer's</b> scan schedule - Defender's - and not ALNETO's own: what is
///editable here is Windows Defender's scheduled scan, a supported Microsoft feature.</remarks>
public sealed record ScanSchedule(int Kind, int Day, TimeSpan Time)
{
    /// <summary>The day names, indexed by Defender's ScanScheduleDay value: 0 = every day,
    ///1 = Sunday ... 7 = Saturday, 8 = never.</summary>
    public static readonly string[] DayNames =
    {
        "Every day", "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Never",
    };

    /// <summary>"Quick scan" or "Full scan".</summary>
    public string KindName => Kind == 2 ? "Full scan" : "Quick scan";

    /// <summary>True for values ALNETO will ever write: a known kind (1 = quick, 2 = full), a day
    ///Defender accepts, and a time within one day.</summary>
    public bool IsValid => Kind is 1 or 2
        && Day is >= 0 and <= 8
        && Time >= TimeSpan.Zero && Time < TimeSpan.FromDays(1);

    // ScanParameters, ScanScheduleDay and ScanScheduleTime are three views
    // of one job, and `Set-MpPreference` writes all of them, so they travel together here too.

    /// <summary>A stable string for the audit log and the change journal:
    ///"kind|day|hh:mm:ss".</summary>
    public string Encode() => FormattableString.Invariant($"{Kind}|{Day}|{Time:hh\\:mm\\:ss}");

    public static ScanSchedule Decode(string s)
    {
        var f = (s ?? "").Split('|');
        if (f.Length != 3 || !int.TryParse(f[0], out var kind) || !int.TryParse(f[1], out var day)
            || !TimeSpan.TryParse(f[2], CultureInfo.InvariantCulture, out var time))
        {
            return null;
        }
        return new ScanSchedule(kind, day, time);
    }

    /// <summary>"Quick scan, friday at 02:00".</summary>
    public string Describe()
    {
        if (Day == 8)
        {
            return "No scheduled scan";
        }
        return $"{KindName}, {DayNames[Day].ToLowerInvariant()} at {Time:hh\\:mm}";
    }
}

/// <summary>Sets Defender's own scan schedule. It is undoable, and still owns no separate
///schedule of any kind.</summary>
public sealed class ScanScheduler : IUndoHandler
{
    public const string FeatureId = "schedule";   // the feature that owns this change
    public string Feature => FeatureId;

    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;
    private readonly ChangeJournal _journal;
    // Three values describe Defender's scheduled scan ("Get-MpPreference", "Set-MpPreference"):
    //   ScanParameters       1 = QuickScan, 2 = FullScan
    //                        https://learn.microsoft.com/en-us/powershell/module/defender/set-mppreference?view=windowsserver2025-ps
    //   ScanScheduleDay      0 every day, 1 Sunday .. 7 Saturday, 8 never
    //   ScanScheduleTime     "HH:mm:ss", or a number of minutes past midnight
    public ScanScheduler(IShellRunner shell, AuditLog audit, ChangeJournal journal)
    {
        _shell = shell;
        _audit = audit;
        _journal = journal;
        _journal.Register(this);
    }

    /// <summary>Read-only - reading is not an undoable change. Needs no elevation.</summary>
    public ScanSchedule Read()
    {
        var r = _shell.RunPowerShell("$p = Get-MpPreference -ErrorAction Stop; [ordered]@{ kind = [int]$p.ScanParameters; day = [int]$p.ScanScheduleDay; time = [string]$p.ScanScheduleTime } | ConvertTo-Json -Compress");
        return r.Success ? Parse(r.StdOut) : null;
    }

    /// <summary>The scheduled scan exactly as Defender reports it. Kept public so the parsing is
    ///testable without PowerShell.</summary>
    public static ScanSchedule Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json.Trim());
            var root = doc.RootElement;
            if (!root.TryGetProperty("kind", out var kind) || !kind.TryGetInt32(out var k)
                || !root.TryGetProperty("day", out var day) || !day.TryGetInt32(out var d))
            {
                return null;
            }
            var timeText = root.TryGetProperty("time", out var time) ? time.GetString() ?? "" : "";
            // A bare number is minutes past midnight; otherwise the text is read as a time of day.
            TimeSpan t;
            if (int.TryParse(timeText, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes))
            {
                t = TimeSpan.FromMinutes(minutes);
            }
            else if (!TimeSpan.TryParse(timeText, CultureInfo.InvariantCulture, out t))
            {
                t = TimeSpan.FromHours(2);   // Defender's own default: 02:00
            }
            var schedule = new ScanSchedule(k == 2 ? 2 : 1, d, t);
            return schedule.Day is >= 0 and <= 8 ? schedule : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Sets the schedule. Confirmed and journalled like every other change - so it can be
    ///undone, which is the point of this class.</summary>
    public JournalRecord Set(ScanSchedule wanted, IConfirmer confirmer)
    {
        if (!wanted.IsValid)
        {
            throw new ArgumentException("That is not a schedule ALNETO can set.");
        }

        // The schedule is set to the minute: seconds are dropped.
        wanted = wanted with { Time = new TimeSpan(wanted.Time.Hours, wanted.Time.Minutes, 0) };

        var before = Read()
            ?? throw new InvalidOperationException("ALNETO could not read Defender's scan schedule, so it will not change it.");

        if (before.Encode() == wanted.Encode())
        {
            // Re-writing the same value would cost elevation and a journal entry that does nothing.
            throw new InvalidOperationException("That is already the schedule.");
        }

        string fullScanNote = wanted.Kind == 2 && wanted.Day != 8
            ? "\n\nA full scan can take an hour or more and slows the PC while it runs; most people use a daily quick scan."
            : "";

        if (!confirmer.Confirm($"Change Microsoft Defender's scan schedule?\n\nNow: {before.Describe()}\nAfter: {wanted.Describe()}{fullScanNote}\n\nThe PC must be on (or asleep) at that time. You can undo this from the Changes tab."))
        {
            _audit.Write("schedule.set", "declined", new System.Collections.Generic.Dictionary<string, string> { ["wanted"] = wanted.Encode() });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }

        // Original and Applied each carry the whole schedule, so Undo needs nothing the record
        // does not already carry.
        return _journal.Apply(FeatureId, $"Scan schedule: {before.Describe()} -> {wanted.Describe()}", FeatureId,
            before.Encode(), wanted.Encode(),
            () => Run(SetScript(wanted)),
            () => Read()?.Encode() == wanted.Encode());
    }

    private static string SetScript(ScanSchedule s) => FormattableString.Invariant(
        $"Set-MpPreference -ScanParameters {s.Kind} -ScanScheduleDay {s.Day} -ScanScheduleTime '{s.Time:hh\\:mm\\:ss}' -ErrorAction Stop");

    /// <summary>Restores the schedule in the record. Refuses if Defender's schedule has changed
    ///since it was applied.</summary>
    public void Undo(JournalRecord rec, IConfirmer confirmer)
    {
        var before = ScanSchedule.Decode(rec.Original)
            ?? throw new InvalidOperationException("The change record is unreadable.");
        var applied = ScanSchedule.Decode(rec.Applied)
            ?? throw new InvalidOperationException("The change record is unreadable.");

        var now = Read()
            ?? throw new InvalidOperationException("ALNETO could not read Defender's scan schedule.");
        if (now.Encode() != applied.Encode())
        {
            throw new InvalidOperationException(
                "The schedule has been changed since (it is now: " + now.Describe() + "). ALNETO will not overwrite that.");
        }

        if (!confirmer.Confirm("Undo: put the scan schedule back to \"" + before.Describe() + "\"?"))
        {
            throw new OperationCanceledException("Undo declined; nothing was modified.");
        }

        Run(SetScript(before));

        // Read back to confirm the earlier schedule took.
        if (Read()?.Encode() != before.Encode())
        {
            throw new InvalidOperationException("The earlier schedule did not read back correctly after the undo.");
        }
    }

    private void Run(string script)
    {
        var r = _shell.RunPowerShell(script);
        if (!r.Success)
        {
            throw new InvalidOperationException("Windows refused the change: " + ChangeJournal.FirstLine(r.StdErr) + " (Administrator rights are needed.)");
        }
    }
}
