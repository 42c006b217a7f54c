/*
 * Tests the pure VPN helpers on config text built by Conf. WireGuardConfigParser.Parse returns Ok,
 * Config and Errors instead of throwing. VpnRouting works on a parsed config, and SetKillSwitch
 * rewrites only the AllowedIPs line. VpnManager.ParseStatus turns service state, handshake times
 * and transfer counts into a VpnState, given a fixed current time.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class VpnRuleTests
{
    /// <summary>
    /// Key and Pub are fixed strings the parser accepts as WireGuard keys; Key is used as both the
    /// private key and the preshared key.
    /// </summary>
    private const string Key = "zq1ffkgFn/jQXF9orXV5mln1PszOOKrj1ENJYlCtBTc=";
    private const string Pub = "sOrteOhJy4fq31qKcaOIZRKGefqJBr4XRd9ZU1jkOeE=";

    /// <summary>
    /// Writes CRLF lines, an extra Jc line and a comment inside [Peer]; allowed fills AllowedIPs,
    /// and extraPeer is appended after it.
    /// </summary>
    private static string Conf(string allowed = "0.0.0.0/0, ::/0", string extraPeer = "") =>
        $"[Interface]\r\nPrivateKey = {Key}\r\nAddress = 10.8.0.2/24, fd00::2/64\r\nDNS = 10.8.0.1\r\nJc = 4\r\n\r\n" +
        $"[Peer]\r\n# home server\r\nPublicKey = {Pub}\r\nPresharedKey = {Key}\r\nEndpoint = vpn.example.net:51820\r\nAllowedIPs = {allowed}\r\n{extraPeer}";

    [Fact]
    public void ParsesInterfaceAndPeerKeepingOnlyThatAPresharedKeyExists()
    {
        // The Jc line and the comment do not stop the parse from succeeding.
        VpnParseResult r = WireGuardConfigParser.Parse(Conf());
        Assert.True(r.Ok, string.Join("; ", r.Errors));
        Assert.Equal(["10.8.0.2/24", "fd00::2/64"], r.Config!.Addresses);
        Assert.Equal(["10.8.0.1"], r.Config.Dns);
        WireGuardPeer p = Assert.Single(r.Config.Peers);
        // The preshared key is kept only as the HasPresharedKey flag.
        Assert.Equal((Pub, "vpn.example.net:51820", true), (p.PublicKey, p.Endpoint, p.HasPresharedKey));
        Assert.Equal(["0.0.0.0/0", "::/0"], p.AllowedIps);
        Assert.True(r.Config.KillSwitchOn);
    }

    [Theory]
    [InlineData("", "no [Interface]")]
    [InlineData("[Interface]\nAddress = 10.0.0.2/32\n[Peer]\nPublicKey = " + Pub + "\nAllowedIPs = 0.0.0.0/0", "no PrivateKey")]
    [InlineData("[Interface]\nPrivateKey = " + Key + "\n", "no [Peer]")]
    [InlineData("[Interface]\nPrivateKey = " + Key + "\n[Peer]\nAllowedIPs = 0.0.0.0/0", "has no PublicKey")]
    [InlineData("[Interface]\nPrivateKey = " + Key + "\n[Peer]\nPublicKey = " + Pub + "\nEndpoint = vpn.example.net", "not host:port")]
    [InlineData("[Interface]\nPrivateKey = " + Key + "\n[Peer]\nPublicKey = short\nAllowedIPs = 0.0.0.0/0", "PublicKey is not a WireGuard key")]
    [InlineData("[Interface]\nPrivateKey = " + Key + "\n[Peer]\nPublicKey = " + Pub + "\nAllowedIPs = 10.0.0.0/33", "not an address range")]
    [InlineData("<html>not a config</html>\n[Interface]\nPrivateKey = " + Key + "\n[Peer]\nPublicKey = " + Pub, "Line 1: expected")]
    public void UnusableFilesGiveErrorsNotExceptions(string text, string error)
    {
        VpnParseResult r = WireGuardConfigParser.Parse(text);
        Assert.False(r.Ok);
        Assert.Null(r.Config);
        Assert.Contains(r.Errors, e => e.Contains(error, StringComparison.OrdinalIgnoreCase));
    }

    [Theory]
    [InlineData("0.0.0.0/0", true)]
    [InlineData("0.0.0.0/1, 128.0.0.0/1", true)]
    [InlineData("0.0.0.0/1", false)]
    [InlineData("10.0.0.0/8, ::/0", false)]
    public void CoversAllIpv4(string allowed, bool all) =>
        Assert.Equal(all, VpnRouting.CoversAllIpv4(allowed.Split(", ")));

    [Theory]
    [InlineData("0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1, 10.9.0.0/16", true, "AllowedIPs = 0.0.0.0/0, ::/0, 10.9.0.0/16\r")]
    [InlineData("0.0.0.0/0, ::/0", false, "AllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1\r")]
    public void SetKillSwitchRewritesOnlyThePeersRoutes(string allowed, bool on, string line)
    {
        WireGuardConfig cfg = WireGuardConfigParser.Parse(Conf(allowed)).Config!;
        string text = VpnRouting.SetKillSwitch(cfg, on);
        // Every line except AllowedIPs comes back unchanged.
        Assert.Equal(Conf(allowed).Split('\n').Select(l => l.StartsWith("AllowedIPs") ? line : l), text.Split('\n'));
        WireGuardConfig again = WireGuardConfigParser.Parse(text).Config!;
        Assert.Equal(on, again.KillSwitchOn);
        // Both settings still route all traffic; only the way the ranges are written differs.
        Assert.True(again.RoutesAllTraffic);
    }

    /// <summary>
    /// Turning the kill switch on is refused when the routes do not cover everything, or when there
    /// is more than one peer.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.0/8", "")]
    [InlineData("0.0.0.0/0", "[Peer]\nPublicKey = " + Pub + "\nAllowedIPs = 10.0.0.0/8\n")]
    public void SetKillSwitchRefusesSplitTunnelsAndSeveralPeers(string allowed, string extraPeer) =>
        Assert.Throws<InvalidOperationException>(() =>
            VpnRouting.SetKillSwitch(WireGuardConfigParser.Parse(Conf(allowed, extraPeer)).Config!, true));

    /// <summary>
    /// Traced with the time at 2000: no service is Disconnected, StartPending is Connecting and
    /// Stopped is Error. A handshake of 0 means none, a handshake at 1000 is 1000 s old and not
    /// fresh, and one at 1900 is 100 s old, which gives Connected. Received bytes add up the second
    /// column, 5 + 10 = 15, and are counted even while Connecting.
    /// </summary>
    [Theory]
    [InlineData("{\"service\":null,\"handshakes\":\"\",\"transfer\":\"\"}", VpnState.Disconnected, 0)]
    [InlineData("{\"service\":\"StartPending\",\"handshakes\":\"\",\"transfer\":\"\"}", VpnState.Connecting, 0)]
    [InlineData("{\"service\":\"Stopped\",\"handshakes\":\"\",\"transfer\":\"\"}", VpnState.Error, 0)]
    [InlineData("{\"service\":\"Running\",\"handshakes\":\"k\\t0\",\"transfer\":\"k\\t0\\t0\"}", VpnState.Connecting, 0)]
    [InlineData("{\"service\":\"Running\",\"handshakes\":\"k\\t1000\",\"transfer\":\"k\\t5\\t7\"}", VpnState.Connecting, 5)]
    [InlineData("{\"service\":\"Running\",\"handshakes\":\"k\\t1900\\nj\\t1000\",\"transfer\":\"k\\t5\\t7\\nj\\t10\\t1\"}", VpnState.Connected, 15)]
    public void ParseStatusNeedsAFreshHandshakeToBeConnected(string json, VpnState state, long received)
    {
        VpnStatus s = VpnManager.ParseStatus(json, "vpn.example.net:51820", false, DateTimeOffset.FromUnixTimeSeconds(2000));
        Assert.Equal((state, received), (s.State, s.ReceivedBytes));
    }

    /// <summary>
    /// Only a trailing .conf is removed; the other dots in the name stay.
    /// </summary>
    [Theory]
    [InlineData("ch.zurich.conf")]
    [InlineData("ch.zurich")]
    public void ServerNamesKeepTheirDotsAndLoseOnlyConf(string file) =>
        Assert.Equal("ch.zurich", VpnManager.ServerNameFor(file));
}
