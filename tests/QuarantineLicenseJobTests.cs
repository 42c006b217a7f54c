/*
 * End-to-end tests that run alneto commands in a fresh Cli for quarantine and restore, process
 * termination, audit-log verification, the licence check, YARA scanning and the hash blocklist.
 * QuarantineYes confirms a quarantine and takes the id from the list output, and restore uses that
 * id.
 */
using System.Diagnostics;

namespace Alneto.Tests;

/// <summary>Quarantine, kill, the audit check, the licence, YARA and the hash blocklist, run through alneto.</summary>
public class QuarantineLicenseJobTests
{
    private static string QuarantineYes(Cli pc, string file)
    {
        var r = pc.Answer("y\n", "quarantine", file);
        Assert.Equal(0, r.Code);
        // Takes the first space-separated word of the list output as the id, so the quarantined
        // entry has to lead the listing.
        return pc.Run("quarantine", "list").Out.Split(' ')[0];
    }

    [Fact]
    public void QuarantineAsksFirstThenTakesAndListsTheFile()
    {
        using var pc = new Cli();
        var file = Path.Combine(pc.Folder, "setup.exe");
        File.WriteAllText(file, "dropper");

        // Answering no exits 1, keeps the file in place and leaves the quarantine empty.
        Assert.Equal(1, pc.Answer("n\n", "quarantine", file).Code);
        Assert.True(File.Exists(file));
        Assert.Contains("empty", pc.Run("quarantine", "list").Out);

        QuarantineYes(pc, file);
        Assert.False(File.Exists(file));
        Assert.Contains(file, pc.Run("quarantine", "list").Out);
    }

    [Fact]
    public void RestoreGivesBackTheSameBytes()
    {
        using var pc = new Cli();
        var file = Path.Combine(pc.Folder, "tool.bin");
        // 4096 bytes of a repeating pattern, so any changed byte after the round trip fails the
        // comparison.
        var bytes = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(file, bytes);
        var id = QuarantineYes(pc, file);

        var to = Path.Combine(pc.Folder, "back", "tool.bin");
        // Run without a yes answer, restore exits 1; with yes it writes into a folder that did not
        // exist before.
        Assert.Equal(1, pc.Run("restore", id, "--to", to).Code);
        Assert.Equal(0, pc.Answer("y\n", "restore", id, "--to", to).Code);
        Assert.Equal(bytes, File.ReadAllBytes(to));
        // A restored entry no longer shows in the quarantine list.
        Assert.Contains("empty", pc.Run("quarantine", "list").Out);
    }

    [Fact]
    public void KillEndsAConfirmedProcessButNotPid1NorItself()
    {
        using var pc = new Cli();
        // A real sleep process serves as the target, so a sleep executable has to be on the PATH.
        using var sleeper = Process.Start("sleep", "60");
        Assert.Equal(0, pc.Answer("y\n", "kill", sleeper.Id.ToString()).Code);
        Assert.True(sleeper.WaitForExit(10_000));

        // Pid 1 is refused as protected even with a yes answer.
        var init = pc.Answer("y\n", "kill", "1");
        Assert.Equal(1, init.Code);
        Assert.Contains("protected process", init.Out);

        // exec keeps the shell's PID, so $$ is alneto's own.
        var self = new ProcessStartInfo("sh", ["-c", "exec dotnet \"$0\" --home \"$1\" kill $$",
            Path.Combine(AppContext.BaseDirectory, "alneto.dll"), pc.Home]) { RedirectStandardError = true };
        // Standard error is read to the end before waiting, so the child cannot stall on a full
        // pipe.
        using var p = Process.Start(self)!;
        Assert.Contains("protected process", p.StandardError.ReadToEnd());
        p.WaitForExit();
        Assert.Equal(1, p.ExitCode);
    }

