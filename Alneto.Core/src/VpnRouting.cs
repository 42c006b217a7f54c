namespace Alneto.Core;

/// <summary>
/// What a config's AllowedIPs route, and the kill-switch rewrite. WireGuard for Windows
/// blocks traffic outside the tunnel exactly when a single peer has a /0 route; the split
/// pair (0.0.0.0/1 + 128.0.0.0/1, ::/1 + 8000::/1) sends the same traffic without it.
/// </summary>
public static class VpnRouting
{
    private static readonly string[] SplitV4 = ["0.0.0.0/1", "128.0.0.0/1"];
    private static readonly string[] SplitV6 = ["::/1", "8000::/1"];

    /// <summary>True if the AllowedIPs route all IPv4 traffic (the default route or the split pair).</summary>
    public static bool CoversAllIpv4(IReadOnlyList<string> allowedIps)
    {
        var set = allowedIps.Select(a => a.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return set.Contains("0.0.0.0/0") || SplitV4.All(set.Contains);
    }

    /// <summary>
    /// The config's text with its single peer's AllowedIPs on the default route (on) or the
    /// split pair (off); everything else in the file is kept as it was.
    /// </summary>
    /// <exception cref="InvalidOperationException">More than one peer, or the peer does not route all traffic.</exception>
    public static string SetKillSwitch(WireGuardConfig config, bool on)
    {
        if (config.Peers.Count != 1)
            throw new InvalidOperationException("The kill switch needs a config with exactly one server (peer); this one has " + config.Peers.Count + ".");
        IReadOnlyList<string> ips = config.Peers[0].AllowedIps;
        if (!CoversAllIpv4(ips))
            throw new InvalidOperationException("This config only sends some addresses through the VPN, so a kill switch would cut off everything else.");

        var routes = new List<string>();
        foreach (string ip in ips)
        {
            if (on && SplitV4.Contains(ip)) Add(routes, "0.0.0.0/0");
            else if (on && SplitV6.Contains(ip) && SplitV6.All(ips.Contains)) Add(routes, "::/0");
            else if (!on && ip == "0.0.0.0/0") routes.AddRange(SplitV4);
            else if (!on && ip == "::/0") routes.AddRange(SplitV6);
            else Add(routes, ip);
        }

        string[] lines = config.RawText.Split('\n');
        var output = new List<string>();
        bool inPeer = false, written = false;
        foreach (string line in lines)
        {
            string t = line.Trim();
            if (t.StartsWith('[')) inPeer = t.Equals("[Peer]", StringComparison.OrdinalIgnoreCase);
            int eq = t.IndexOf('=');
            if (inPeer && eq > 0 && t[..eq].Trim().Equals("AllowedIPs", StringComparison.OrdinalIgnoreCase))
            {
                if (!written) output.Add("AllowedIPs = " + string.Join(", ", routes) + (line.EndsWith('\r') ? "\r" : ""));
                written = true;
                continue;
            }
            output.Add(line);
        }
        return string.Join('\n', output);
    }

    private static void Add(List<string> routes, string ip)
    {
        if (!routes.Contains(ip)) routes.Add(ip);
    }
}
