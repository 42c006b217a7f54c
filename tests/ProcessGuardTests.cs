/*
 * Tests the rules that decide which processes may be ended. A fake process API records kills
 * instead of performing them, and the audit log is written to a throwaway folder that is deleted
 * at the end.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class ProcessGuardTests
{
    /// <summary>
    /// Pid 999 has no process, pid 4321 is named LSASS in capitals, and every other pid is notepad.
    /// </summary>
    private sealed class FakeProcesses : IProcessApi
    {
        public List<int> Killed { get; } = [];
        public string? GetProcessName(int pid) => pid == 999 ? null : pid == 4321 ? "LSASS" : "notepad";
        public void Kill(int pid) => Killed.Add(pid);
    }

    /// <summary>
    /// A process is critical either by a known name or by a low pid such as 4; a null name with an
    /// ordinary pid is not critical.
    /// </summary>
    [Theory]
    [InlineData("lsass", 1234, true)]
    [InlineData("notepad", 4, true)]
    [InlineData(null, 1234, false)]
    [InlineData("notepad", 1234, false)]
    public void CriticalByNameOrLowPid(string? name, int pid, bool critical) =>
        Assert.Equal(critical, ProcessGuard.IsCritical(name, pid));

    [Fact]
    public void ThisProcessIsCritical() =>
        Assert.True(ProcessGuard.IsCritical("alneto", Environment.ProcessId));

    [Theory]
    [InlineData(4321)] // critical name, any case
    [InlineData(999)]  // no such process
    public void RefusedEvenWhenConfirmed(int pid)
    {
        var dir = Directory.CreateTempSubdirectory("alneto-p").FullName;
        var api = new FakeProcesses();
        var confirmer = new PreApprovedConfirmer("test");
        var guard = new ProcessGuard(api, new AuditLog(Path.Combine(dir, "audit.jsonl")));

        // The refusal comes before any prompt: the pre-approved confirmer records no answer, and
        // nothing is killed.
        Assert.Throws<InvalidOperationException>(() => guard.Terminate(pid, confirmer));
        Assert.Empty(api.Killed);
        Assert.Empty(confirmer.Answered);
        Directory.Delete(dir, true);
    }
}
