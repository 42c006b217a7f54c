/*
 * Holds two test classes that run alneto through Cli and check both the printed text and the
 * effects. They change the machine's JSON state with Edit, write files under pc.Folder, and read
 * back pc.Machine and files under pc.Home. Commands that ask for confirmation go through Answer
 * with "y\n" as input. VPN tests first import server configs through WithServers, and the state
 * left by import, connect and kill-switch commands carries across the calls within one test.
 */
using System.Text.Json.Nodes;
using Alneto.Core;

namespace Alneto.Tests;

/// <summary>USB drives and Wi-Fi safety, run through alneto on the stand-in PC.</summary>
public class UsbWifiJobTests
{
    [Fact]
    public void UsbListsThePcsStick()
    {
        using var pc = new Cli();
        var r = pc.Run("usb");
        Assert.Equal(0, r.Code);
        // The drive is listed with its label, its drive letter and its size.
        Assert.Contains(@"KINGSTON (E:)  15.5 GB", r.Out);
    }

    [Fact]
    public void UsbScanReportsACleanStickThenTheThreatAndTricks()
    {
        using var pc = new Cli();
        var clean = pc.Run("usb", "scan");
        Assert.Equal(0, clean.Code);
        Assert.Contains("[Clean] Defender found no threats on KINGSTON (E:).", clean.Out);
        // "  ! " starts a warning line, and a clean stick prints none.
        Assert.DoesNotContain("  ! ", clean.Out);

        // On this OS Path.Combine keeps "E:\" as a folder name under pc.Folder; the scan reads the
        // stick's files from there.
        string stick = Path.Combine(pc.Folder, @"E:\");
        File.WriteAllText(Path.Combine(stick, "game.com"), ScanJobTests.Eicar);
        File.WriteAllText(Path.Combine(stick, "autorun.inf"), "[autorun]\nopen=game.com\n");
        Directory.CreateDirectory(Path.Combine(stick, ".Photos"));
        File.WriteAllText(Path.Combine(stick, ".Photos.lnk"), "");
        var bad = pc.Run("usb", "scan");
        // After the edits, the scan reports the EICAR file's threat name and a count of one.
        Assert.Contains("[Threats] Defender found 1 threat(s) on KINGSTON (E:): Virus:DOS/EICAR_Test_File.", bad.Out);
        Assert.Contains("! The drive has an autorun.inf file.", bad.Out);
        // autorun.inf and the shortcut next to the hidden .Photos folder each add a warning.
        Assert.Contains("! '.Photos.lnk' is a shortcut with the same name as a hidden folder.", bad.Out);
    }

    [Fact]
    public void WifiRatesTheNetwork()
    {
        using var pc = new Cli();
        pc.Edit(m =>
        {
            // Edits the first interface listed in the machine state so that it is open with no
            // cipher.
            var wifi = m["wifi"]!["interfaces"]![0]!;
            (wifi["Authentication"], wifi["Cipher"]) = ("Open", "None");
        });
        var r = pc.Run("wifi");
        Assert.Equal(0, r.Code);
        Assert.Contains("Network:    HomeNet", r.Out);
        Assert.Contains("Protection: Open, cipher None", r.Out);
        Assert.Contains("Signal:     88%", r.Out);
        Assert.Contains("Category:   Private", r.Out);
        // Open with no cipher gives Danger, and with the Private category the output also advises
        // setting it to Public.
        Assert.Contains("Risk:       Danger", r.Out);
        Assert.Contains("set it to Public", r.Out);
    }
}

/// <summary>The WireGuard VPN, run through alneto on the stand-in PC with its two servers' configs.</summary>
public class VpnJobTests
{
    /// <summary>
    /// With no names both configs are imported from the Downloads folder; each import is confirmed
    /// and must exit 0. The caller's using disposes the returned Cli.
    /// </summary>
    private static Cli WithServers(params string[] names)
    {
        var pc = new Cli();
        foreach (var name in names.Length > 0 ? names : ["amsterdam", "zurich"])
            Assert.Equal(0, pc.Answer("y\n", "vpn", "import", Path.Combine(pc.Folder, "Users", "alex", "Downloads", name + ".conf")).Code);
        return pc;
    }

    [Fact]
    public void ImportListsBothServersAndRemoveForgetsOne()
    {
        using var pc = WithServers();
        var list = pc.Run("vpn", "servers").Out;
        // Each line shows the name and the endpoint; only amsterdam carries the "*".
        Assert.Contains("* amsterdam  127.0.0.1:51820", list);
        Assert.Contains("  zurich  127.0.0.2:51820", list);
        // Writes a copy of amsterdam's config with port 51821 under pc.Folder. The relative import
        // below reads this copy and replaces the server, and the tunnel config under Home takes
        // the new port.
        File.WriteAllText(Path.Combine(pc.Folder, "amsterdam.conf"),
            File.ReadAllText(Path.Combine(pc.Folder, "Users", "alex", "Downloads", "amsterdam.conf")).Replace(":51820", ":51821"));
        Assert.Equal(0, pc.Answer("y\n", "vpn", "import", "amsterdam.conf").Code);
        Assert.Contains("Endpoint = 127.0.0.1:51821", File.ReadAllText(Path.Combine(pc.Home, "vpn", "AlnetoVPN.conf")));
        // Removing amsterdam exits 1, while zurich is removed and no longer appears in the server
        // list.
        Assert.Equal(1, pc.Answer("y\n", "vpn", "remove", "amsterdam").Code);
        Assert.Contains("Removed 'zurich'.", pc.Answer("y\n", "vpn", "remove", "zurich").Out);
        Assert.DoesNotContain("zurich", pc.Run("vpn", "servers").Out);
    }

