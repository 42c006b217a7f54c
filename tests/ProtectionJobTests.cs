using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Alneto.Tests;

/// <summary>The protection controls, startup fixes and undo, run through alneto on the stand-in PC: each change reads back,
/// shows in `changes`, is refused by `undo` while the setting has been changed since, and is put back by `undo`.</summary>
public class ProtectionJobTests
{
    /// <summary>
    /// The per-user Run key path, used as a property name inside the machine JSON's registry
    /// object.
    /// </summary>
    private const string RunKey = "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

    /// <summary>Runs alneto answering yes; returns the change id it printed.</summary>
    private static string Yes(Cli pc, params string[] args)
    {
        // Answers 'y' at the confirmation prompt; a non-zero exit fails the test with both output
        // streams as the message.
        var r = pc.Answer("y\n", args);
        Assert.True(r.Code == 0, r.Out + r.Err);
        // When no undo hint was printed the match fails and an empty string is returned.
        return Regex.Match(r.Out, "alneto undo ([0-9a-f]{32})").Groups[1].Value;
    }

    private static void Refused(Cli pc, string id, string why)
    {
        // Undo is answered with yes, so the refusal comes from the state check and not from
        // declining; it has to exit 1 and name the reason.
        var r = pc.Answer("y\n", "undo", id);
        Assert.Equal(1, r.Code);
        Assert.Contains(why, r.Out);
    }

    private static JsonNode Prefs(Cli pc) => pc.Machine["defender"]!["preferences"]!;
    private static string Startup(Cli pc) =>
        Path.Combine(pc.Folder, "Users", "alex", "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup");

    /// <summary>
    /// Writes a small placeholder file starting with MZ, so commands that take a program path have
    /// a real file to point at.
    /// </summary>
    private static string Exe(Cli pc)
    {
        string exe = Path.Combine(pc.Folder, "Users", "alex", "tool.exe");
        File.WriteAllText(exe, "MZ");
        return exe;
    }

    [Fact]
    public void ShieldOnThenAuditAndBack()
    {
        using var pc = new Cli();
        string on = Yes(pc, "shield", "on");
        string audit = Yes(pc, "shield", "audit");
        // Audit mode is stored as 2 in EnableControlledFolderAccess; on is stored as 1, which the
        // undo below restores.
        Assert.Equal(2, (int)Prefs(pc)["EnableControlledFolderAccess"]!);
        Assert.Contains("Ransomware shield: Test mode", pc.Run("shield").Out);
        string list = pc.Run("changes").Out;
        // The audit id's line has to appear at or before the on id's line; each id is followed by
        // two spaces in the list.
        Assert.InRange(list.IndexOf(audit + "  "), 0, list.IndexOf(on + "  "));   // newest first

        Refused(pc, on, "changed since");   // the audit change came after it
        // Undoing the later change restores the value it replaced (on, 1) and marks that record as
        // Undone.
        Yes(pc, "undo", audit);
        Assert.Equal(1, (int)Prefs(pc)["EnableControlledFolderAccess"]!);
        Assert.Matches(audit + @"  \S+ \S+  Undone", pc.Run("changes").Out);
    }

    [Fact]
    public void ShieldProtectsAFolderAndAllowsAProgram()
    {
        using var pc = new Cli();
        string docs = Path.Combine(pc.Folder, "Users", "alex", "Documents"), exe = Exe(pc);
        string folder = Yes(pc, "shield", "folder", docs);
        string allow = Yes(pc, "shield", "allow", exe);
        string status = pc.Run("shield").Out;
        Assert.Contains("Protected folders (besides Windows' own): " + docs, status);
        Assert.Contains("Allowed programs: " + exe, status);

        Yes(pc, "undo", folder);
        Yes(pc, "undo", allow);
        // After both undos the protected-folder and allowed-program lists are empty again.
        Assert.Empty(Prefs(pc)["ControlledFolderAccessProtectedFolders"]!.AsArray());
        Assert.Empty(Prefs(pc)["ControlledFolderAccessAllowedApplications"]!.AsArray());
    }

    [Fact]
    public void ShieldBlocksAreListedNewestFirst()
    {
        using var pc = new Cli();
        pc.Edit(m => m["events"]!.AsArray().Add(new JsonObject
        {
            ["LogName"] = "Microsoft-Windows-Windows Defender/Operational", ["Id"] = 1124, ["TimeCreated"] = "2026-12-18T08:00:00Z",
            ["Message"] = "Controlled Folder Access audited.\n Path: C:\\Users\\alex\\Pictures\\cat.jpg\n Process Name: C:\\Tools\\resize.exe",
        }));
        var lines = pc.Run("shield", "blocks").Out.Trim().Split('\n');
        // Each line ends with the action, then the process path, an arrow and the file path;
        // TrimEnd drops any trailing carriage return or padding.
        Assert.EndsWith("audited  C:\\Tools\\resize.exe -> C:\\Users\\alex\\Pictures\\cat.jpg", lines[0].TrimEnd());
        Assert.EndsWith("blocked  C:\\Users\\alex\\Downloads\\fixer.exe -> C:\\Users\\alex\\Documents\\notes.txt", lines[1].TrimEnd());
    }

