/*
 * Tests DownloadScanner and DownloadWatcher against FakeDefender, an IShellRunner that answers
 * PowerShell scripts. The scanner runs one scan per file and then reads the threat list to choose
 * a verdict. The watcher waits for a new file to stop changing, passes it to the scanner, and
 * reports the result through a callback.
 */
using Alneto.Core;

namespace Alneto.Tests;

public sealed class DownloadWatcherTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alneto-dl").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Defender as seen through PowerShell: threats listed as JSON; a scan can fail,
    /// detect the scanned file, and take it away.</summary>
    private sealed class FakeDefender : IShellRunner
    {
        public List<string> Threats = [];
        public bool ScanFails, Detects, Removes;
        public int Scans;

        /// <summary>
        /// A script containing Start-MpScan counts as a scan and takes the file path from between
        /// its first pair of single quotes; any other script is answered with the current threats
        /// as a JSON array.
        /// </summary>
        public CommandResult RunPowerShell(string script)
        {
            if (script.Contains("Start-MpScan"))
            {
                Scans++;
                if (ScanFails) return new(1, "", "Scan failed: 0x80508023");
                var path = script.Split('\'')[1];
                if (Detects) Threats.Add(Threat(9, "Trojan:Win32/Test", true, path));
                if (Removes) File.Delete(path);
                return new(0, "", "");
            }
            return new(0, "[" + string.Join(",", Threats) + "]", "");
        }

        public static string Threat(long id, string name, bool active, string path) =>
            $$"""{"ThreatId":{{id}},"Name":"{{name}}","SeverityId":5,"IsActive":{{(active ? "true" : "false")}},"Resources":["file:_{{path}}"]}""";
    }

    private AuditLog Audit() => new(Path.Combine(_dir, "log", "audit.log"));

    [Theory]
    [InlineData(false, false, false, false, DownloadVerdict.Clean)]
    [InlineData(false, true, false, false, DownloadVerdict.Flagged)]
    [InlineData(false, true, true, false, DownloadVerdict.Removed)]
    [InlineData(true, false, false, false, DownloadVerdict.Failed)]
    [InlineData(false, false, false, true, DownloadVerdict.Clean)] // an old, inactive detection of the same path
    public void ScanVerdicts(bool fails, bool detects, bool removes, bool oldThreat, DownloadVerdict expected)
    {
        var file = Path.Combine(_dir, "setup.exe");
        File.WriteAllText(file, "MZ");
        var shell = new FakeDefender { ScanFails = fails, Detects = detects, Removes = removes };
        if (oldThreat) shell.Threats.Add(FakeDefender.Threat(3, "PUA:Win32/Old", false, file));

        // Failure wins; a detection alone flags; a detection whose file is gone counts as removed;
        // an inactive listing for the same file stays clean. Every row scans exactly once.
        var e = new DownloadScanner(shell, Audit()).Scan(file);

        Assert.Equal(expected, e.Verdict);
        Assert.Equal(1, shell.Scans);
        if (detects) Assert.Contains("Trojan:Win32/Test", e.Detail);
    }

    [Fact]
    public void NewFileIsScannedOnceAfterItSettles()
    {
        File.WriteAllText(Path.Combine(_dir, "old.zip"), "there before");
        var shell = new FakeDefender();
        var events = new System.Collections.Concurrent.ConcurrentQueue<DownloadEvent>();
        // The settle time is one second. Events go to a concurrent queue because the callback may
        // run on the watcher's thread.
        using (new DownloadWatcher(_dir, new DownloadScanner(shell, Audit()), events.Enqueue, TimeSpan.FromSeconds(1)))
        {
            var file = Path.Combine(_dir, "new.exe");
            // SourceUrl should come from HostUrl, not ReferrerUrl. Neither this write nor the
            // .crdownload file may raise an event of its own.
            File.WriteAllText(file + ":Zone.Identifier", "[ZoneTransfer]\nZoneId=3\nReferrerUrl=https://a.example/\nHostUrl=https://dl.example/new.exe\n");
            File.WriteAllText(Path.Combine(_dir, "big.iso.crdownload"), "half");
            // Four appends 150 ms apart keep the file changing for less than the settle time.
            for (var i = 0; i < 4; i++)
            {
                File.AppendAllText(file, new string('x', 100));
                Thread.Sleep(150);
            }
            Assert.Empty(events); // still being written
            for (var i = 0; i < 50 && events.IsEmpty; i++) Thread.Sleep(100);
            Thread.Sleep(500); // and no second event for the same file
        }

        var e = Assert.Single(events);
        Assert.Equal(Path.Combine(_dir, "new.exe"), e.Path);
        Assert.Equal("https://dl.example/new.exe", e.SourceUrl);
        Assert.Equal(DownloadVerdict.Clean, e.Verdict);
        Assert.Equal(1, shell.Scans);
    }
}
