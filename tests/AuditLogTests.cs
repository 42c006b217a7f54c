/*
 * Tests AuditLog's hash chain. WriteThree seeds the file with unchained legacy lines, then appends
 * three chained entries through the log. Verify then reports the counts or the first line that
 * breaks the chain.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class AuditLogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alneto-a").FullName;
    private string LogPath => Path.Combine(_dir, "audit.jsonl");

    public void Dispose() => Directory.Delete(_dir, true);

    private AuditLog WriteThree(params string[] legacy)
    {
        File.WriteAllLines(LogPath, legacy);
        var log = new AuditLog(LogPath);
        foreach (var n in new[] { "one", "two", "three" })
            log.Write("test", "ok", new() { ["n"] = n });
        return log;
    }

    [Fact]
    public void LeadingLegacyLinesAreCountedNotChained()
    {
        var v = WriteThree("{\"action\":\"old\"}", "{\"action\":\"older\"}").Verify();
        Assert.True(v.Ok);
        // Of the five lines, the two leading legacy ones are counted apart and do not fail
        // verification.
        Assert.Equal((5, 3, 2), (v.Total, v.Chained, v.Legacy));
    }

    [Theory]
    [InlineData("edit", 2, "does not match its hash")]
    [InlineData("remove", 2, "previous-hash link")]
    [InlineData("unchained", 4, "missing its chain fields")]
    public void BrokenChainNamesTheFirstBadLine(string tamper, int badLine, string reason)
    {
        var log = WriteThree();
        var lines = File.ReadAllLines(LogPath).ToList();
        switch (tamper)
        {
            case "edit": lines[1] = lines[1].Replace("\"two\"", "\"2wo\""); break;
            case "remove": lines.RemoveAt(1); break;
            case "unchained": lines.Add("{\"action\":\"hidden\"}"); break;
        }
        File.WriteAllLines(LogPath, lines);

        var v = log.Verify();
        Assert.False(v.Ok);
        Assert.Equal(badLine, v.FirstBadLine);
        Assert.Contains(reason, v.BadReason);
    }
}
