/*
 * Runs alneto's web and trackers commands against a Cli machine and checks both the printed output
 * and the state left behind. Protection status is read from Defender preferences and from a policy
 * registry value. A setting changes only after a yes answer and is reverted through undo. Block
 * lists are merged into and removed from the hosts file under drivers/etc. Tracker sightings come
 * from the DNS cache. The HttpsStandIn fixture is shared by the whole class and serves the list
 * files; its certificate file is handed to each run through SSL_CERT_FILE.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Alneto.Tests;

/// <summary>Web protection and the tracker log, run through alneto on the stand-in PC.</summary>
public class WebJobTests(HttpsStandIn server) : IClassFixture<HttpsStandIn>
{
    /// <summary>
    /// Gives an empty string when no undo line is printed, because Groups[1].Value of a failed
    /// match is empty.
    /// </summary>
    private static string UndoId(string output) => Regex.Match(output, @"alneto undo ([0-9a-f]{32})").Groups[1].Value;

    /// <summary>
    /// Reads the hosts file kept inside the Cli folder, not the system copy.
    /// </summary>
    private string Hosts(Cli pc) => File.ReadAllText(Path.Combine(pc.Folder, "drivers", "etc", "hosts"));

    [Fact]
    public void StatusShowsThePcsSettings()
    {
        using var pc = new Cli();
        // PUAProtection 1 should read as On (blocking), and the policy value EnableSmartScreen 1
        // as On and managed by policy.
        pc.Edit(m =>
        {
            m["defender"]!["preferences"]!["PUAProtection"] = 1;
            m["registry"]!["HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\System"] =
                new JsonObject { ["EnableSmartScreen"] = new JsonObject { ["kind"] = "DWord", ["data"] = "1" } };
        });
        var r = pc.Run("web");
        Assert.Equal(0, r.Code);
        Assert.Contains("SmartScreen for apps and files: On (set by your organisation's policy) (managed by policy)", r.Out);
        Assert.Contains("Network protection (Defender): OFF", r.Out);
        Assert.Contains("Block potentially unwanted apps (Defender): On (blocking)", r.Out);
        Assert.Contains("Malicious-site block list: off", r.Out);
    }

    [Fact]
    public void SettingIsAskedAppliedAndUndone()
    {
        using var pc = new Cli();
        Assert.Equal(1, pc.Run("web", "setting", "on", "network-protection").Code); // no answer: nothing changes
        Assert.Equal(0, (int)pc.Machine["defender"]!["preferences"]!["EnableNetworkProtection"]!);

        var on = pc.Answer("y\n", "web", "setting", "on", "network-protection");
        Assert.Contains("Turn ON Network protection", on.Out);
        Assert.Equal(1, (int)pc.Machine["defender"]!["preferences"]!["EnableNetworkProtection"]!);

        // The changes log lists the applied change with its before and after values.
        Assert.Matches(@"Applied +Network protection \(Defender\): OFF -> On", pc.Run("changes").Out);

        var undo = pc.Answer("y\n", "undo", UndoId(on.Out));
        Assert.Contains("Undone: Network protection", undo.Out);
        Assert.Equal(0, (int)pc.Machine["defender"]!["preferences"]!["EnableNetworkProtection"]!);
        // An unknown setting name exits with code 1.
        Assert.Equal(1, pc.Run("web", "setting", "on", "no-such-setting").Code);
    }

    [Fact]
    public void BlockListsGoInAndOutOfTheHostsFileExactly()
    {
        using var pc = new Cli();
        pc.Env["SSL_CERT_FILE"] = server.CertFile;
        // Kept so the last check can show the hosts file returns to exactly its first text.
        var original = Hosts(pc);

        var block = pc.Answer("y\n", "web", "block", server.Url + "/list.txt");
        // The served list gives three domains and leaves one out.
        Assert.Contains("1 domain(s) were left out", block.Out);
        Assert.Contains("Done: Malicious-site block list: 3 domains", block.Out);
        pc.Answer("y\n", "web", "adblock", server.Url + "/ads.txt");
        var both = Hosts(pc);
        // Both sections go after the untouched original content, and a protected update domain
        // from the lists never gets in.
        Assert.StartsWith(original, both);
        Assert.Contains("0.0.0.0 phish-login.example", both);
        Assert.Contains("0.0.0.0 pixel.tracker-net.example", both);
        Assert.DoesNotContain("windowsupdate", both);

        var check = pc.Run("web", "check", "https://phish-login.example/login");
        Assert.Contains("DANGER", check.Out);
        Assert.Contains("[Danger] phish-login.example is on the malicious-site block list.", check.Out);

        // unblock takes out only the malicious-site section and leaves the ad section in place.
        pc.Answer("y\n", "web", "unblock");
        Assert.DoesNotContain("phish-login.example", Hosts(pc));
        Assert.Contains("0.0.0.0 pixel.tracker-net.example", Hosts(pc));
        pc.Answer("y\n", "web", "adblock-off");
        // Turning the ad list off as well restores the file byte for byte.
        Assert.Equal(original, Hosts(pc));
        Assert.Contains("Malicious-site block list: off", pc.Run("web").Out);
    }

    [Fact]
    public void CheckNamesTrackersAndRefusesEmptyInput()
    {
        using var pc = new Cli();
        var r = pc.Run("web", "check", "https://connect.facebook.net/sdk.js");
        Assert.Equal(0, r.Code);
        Assert.Contains("[Info] This is a known social media tracking domain (Meta (Facebook))", r.Out);
        // Whitespace-only input counts as empty and exits with code 1.
        var empty = pc.Run("web", "check", " ");
        Assert.Equal(1, empty.Code);
        Assert.Contains("Enter a web address", empty.Err);
    }

    [Fact]
    public void TrackersPollRecordsTheDnsCache()
    {
        using var pc = new Cli();
        // poll reads the DNS cache and lists only known tracker domains, marking one already
        // blocked.
        var r = pc.Run("trackers", "poll");
        Assert.Equal(0, r.Code);
        Assert.Contains("www.google-analytics.com  Google (Analytics)", r.Out);
        Assert.Matches(@"securepubads\.g\.doubleclick\.net  Google \(Advertising\).*blocked", r.Out);
        Assert.DoesNotContain("bbc", r.Out);
        Assert.Contains("connect.facebook.net", pc.Run("trackers").Out);
        // clear empties the log, so a later listing reports it empty.
        pc.Run("trackers", "clear");
        Assert.Contains("The tracker log is empty.", pc.Run("trackers").Out);
    }
}
