/*
 * Unit tests for the status parsers, the scan-schedule text form, the remediation planner and the
 * change journal. The parsers and the schedule are fed JSON and encoded strings directly, so no
 * system query runs. The journal test works in a temporary folder and checks the records left
 * behind after two failed changes.
 */
using Alneto.Core;

namespace Alneto.Tests;

/// <summary>The rules the protection controls rest on: reading Windows' answers, the schedule's encoding,
/// the startup planner and the journal's pending/failed records.</summary>
public class ProtectionRulesTests
{
    /// <summary>
    /// Folders may be a single string or a list. An apps list holding only the 'N/A: no
    /// applications' entry gives null apps. An unknown mode number gives a null Mode, and empty
    /// folder strings are dropped.
    /// </summary>
    [Theory]
    [InlineData("""{"mode":1,"folders":"C:\\Work","apps":["N/A: no applications"]}""", ShieldMode.On, "C:\\Work", null)]
    [InlineData("""{"mode":2,"folders":[],"apps":["C:\\a.exe","C:\\b.exe"]}""", ShieldMode.Audit, "", "C:\\a.exe|C:\\b.exe")]
    [InlineData("""{"mode":9,"folders":["C:\\A",""],"apps":[]}""", null, "C:\\A", "")]
    public void ShieldStatusIsRead(string json, ShieldMode? mode, string folders, string? apps)
    {
        var s = RansomwareShield.ParseStatus(json);
        Assert.Null(s.Error);
        Assert.Equal(mode, s.Mode);
        Assert.Equal(folders, string.Join("|", s.ProtectedFolders));
        Assert.Equal(apps, s.AllowedApps is null ? null : string.Join("|", s.AllowedApps));
    }

    /// <summary>
    /// Profiles and rules may each be a single object or an array. An enabled value other than True
    /// or False leaves Enabled empty, and a missing allow count reads as 0.
    /// </summary>
    [Theory]
    [InlineData("""{"profiles":{"name":"Public","enabled":"False"},"rules":[],"allow":4}""", "Public:False", 0, 4)]
    [InlineData("""{"profiles":[{"name":"Domain","enabled":"True"},{"name":"Private","enabled":"NotConfigured"}],"rules":{"name":"ALNETO-x-in","enabled":"True","program":"C:\\a.exe"}}""", "Domain:True Private:", 1, 0)]
    public void FirewallStatusIsRead(string json, string profiles, int rules, int allow)
    {
        var s = FirewallManager.ParseStatus(json);
        Assert.Null(s.Error);
        Assert.Equal(profiles, string.Join(" ", s.Profiles.Select(p => p.Name + ":" + p.Enabled)));
        Assert.Equal(rules, s.AlnetoRules.Count);
        Assert.Equal(allow, s.InboundAllowRules);
    }

    [Fact]
    public void UnreadableAnswersAreErrorsNotCrashes()
    {
        // Text that is not JSON gives a status carrying an Error, and an unreadable schedule gives
        // null, rather than an exception.
        Assert.NotNull(RansomwareShield.ParseStatus("Access denied").Error);
        Assert.NotNull(FirewallManager.ParseStatus("<html>").Error);
        Assert.Null(ScanScheduler.Parse("nope"));
    }

    /// <summary>
    /// The encoded form is kind|day|hh:mm:ss; day 8 is accepted but 9 is not, and a record with
    /// only a day gives null.
    /// </summary>
    [Theory]
    [InlineData("""{"kind":2,"day":1,"time":"03:30:00"}""", "2|1|03:30:00")]
    [InlineData("""{"kind":1,"day":0,"time":"120"}""", "1|0|02:00:00")]   // minutes past midnight
    [InlineData("""{"kind":0,"day":8,"time":""}""", "1|8|02:00:00")]     // unknown kind → quick, no time → 02:00
    [InlineData("""{"kind":1,"day":9,"time":"01:00:00"}""", null)]        // no such day
    [InlineData("""{"day":1}""", null)]
    public void ScheduleIsParsed(string json, string? encoded) =>
        Assert.Equal(encoded, ScanScheduler.Parse(json)?.Encode());

