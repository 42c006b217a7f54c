/*
 * Holds two test classes. ScanJobTests runs alneto commands through Cli: Run returns the exit
 * code, the output and the error text, and Edit changes the machine's JSON state between runs.
 * ScanRuleTests calls DefenderService, TaskScanner and RiskScorer directly on literal input. Each
 * Cli lives in a using, so it is disposed when its test ends.
 */
using System.Text.Json.Nodes;
using Alneto.Core;

namespace Alneto.Tests;

/// <summary>The security check, Defender's threats and scans, run through alneto on the stand-in PC.</summary>
public class ScanJobTests
{
    /// <summary>
    /// The standard EICAR antivirus test string, which Defender reports as a threat although it is
    /// harmless; the USB tests reuse it.
    /// </summary>
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    [Fact]
    public void ScanScoresWhatThePcHolds()
    {
        // A new Cli starts from the same machine state, and that state scores Low before any edit.
        using var pc = new Cli();
        var clean = pc.Run("scan");
        Assert.Equal(0, clean.Code);
        Assert.Contains("(Low)", clean.Out);

        // Three changes: real-time protection is turned off, an active severity-5 threat is added,
        // and a Run key starts a script from a Temp folder. Together they raise the band to High
        // or Critical.
        pc.Edit(m =>
        {
            m["defender"]!["status"]!["RealTimeProtectionEnabled"] = false;
            m["defender"]!["threats"]!.AsArray().Add(new JsonObject
            {
                ["ThreatID"] = 7, ["ThreatName"] = "Trojan:Win32/Test", ["SeverityID"] = 5, ["IsActive"] = true,
                ["Resources"] = new JsonArray("file:_C:\\Users\\alex\\x.exe"),
            });
            m["registry"]!["HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"]!["Updater"] =
                "wscript.exe \"C:\\Users\\alex\\AppData\\Local\\Temp\\upd.vbs\"";
        });
        var bad = pc.Run("scan");
        // Either band is accepted, so the test does not depend on the exact points each finding
        // adds.
        Assert.Matches(@"\((High|Critical)\)", bad.Out);
        Assert.Contains("Active threat: Trojan:Win32/Test", bad.Out);
        Assert.Contains("real-time protection is off", bad.Out);
        Assert.Contains("Registry Run key: Updater", bad.Out);
    }

    [Fact]
    public void ThreatsAreExplained()
    {
        using var pc = new Cli();
        pc.Edit(m => m["defender"]!["threats"]!.AsArray().Add(new JsonObject
        {
            ["ThreatID"] = 9, ["ThreatName"] = "PUA:Win32/Toolbar", ["SeverityID"] = 2, ["IsActive"] = false,
            ["Resources"] = new JsonArray("file:_C:\\Tools\\bar.exe"),
        }));
        var r = pc.Run("threats");
        Assert.Equal(0, r.Code);
        // SeverityID 2 is described as moderate, and IsActive false as not currently active.
        Assert.Contains("PUA:Win32/Toolbar: Defender rates this moderate severity and it is not currently active", r.Out);
    }

    [Fact]
    public void DefenderScanFindsTheTestFile()
    {
        using var pc = new Cli();
        var folder = Path.Combine(pc.Folder, "Users", "alex", "Downloads");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "eicar.com"), Eicar);
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "nothing here");

        var r = pc.Run("defender-scan", folder);
        Assert.Equal(0, r.Code);
        // The EICAR detection is described as severe and currently active.
        Assert.Contains("EICAR_Test_File: Defender rates this severe severity and it is currently active", r.Out);
        Assert.Contains("eicar.com", r.Out);
        // Only the detected file is named; the harmless file beside it is not.
        Assert.DoesNotContain("readme.txt", r.Out);
        // The scan's detection also shows up in a later threats command.
        Assert.Contains("eicar.com", pc.Run("threats").Out);
    }

    [Fact]
    public void ScanPathIsNeverRunAsCode()
    {
        using var pc = new Cli();
        // PowerShell accepts the curly quote as a quote mark, so a command made by pasting this
        // path in would end the string and run New-Item.
        const string path = "x’; New-Item -Path injected.txt; #";
        var r = pc.Run("defender-scan", path);
        Assert.Equal(1, r.Code);
        // The error names the whole text as one path under pc.Folder, so it was passed on as a
        // literal value.
        Assert.Equal($"Defender scan failed: The path '{Path.Combine(pc.Folder, path)}' does not exist.", r.Err.Trim());
        // No injected.txt exists, so nothing in the path was run.
        Assert.False(File.Exists(Path.Combine(pc.Folder, "injected.txt")));
    }

    [Fact]
    public void UnknownCommandPrintsUsage()
    {
        using var pc = new Cli();
        var r = pc.Run("frobnicate");
        // An unknown command exits with 2 and writes the usage line to the error stream.
        Assert.Equal(2, r.Code);
        Assert.Contains("alneto [--home DIR] COMMAND", r.Err);
    }
}

