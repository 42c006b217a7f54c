/*
 * Tests WifiChecker and UsbScanner on literal input. WifiChecker.Parse reads netsh interface
 * output and judges its connected interface, and Judge gives the risk and reasons from the
 * authentication, the cipher and the network category. UsbScanner is tested on warning files on a
 * drive, on comparing drive lists and on drive-root paths. One test runs UsbWatcher with a lister
 * that fails once, and checks that no drive is reported as inserted.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class UsbWifiRuleTests
{
    /// <summary>
    /// Two interfaces, only the second connected, so Parse must find the connected block rather
    /// than take the first one.
    /// </summary>
    private const string Netsh = """
        There are 2 interfaces on the system:

            Name                   : Wi-Fi 2
            State                  : disconnected

            Name                   : Wi-Fi
            State                  : connected
            SSID                   : CafeNet
            Authentication         : WPA2-Personal
            Cipher                 : CCMP
            Signal                 : 84%
        """;

    [Fact]
    public void ParseReadsTheConnectedInterface()
    {
        // WPA2-Personal with CCMP is Safe even on a Public network.
        WifiStatus s = WifiChecker.Parse(Netsh, "Public");
        Assert.Equal((true, "CafeNet", "84%", WifiRisk.Safe), (s.Connected, s.Ssid, s.Signal, s.Risk));
        // With no connected interface there is nothing to judge, and the risk is Unknown.
        Assert.Equal(WifiRisk.Unknown, WifiChecker.Parse(Netsh.Replace(": connected", ": disconnected"), null).Risk);
    }

    /// <summary>
    /// Traced: an open network or a WEP cipher is Danger, a TKIP cipher or WPA without the 2 is
    /// Caution, WPA2 with CCMP is Safe whatever the category, and blank values are Unknown.
    /// </summary>
    [Theory]
    [InlineData("Open", "None", "Public", WifiRisk.Danger)]
    [InlineData("WPA2-Personal", "WEP", "Public", WifiRisk.Danger)]
    [InlineData("WPA2-Personal", "CCMP", "Private", WifiRisk.Safe)]
    [InlineData("WPA2-Personal", "TKIP", "Public", WifiRisk.Caution)]
    [InlineData("WPA-Personal", "CCMP", "Public", WifiRisk.Caution)]
    [InlineData("", "", null, WifiRisk.Unknown)]
    public void JudgeRatesProtection(string auth, string cipher, string? category, WifiRisk risk)
    {
        var (r, reasons) = WifiChecker.Judge(auth, cipher, category);
        Assert.Equal(risk, r);
        // VPN advice appears exactly when the risk is not Safe.
        Assert.Equal(risk != WifiRisk.Safe, reasons.Any(x => x.Contains("VPN")));
    }

    /// <summary>
    /// Advice about the category is given only when an open network is marked Private.
    /// </summary>
    [Theory]
    [InlineData("Private", true)]
    [InlineData("Public", false)]
    public void OpenPrivateNetworkGetsTheCategoryAdvice(string category, bool advised) =>
        Assert.Equal(advised, WifiChecker.Judge("Open", "None", category).Reasons.Any(x => x.Contains("Private")));

    [Fact]
    public void CheckForTricksFindsAutorunAndShortcutBesideHiddenFolder()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        // An empty drive gives no warnings.
        Assert.Empty(UsbScanner.CheckForTricks(root));
        File.WriteAllText(Path.Combine(root, "autorun.inf"), "[autorun]\nopen=x.exe");
        // On this OS a leading dot is what makes a folder hidden.
        Directory.CreateDirectory(Path.Combine(root, ".Photos"));
        File.WriteAllText(Path.Combine(root, ".Photos.lnk"), "");
        // Music.lnk has no hidden folder of the same name, so it is not flagged, which leaves two
        // warnings in order: autorun first, then the shortcut.
        File.WriteAllText(Path.Combine(root, "Music.lnk"), "");
        IReadOnlyList<string> w = UsbScanner.CheckForTricks(root);
        Assert.Equal(2, w.Count);
        Assert.Contains("autorun.inf", w[0]);
        Assert.Contains("'.Photos.lnk'", w[1]);
        // A missing folder gives an empty list rather than an exception.
        Assert.Empty(UsbScanner.CheckForTricks(Path.Combine(root, "missing")));
    }

    [Fact]
    public void NewDrivesAreThoseNotSeenBefore()
    {
        RemovableDrive e = new(@"E:\", "STICK", 1), f = new(@"F:\", "", 2);
        // e:\ matches E:\ although the letter case differs, so only F is new.
        Assert.Equal([f], UsbScanner.NewDrives([e], [new(@"e:\", "STICK", 1), f]));
    }

    /// <summary>
    /// Counts calls and passes the call number to list, so a test can make one chosen call fail.
    /// </summary>
    private sealed class Lister(Func<int, IReadOnlyList<RemovableDrive>> list) : IDriveLister
    {
        public int Calls;
        public IReadOnlyList<RemovableDrive> List() => list(++Calls);
    }

    [Fact]
    public void WatcherKeepsItsDrivesThroughAFailedListing()
    {
        RemovableDrive e = new(@"E:\", "STICK", 1);
        // The second listing throws IOException, and every other listing returns E.
        var lister = new Lister(n => n == 2 ? throw new IOException("drive busy") : new[] { e });
        var inserted = new List<RemovableDrive>();
        var audit = new AuditLog(Path.Combine(Directory.CreateTempSubdirectory().FullName, "audit.jsonl"));
        // Polls every 10 ms and adds each reported insertion to inserted. The using disposes the
        // watcher once more than three listings have run, or after 10 seconds.
        using (new UsbWatcher(new UsbScanner(new PowerShellRunner(), audit, lister), inserted.Add, _ => { }, TimeSpan.FromMilliseconds(10)))
            SpinWait.SpinUntil(() => lister.Calls > 3, 10_000);
        // E is on the first listing and on the ones after the failure, so keeping the known drives
        // through the failed call means E is never reported as newly inserted.
        Assert.Empty(inserted);
    }

    /// <summary>
    /// Only a letter, a colon and a backslash are accepted: "E:" lacks the backslash, "E:\x" names
    /// a folder, "1:" is not a letter and a UNC path is refused.
    /// </summary>
    [Theory]
    [InlineData(@"E:\", true)]
    [InlineData(@"E:", false)]
    [InlineData(@"E:\x", false)]
    [InlineData(@"1:\", false)]
    [InlineData(@"\\s\", false)]
    public void IsDriveRootAcceptsOnlyADriveLetterRoot(string root, bool ok) => Assert.Equal(ok, UsbScanner.IsDriveRoot(root));
}