    [Fact]
    public void FirewallTurnsOnThePublicProfile()
    {
        using var pc = new Cli();
        void Public(bool on) => pc.Edit(m => m["firewall"]!["profiles"]![2]!["Enabled"] = on);
        Public(false);
        Assert.Matches(@"Public\s+OFF\s+cafes", pc.Run("firewall").Out);
        string id = Yes(pc, "firewall", "on", "Public");
        Assert.True((bool)pc.Machine["firewall"]!["profiles"]![2]!["Enabled"]!);

        // Turning the profile off outside alneto makes the value differ from what the change set,
        // so undo refuses. Turning it back on lets undo restore the original off state.
        Public(false);
        Refused(pc, id, "changed since");
        Public(true);
        Yes(pc, "undo", id);
        Assert.False((bool)pc.Machine["firewall"]!["profiles"]![2]!["Enabled"]!);
    }

    [Fact]
    public void FirewallBlocksAProgramWithTwoRules()
    {
        using var pc = new Cli();
        string exe = Exe(pc);
        string id = Yes(pc, "firewall", "block", exe);
        // The rules alneto added are told apart by their group name.
        var rules = pc.Machine["firewall"]!["rules"]!.AsArray().Where(r => (string?)r!["Group"] == "ALNETO Security").ToList();
        // One program gets an outbound and an inbound block rule, in that order.
        Assert.Equal(["Block Outbound", "Block Inbound"], rules.Select(r => $"{r!["Action"]} {r["Direction"]}"));
        Assert.All(rules, r => Assert.Equal(exe, (string?)r!["Program"]));
        Assert.Contains("Firewall: block tool.exe", pc.Run("changes").Out);
        Assert.Contains("Inbound allow rules: 1", pc.Run("firewall").Out);

        Yes(pc, "undo", id);
        Assert.DoesNotContain(pc.Machine["firewall"]!["rules"]!.AsArray(), r => (string?)r!["Group"] == "ALNETO Security");
        // Undo removes both added rules and leaves the two that were there before.
        Assert.Equal(2, pc.Machine["firewall"]!["rules"]!.AsArray().Count);
    }

    [Fact]
    public void ScheduleSetToAWeeklyFullScan()
    {
        using var pc = new Cli();
        string id = Yes(pc, "schedule", "set", "full", "saturday", "23:15");
        // A full scan is stored as ScanParameters 2, saturday as day 7, and the time as hh:mm:ss.
        Assert.Equal("2 7 23:15:00", $"{Prefs(pc)["ScanParameters"]} {Prefs(pc)["ScanScheduleDay"]} {Prefs(pc)["ScanScheduleTime"]}");
        Assert.Contains("Full scan, saturday at 23:15", pc.Run("schedule").Out);

        // Changing the day by hand blocks the undo; setting saturday (7) again allows it.
        pc.Edit(m => m["defender"]!["preferences"]!["ScanScheduleDay"] = 1);
        Refused(pc, id, "changed since");
        pc.Edit(m => m["defender"]!["preferences"]!["ScanScheduleDay"] = 7);
        Yes(pc, "undo", id);
        // Undo brings back the earlier schedule: quick scan (1), day 0, at 02:00.
        Assert.Equal("1 0 02:00:00", $"{Prefs(pc)["ScanParameters"]} {Prefs(pc)["ScanScheduleDay"]} {Prefs(pc)["ScanScheduleTime"]}");
    }

    [Fact]
    public void AutostartOnThenOffAndBack()
    {
        using var pc = new Cli();
        // Reads the Run value alneto writes for itself, or null when the value is absent.
        string? Value() => (string?)pc.Machine["registry"]![RunKey]!["ALNETO Security"];
        string on = Yes(pc, "autostart", "on");
        // The command quotes the dashboard executable path and adds --tray.
        Assert.Matches("^\".+/Alneto\\.Dashboard\\.exe\" --tray$", Value());
        string command = Value()!;

        // Replacing the command with another program blocks the undo of 'on'; writing the original
        // back lets the next step go ahead.
        pc.Edit(m => m["registry"]![RunKey]!["ALNETO Security"] = "other.exe");
        Refused(pc, on, "changed since");
        pc.Edit(m => m["registry"]![RunKey]!["ALNETO Security"] = command);
        string off = Yes(pc, "autostart", "off");
        Assert.Null(Value());
        Assert.Contains("Stop starting ALNETO at sign-in", pc.Run("changes").Out);
        // Undoing 'off' writes the same command back.
        Yes(pc, "undo", off);
        Assert.Equal(command, Value());
    }