/// <summary>The rules the scan rests on: reading Defender's and the task scheduler's output, and the score.</summary>
public class ScanRuleTests
{
    [Fact]
    public void DefenderOutputIsReadAsOneOrManyThreats()
    {
        // A single object, not an array, gives one threat, and a Resources string becomes a
        // one-item list.
        var one = DefenderService.Parse("""{"ThreatId":5,"Name":"A","SeverityId":4,"IsActive":true,"Resources":"file:_C:\\a.exe"}""");
        Assert.Equal(new[] { "file:_C:\\a.exe" }, Assert.Single(one).Resources);
        // Null or missing Resources become an empty list, a missing IsActive reads as false, and
        // whitespace-only input gives no threats.
        var many = DefenderService.Parse("""[{"ThreatId":1,"Name":"A","SeverityId":1,"IsActive":false,"Resources":null},{"ThreatId":2,"Name":"B"}]""");
        Assert.Equal(2, many.Count);
        Assert.Empty(many[0].Resources);
        Assert.False(many[1].IsActive);
        Assert.Empty(DefenderService.Parse(" "));
    }

    [Fact]
    public void OnlyFileResourcesBecomePaths()
    {
        // Traced: file: and containerfile: keep the text after "_", an archive member after "->"
        // is cut back to its archive path, and the regkey and process entries are dropped, which
        // leaves three paths.
        var paths = DefenderService.FilePathsFromResources(
            ["file:_D:\\x.exe", "regkey:_HKLM\\Software\\Run\\\\x", "containerfile:_D:\\a.zip", "file:_D:\\a.zip->inner.exe", "process:_pid:12"]);
        Assert.Equal(new[] { "D:\\x.exe", "D:\\a.zip", "D:\\a.zip" }, paths);
    }

    [Fact]
    public void ScheduledTasksAreFlaggedLikeRunKeys()
    {
        var items = TaskScanner.Parse("""
            [{"Path":"\\","Name":"Updater","Command":"powershell.exe -w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAIABOAGUAdAAuAFcAZQBiAEMAbABpAGUAbgB0ACkA"},
             {"Path":"\\Microsoft\\","Name":"Defrag","Command":"C:\\Windows\\system32\\defrag.exe -c"}]
            """, _ => true);
        Assert.All(items, i => Assert.Equal("Scheduled task", i.Source));
        // The hidden PowerShell command with an encoded argument gets a flag, just as it would in
        // a Run key.
        Assert.Contains(items[0].Flags, f => f.StartsWith("PowerShell with hidden"));
        Assert.Equal("\\Microsoft\\", items[1].Location);
        // TargetPath is the executable without its arguments, and a plain system task gets no
        // flags.
        Assert.Equal("C:\\Windows\\system32\\defrag.exe", items[1].TargetPath);
        Assert.Empty(items[1].Flags);
    }

    /// <summary>
    /// Makes a detection with the given severity and active state and no resources.
    /// </summary>
    private static ThreatInfo Threat(int severity, bool active) => new(1, "T", severity, active, []);
    /// <summary>
    /// With no threats this posture scores Low (first theory case), so each band change below comes
    /// from the detections.
    /// </summary>
    private static readonly SecurityPosture AllOn = new(true, true, 0, true, true);

    [Theory]
    [InlineData(0, 0, RiskBand.Low)]
    [InlineData(1, 0, RiskBand.Moderate)]
    [InlineData(0, 1, RiskBand.High)]       // a severe active detection alone reaches High
    [InlineData(0, 3, RiskBand.Critical)]   // the detection total is capped at 60
    public void BandsFollowTheScore(int moderate, int severe, RiskBand band)
    {
        // Moderate cases use severity 2 and severe cases use severity 5; every detection is
        // active.
        var threats = Enumerable.Repeat(Threat(2, true), moderate).Concat(Enumerable.Repeat(Threat(5, true), severe)).ToList();
        var r = RiskScorer.Score(new RiskInputs(threats, [], [], [], AllOn));
        Assert.Equal(band, r.Band);
        // In every case the Defender contributions add up to at most 60, even with three severe
        // detections.
        Assert.True(r.Contributions.Where(c => c.Source == "Defender").Sum(c => c.Points) <= 60);
    }
}