    /// <summary>
    /// Decode splits on '|'. Kind 3 is invalid, and two parts give either null or an invalid
    /// schedule. A valid text encodes back to itself, and day 8 is described as no scheduled scan.
    /// </summary>
    [Theory]
    [InlineData("2|7|23:15:00", true, "Full scan, saturday at 23:15")]
    [InlineData("1|8|02:00:00", true, "No scheduled scan")]
    [InlineData("3|1|02:00:00", false, null)]
    [InlineData("1|1", false, null)]
    public void ScheduleEncodesAndDecodes(string text, bool valid, string? describe)
    {
        var s = ScanSchedule.Decode(text);
        Assert.Equal(valid, s?.IsValid ?? false);
        if (valid) { Assert.Equal(text, s!.Encode()); Assert.Equal(describe, s.Describe()); }
    }

    /// <summary>
    /// The hive is the location's leading hive name; an IFEO entry targets its Debugger value, and
    /// file and task actions carry an empty hive.
    /// </summary>
    [Theory]
    [InlineData("Registry Run key", @"HKCU\Software\Run", "Updater", RemediationKind.RunValue, "HKCU", "Updater")]
    [InlineData("Image File Execution Options", @"HKLM\SOFTWARE\IFEO\sethc.exe", "sethc.exe", RemediationKind.IfeoDebugger, "HKLM", "Debugger")]
    [InlineData("Startup folder", "/pc/Startup", "run.vbs", RemediationKind.StartupFile, "", "run.vbs")]
    [InlineData("Scheduled task", @"\Evil\", "Beacon", RemediationKind.ScheduledTask, "", "Beacon")]
    public void PlannerMakesOneAction(string source, string location, string name, RemediationKind kind, string hive, string value)
    {
        var plan = RemediationPlanner.Plan(new StartupItem(source, location, name, "x", null, []));
        Assert.Null(plan.ManualReason);
        Assert.Equal((kind, hive, value), (plan.Action!.Kind, plan.Action.Hive, plan.Action.Name));
        // For a Startup folder file the path is the location joined with the file name.
        if (kind == RemediationKind.StartupFile) Assert.Equal(Path.Combine(location, name), plan.Action.Path);
    }

    /// <summary>
    /// Winlogon is refused with its own reason; a Run key location without a hive and an
    /// unsupported source both get the generic reason.
    /// </summary>
    [Theory]
    [InlineData("Winlogon", @"HKLM\SOFTWARE\Winlogon", "core Windows logon")]
    [InlineData("Registry Run key", "NoHive", "does not know")]
    [InlineData("Services", @"HKLM\SYSTEM", "does not know")]
    public void PlannerLeavesTheRestToTheUser(string source, string location, string why)
    {
        var plan = RemediationPlanner.Plan(new StartupItem(source, location, "n", "x", null, []));
        Assert.Null(plan.Action);
        Assert.Contains(why, plan.ManualReason);
    }

    [Fact]
    public void JournalKeepsPendingThenFailedRecords()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var journal = new ChangeJournal(Path.Combine(dir, "changes"), new AuditLog(Path.Combine(dir, "audit.jsonl")));
        ChangeStatus? during = null;

        // Apply records the change as Pending before calling apply, and a false verify result
        // turns into an exception.
        var ex = Assert.Throws<InvalidOperationException>(() => journal.Apply("shield", "t", "mode", "0", "1",
            apply: () => during = journal.List().Single().Status, verify: () => false));
        Assert.Equal(ChangeStatus.Pending, during);
        Assert.Contains("did not keep", ex.Message);
        // An exception from apply also fails the change, and only the first line of its message is
        // kept as the note.
        Assert.Throws<InvalidOperationException>(() => journal.Apply("shield", "t2", "mode", "0", "1",
            apply: () => throw new IOException("disk full\nmore")));

        var recs = journal.List();
        Assert.All(recs, r => Assert.Equal(ChangeStatus.Failed, r.Status));
        Assert.Contains(recs, r => r.Note == "disk full");
        // A failed change cannot be undone, even with pre-approval.
        Assert.Throws<InvalidOperationException>(() => journal.Undo(recs[0].Id, new PreApprovedConfirmer("test")));
    }
}