    [Fact]
    public void FixRemovesAFlaggedRunEntryAndPutsItBack()
    {
        using var pc = new Cli();
        // A Run entry that launches a script from the Temp folder through wscript, which the
        // startup listing flags.
        const string bad = "wscript.exe \"C:\\Users\\alex\\AppData\\Local\\Temp\\upd.vbs\"";
        pc.Edit(m => m["registry"]![RunKey]!["Updater"] = bad);
        Assert.Contains("Uses wscript, a built-in tool", pc.Run("startup").Out);
        string id = Yes(pc, "fix", "Updater");
        Assert.Null(pc.Machine["registry"]![RunKey]!["Updater"]);
        Assert.Contains("Remove the startup entry 'Updater'", pc.Run("changes").Out);

        // Reusing the name for a new value blocks undo, so undo does not overwrite it; removing
        // the value lets undo write the original back.
        pc.Edit(m => m["registry"]![RunKey]!["Updater"] = "other.exe");
        Refused(pc, id, "set again since");
        pc.Edit(m => m["registry"]![RunKey]!.AsObject().Remove("Updater"));
        Yes(pc, "undo", id);
        Assert.Equal(bad, (string?)pc.Machine["registry"]![RunKey]!["Updater"]);
    }

    [Fact]
    public void FixMovesAStartupFileAsideAndBack()
    {
        using var pc = new Cli();
        // A file with two extensions in the Startup folder, which the startup listing flags.
        string file = Path.Combine(Startup(pc), "invoice.pdf.exe");
        File.WriteAllText(file, "MZ payload");
        Assert.Contains("Double file extension", pc.Run("startup").Out);
        string id = Yes(pc, "fix", "invoice.pdf.exe");
        Assert.False(File.Exists(file));
        // The removed file is kept, with its content unchanged, in a folder named after the change
        // id inside the remediation directory.
        Assert.Equal("MZ payload", File.ReadAllText(Path.Combine(pc.Home, "remediation", id, "invoice.pdf.exe")));

        // A new file at the same path blocks undo; once that file is gone, undo moves the saved
        // copy back.
        File.WriteAllText(file, "new");
        Refused(pc, id, "Startup folder again");
        File.Delete(file);
        Yes(pc, "undo", id);
        Assert.Equal("MZ payload", File.ReadAllText(file));
    }

    [Fact]
    public void FixDisablesAScheduledTaskAndEnablesItAgain()
    {
        using var pc = new Cli();
        pc.Edit(m => m["tasks"]!.AsArray().Add(new JsonObject
        {
            ["TaskPath"] = "\\", ["TaskName"] = "Beacon", ["State"] = "Ready",
            ["Actions"] = new JsonArray(new JsonObject { ["Execute"] = "mshta.exe", ["Arguments"] = "http://example.invalid/a.hta" }),
        }));
        JsonNode Task() => pc.Machine["tasks"]![1]!;
        string id = Yes(pc, "fix", "Beacon");
        Assert.Equal("Disabled", (string?)Task()["State"]);

        // Re-enabling the task by hand blocks undo; disabling it again lets undo restore Ready.
        pc.Edit(m => m["tasks"]![1]!["State"] = "Ready");
        Refused(pc, id, "enabled since");
        pc.Edit(m => m["tasks"]![1]!["State"] = "Disabled");
        Yes(pc, "undo", id);
        Assert.Equal("Ready", (string?)Task()["State"]);
    }

    [Fact]
    public void FixLeavesWinlogonToTheUser()
    {
        using var pc = new Cli();
        pc.Edit(m =>
        {
            // Both Shell and Userinit get an extra program next to the default one.
            var winlogon = m["registry"]!["HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon"]!;
            (winlogon["Shell"], winlogon["Userinit"]) = ("explorer.exe, evil.exe", "C:\\evil.exe,C:\\Windows\\system32\\userinit.exe");
        });
        Assert.Contains("Winlogon Userinit differs from the Windows default", pc.Run("startup").Out);
        // Asking to fix Shell exits 1 with a message and leaves the registry value as it was.
        var r = pc.Answer("y\n", "fix", "Shell");
        Assert.Equal(1, r.Code);
        Assert.Contains("ALNETO will not change it", r.Out);
        Assert.Equal("explorer.exe, evil.exe", (string?)pc.Machine["registry"]!["HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon"]!["Shell"]);
    }

    [Theory]
    [InlineData("shield", "on")]
    [InlineData("fix", "Send to OneNote.url")]
    public void AnsweringNoChangesNothing(params string[] args)
    {
        using var pc = new Cli();
        // Declining has to leave the machine file byte-for-byte equal, keep the existing Startup
        // shortcut, and record nothing in changes.
        string before = File.ReadAllText(pc.MachineFile);
        var r = pc.Answer("n\n", args);
        Assert.Equal(1, r.Code);
        Assert.Contains("declined; nothing was modified", r.Out);
        Assert.Equal(before, File.ReadAllText(pc.MachineFile));
        Assert.True(File.Exists(Path.Combine(Startup(pc), "Send to OneNote.url")));
        Assert.Equal("", pc.Run("changes").Out);
    }
}
