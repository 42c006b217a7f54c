/*
 * Tests three things: BehaviorRules.Evaluate judging one process against its parent (found through
 * a lookup callback) and the Windows folder; BehaviorMonitor taking whole snapshots, judging only
 * processes it has not seen and skipping its own children; and RansomwareHeuristic, fed one file
 * event at a time, returning an alert or null.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class BehaviorTests
{
    /// <summary>
    /// The last ProcessEvent value is built from the pid, so each test process gets a distinct one.
    /// </summary>
    private static ProcessEvent P(int pid, int parent, string name, string path = "", string cmd = "") =>
        new(pid, parent, name, path, cmd, pid + ":t");

    /// <summary>
    /// A null rule means no alert at all. The svchost row gives a system32 path whose letter case
    /// differs from the Windows folder argument and still expects silence.
    /// </summary>
    [Theory]
    [InlineData("WINWORD.EXE", "powershell.exe", @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", "", "Office spawned a command/script host")]
    [InlineData("mshta.exe", "cmd.exe", @"C:\Windows\System32\cmd.exe", "", "Script host spawned a shell")]
    [InlineData("chrome.exe", "cmd.exe", @"C:\Windows\System32\cmd.exe", "", "Browser or PDF reader spawned a shell")]
    [InlineData("explorer.exe", "x.exe", @"C:\Users\Bob\AppData\Local\Temp\x.exe", "", "Started from a risky folder")]
    [InlineData("explorer.exe", "powershell.exe", @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", "powershell -w hidden -enc SQBFAFgA", "PowerShell with hidden, encoded or download options")]
    [InlineData("explorer.exe", "lsass.exe", @"C:\ProgramData\lsass.exe", "", "System process name from an unexpected location")]
    [InlineData("services.exe", "svchost.exe", @"C:\WINDOWS\system32\svchost.exe", "", null)]
    [InlineData("userinit.exe", "explorer.exe", @"C:\Users\Bob\explorer.exe", "", "explorer.exe from an unexpected location")]
    [InlineData("cmd.exe", "vssadmin.exe", @"C:\Windows\System32\vssadmin.exe", "vssadmin delete shadows /all /quiet", "Backup/recovery destruction command")]
    [InlineData("explorer.exe", "notepad.exe", @"C:\Windows\System32\notepad.exe", "notepad a.txt", null)]
    public void RulesFireOnTheirPattern(string parent, string child, string path, string cmd, string? rule)
    {
        // The lookup answers only for pid 10, so every case judges the child at pid 20 under that
        // one parent.
        var p = P(10, 0, parent);
        var alerts = BehaviorRules.Evaluate(P(20, 10, child, path, cmd), pid => pid == 10 ? p : null, @"C:\Windows");
        if (rule == null) Assert.Empty(alerts);
        else Assert.Contains(alerts, a => a.Rule == rule && a.Pid == 20);
    }

    /// <summary>
    /// The first constructor argument is null, so these tests go only through Process; the last
    /// argument is the monitor's own pid.
    /// </summary>
    private static BehaviorMonitor Monitor(int self) =>
        new(null!, new AuditLog(Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.jsonl")), @"C:\Windows", self);

    [Fact]
    public void MonitorBaselinesFirstThenJudgesOnlyNewProcesses()
    {
        var m = Monitor(1);
        var old = P(5, 4, "x.exe", @"C:\Users\Public\x.exe");
        // The first snapshot only sets the baseline, and the same process seen again stays quiet;
        // only the new pid 6 from the same folder is reported.
        Assert.Empty(m.Process([old]));
        Assert.Empty(m.Process([old]));
        var alerts = m.Process([old, P(6, 4, "y.exe", @"C:\Users\Public\y.exe")]);
        Assert.Equal(6, Assert.Single(alerts).Pid);
    }

    [Fact]
    public void MonitorFlagsABurstButNotItsOwnChildren()
    {
        var m = Monitor(100);
        var parent = P(50, 1, "setup.exe");
        var self = P(100, 1, "alneto.exe");
        m.Process([parent, self]);
        // The twenty encoded PowerShell children of the monitor's own pid raise nothing. The
        // fifteen children of setup.exe form one burst, reported against the parent pid rather
        // than any child.
        var ours = Enumerable.Range(0, 20).Select(i => P(200 + i, 100, "powershell.exe", "", "powershell -enc AAAA"));
        var theirs = Enumerable.Range(0, 15).Select(i => P(300 + i, 50, "conhost.exe"));
        var alerts = m.Process([parent, self, .. ours, .. theirs]);
        var a = Assert.Single(alerts);
        Assert.Equal(("Burst of new processes", 50, "setup.exe"), (a.Rule, a.Pid, a.ProcessName));
    }

    [Theory]
    [InlineData(".locked", 5, 1, "Ransomware-style file extensions")]
    [InlineData(".docx", 40, 1, "Mass file modification")]
    [InlineData(".docx", 39, 1, null)]
    [InlineData(".locked", 5, 3000, null)] // spread wider than the 10 s window
    public void RansomwareHeuristicCountsWithinTheWindow(string ext, int files, int msApart, string? rule)
    {
        var h = new RansomwareHeuristic();
        var t = new DateTime(2026, 1, 1);
        // Feed returns null when nothing fires, and OfType drops those. Forty .docx files cross
        // the mass-modification count and 39 do not, and each firing run yields exactly one alert.
        var alerts = Enumerable.Range(0, files).Select(i => h.Feed(t.AddMilliseconds(i * msApart), $@"C:\d\f{i}{ext}"))
            .OfType<BehaviorAlert>().ToList();
        if (rule == null) Assert.Empty(alerts);
        else Assert.Equal(rule, Assert.Single(alerts).Rule);
    }

    [Fact]
    public void RansomwareHeuristicAlertsAtMostOncePerMinute()
    {
        var h = new RansomwareHeuristic(threshold: 3);
        var t = new DateTime(2026, 1, 1);
        // A burst's three files share one timestamp. At 30 s the earlier files are outside the
        // window, so three new files would fire alone; the null there comes from the once-a-minute
        // limit, and at 61 s alerts resume.
        BehaviorAlert? Burst(double s) =>
            Enumerable.Range(0, 3).Select(i => h.Feed(t.AddSeconds(s), $"f{s}-{i}")).LastOrDefault(a => a != null);
        Assert.NotNull(Burst(0));
        Assert.Null(Burst(30));
        Assert.NotNull(Burst(61));
    }
}