    [Fact]
    public void ImportOfABrokenFilePrintsItsErrors()
    {
        using var pc = new Cli();
        // The config has no PrivateKey, and its endpoint has no port.
        File.WriteAllText(Path.Combine(pc.Folder, "broken.conf"), "[Interface]\nAddress = 10.0.0.2/32\n[Peer]\nEndpoint = vpn.example.net\n");
        var r = pc.Run("vpn", "import", "broken.conf");
        Assert.Equal(1, r.Code);
        Assert.Contains("This is not a config ALNETO can use:", r.Err);
        Assert.Contains("Line 4: Endpoint 'vpn.example.net' is not host:port.", r.Err);
        Assert.Contains("The [Interface] section has no PrivateKey.", r.Err);
        // A refused import adds no server.
        Assert.Contains("No VPN servers yet", pc.Run("vpn", "servers").Out);
    }

    [Fact]
    public void TestPingsEachServer()
    {
        using var pc = WithServers();
        var r = pc.Run("vpn", "test");
        // Each line shows the endpoint, a round-trip time in ms and how many of 4 pings were lost.
        Assert.Matches(@"amsterdam  127\.0\.0\.1:51820  \d+ ms  \(0 of 4 lost\)", r.Out);
        Assert.Matches(@"zurich  127\.0\.0\.2:51820  \d+ ms  \(0 of 4 lost\)", r.Out);
    }

    [Fact]
    public void ConnectThenStatusNeedsTheServersHandshake()
    {
        // With one server imported, connect needs no server name.
        using var pc = WithServers("amsterdam");
        Assert.Contains("VPN starting through amsterdam.", pc.Answer("y\n", "vpn", "connect").Out);
        var up = pc.Run("vpn", "status").Out;
        Assert.Contains("VPN: Connected", up);
        // Once the server stops answering, status falls back to Connecting, because Connected
        // needs the server's handshake.
        pc.Edit(m => m["wireguard"]!["servers"]![0]!["Online"] = false);
        Assert.Contains("VPN: Connecting. Waiting for the VPN server to answer...", pc.Run("vpn", "status").Out);
    }

    [Fact]
    public void FastestSwitchesServers()
    {
        using var pc = WithServers();
        Assert.Equal(0, pc.Answer("y\n", "vpn", "connect", "zurich").Code);
        // zurich loses its address, so it is not pinged and amsterdam is the fastest whatever the machine's load.
        var zurich = Path.Combine(pc.Home, "vpn", "servers", "zurich.conf");
        // Keeps every line of zurich's stored config except those starting with Endpoint.
        File.WriteAllLines(zurich, File.ReadAllLines(zurich).Where(l => !l.StartsWith("Endpoint")));
        var r = pc.Answer("y\n", "vpn", "fastest");
        Assert.Contains("Switch the VPN from zurich to amsterdam?", r.Out);
        Assert.Contains("VPN starting through amsterdam.", r.Out);
        // The tunnel in the machine state now uses amsterdam's endpoint.
        var tunnel = pc.Machine["wireguard"]!["tunnels"]!["AlnetoVPN"]!;
        Assert.Equal("127.0.0.1:51820", (string?)tunnel["Peers"]![0]!["Endpoint"]);
    }

    [Fact]
    public void KillSwitchWaitsForDisconnect()
    {
        using var pc = WithServers("amsterdam");
        pc.Answer("y\n", "vpn", "connect");
        // The kill switch cannot be changed while connected; the command exits 1 with this message
        // on the error stream.
        var refused = pc.Run("vpn", "killswitch", "on");
        Assert.Equal((1, "Disconnect the VPN before changing the kill switch."), (refused.Code, refused.Err.Trim()));
        Assert.Contains("VPN disconnected.", pc.Answer("y\n", "vpn", "disconnect").Out);
        // After disconnecting, no service whose name starts with WireGuardTunnel remains.
        Assert.DoesNotContain(pc.Machine["services"]!.AsArray(), s => ((string?)s!["Name"])!.StartsWith("WireGuardTunnel"));
        Assert.Equal(0, pc.Answer("y\n", "vpn", "killswitch", "on").Code);
        var cfg = WireGuardConfigParser.Parse(File.ReadAllText(Path.Combine(pc.Home, "vpn", "AlnetoVPN.conf"))).Config!;
        Assert.True(cfg.KillSwitchOn);
        Assert.Contains("0.0.0.0/0", cfg.Peers[0].AllowedIps);
        Assert.Contains("Kill switch:    on", pc.Run("vpn", "status").Out);
    }
}