    [Fact]
    public void AuditVerifyFindsTheEditedLine()
    {
        using var pc = new Cli();
        var file = Path.Combine(pc.Folder, "a.txt");
        File.WriteAllText(file, "a");
        // A declined quarantine and then a confirmed one give two audit entries.
        pc.Answer("n\n", "quarantine", file);
        QuarantineYes(pc, file);

        var ok = pc.Run("audit", "verify");
        Assert.Equal(0, ok.Code);
        Assert.Contains("intact: 2 entries", ok.Out);
        var log = Path.Combine(pc.Home, "audit.jsonl");
        // The last log line ends with its own hash, and that hash equals the head hash that verify
        // prints.
        Assert.EndsWith($"\"hash\":\"{ok.Out.Split("Head hash: ")[1].Trim()}\"}}", File.ReadLines(log).Last());

        File.WriteAllText(log, File.ReadAllText(log).Replace("\"declined\"", "\"ok\""));
        var broken = pc.Run("audit", "verify");
        Assert.Equal(1, broken.Code);
        Assert.Contains("line 1: entry content does not match its hash", broken.Err);
    }

    [Fact]
    public void LicenseShowsProLockedAndRefusesAMadeUpFile()
    {
        using var pc = new Cli();
        var r = pc.Run("license");
        Assert.Equal(0, r.Code);
        Assert.Contains("License: NoLicense.", r.Out);
        Assert.Matches(@"Pro +LOCKED +AI explanations", r.Out);
        Assert.Matches(@"Free +available +quarantine", r.Out);
        Assert.DoesNotMatch(@"Pro +available", r.Out);

        var made = Path.Combine(pc.Folder, "license.json");
        // A licence file with the expected shape but an invented signature; install fails because
        // no public key is configured, and nothing is copied into the home folder.
        File.WriteAllText(made, """{"V":1,"Context":"ALNETO-license-v1","Payload":"{}","Signature":"AAAA"}""");
        var install = pc.Run("license", "install", made);
        Assert.Equal(1, install.Code);
        Assert.Contains("No license public key is configured", install.Err);
        Assert.False(File.Exists(Path.Combine(pc.Home, "license.json")));
    }

    [Fact]
    public void YaraFindsTheMatchingFileOnly()
    {
        using var pc = new Cli();
        // A rule matching one literal string; only the file containing it is reported, with a path
        // relative to the working folder.
        File.WriteAllText(Path.Combine(pc.Folder, "r.yar"), "rule Dropper { strings: $a = \"EVIL-PAYLOAD\" condition: $a }");
        Directory.CreateDirectory(Path.Combine(pc.Folder, "in"));
        File.WriteAllText(Path.Combine(pc.Folder, "in", "bad.bin"), "xx EVIL-PAYLOAD xx");
        File.WriteAllText(Path.Combine(pc.Folder, "in", "good.bin"), "harmless");

        var r = pc.Run("yara", "r.yar", "in");
        Assert.Equal(0, r.Code);
        Assert.Equal($"Dropper: in{Path.DirectorySeparatorChar}bad.bin", r.Out.Trim());
    }

    [Fact]
    public void HashcheckFlagsAListedFileAndPassesAnother()
    {
        using var pc = new Cli();
        File.WriteAllText(Path.Combine(pc.Folder, "bad.exe"), "bad");
        File.WriteAllText(Path.Combine(pc.Folder, "good.exe"), "good");
        // The blocklist holds one SHA-256 per line with # comment lines, and here it lists only
        // the hash of bad.exe.
        File.WriteAllText(Path.Combine(pc.Folder, "list.txt"),
            "# known bad\n" + Alneto.Core.QuarantineStore.ComputeSha256(Path.Combine(pc.Folder, "bad.exe")) + "\n");

        Assert.StartsWith("KNOWN BAD", pc.Run("hashcheck", "list.txt", "bad.exe").Out);
        Assert.StartsWith("Not on the blocklist", pc.Run("hashcheck", "list.txt", "good.exe").Out);
    }
}
