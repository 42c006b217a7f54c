/*
 * Turns the text of a WireGuard or AmneziaWG tunnel file into a VpnParseResult in one pass over
 * its lines, collecting every problem as a line-numbered message instead of stopping at the first.
 * Section headers switch the current section. Each [Peer] is gathered in a case-insensitive
 * dictionary plus a shared AllowedIPs list, and EndPeer flushes it when the next header or the end
 * of the text arrives. Interface values go straight into the address and DNS lists. After the
 * pass, whole-file checks run (one [Interface], its PrivateKey, at least one peer), and any error
 * at all makes the result fail with no config.
 */
using System.Net;

namespace Alneto.Core;

/// <summary>
/// Reads a WireGuard or AmneziaWG .conf into a <see cref="WireGuardConfig"/>. A file it
/// can't use gives Ok=false and the reasons, one per problem (never an exception).
/// Only whether a peer has a pre-shared key is kept, never the key.
/// </summary>
public static class WireGuardConfigParser
{
    /// <summary>Interface keys a tunnel may carry besides Address and DNS (AmneziaWG adds Jc … H4).</summary>
    private static readonly HashSet<string> OtherInterfaceKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "PrivateKey", "ListenPort", "MTU", "Table", "FwMark", "PreUp", "PostUp", "PreDown", "PostDown",
        "Jc", "Jmin", "Jmax", "S1", "S2", "H1", "H2", "H3", "H4",
    };

    public static VpnParseResult Parse(string text)
    {
        var errors = new List<string>();
        var addresses = new List<string>();
        var dns = new List<string>();
        var peers = new List<WireGuardPeer>();
        // Counted rather than flagged, so the final check can tell a missing [Interface] from a
        // second one.
        int interfaces = 0;
        bool privateKey = false;
        // Lower-cased name of the current section; it stays null until the first header, and any
        // key seen before then is rejected.
        string? section = null;
        Dictionary<string, string>? peer = null;
        // Reused for every peer: EndPeer copies it with ToList before clearing it, so each
        // WireGuardPeer keeps its own list.
        var allowed = new List<string>();

        void EndPeer()
        {
            // Nothing is pending when the previous section was not a [Peer], for example at the
            // first header or right after [Interface].
            if (peer == null) return;
            // peers.Count + 1 is the 1-based number of this peer, so a second [Peer] without
            // PublicKey is reported as "Server (peer) 2". The peer is still added, with an empty
            // key, so the numbers of later peers stay right.
            if (!peer.TryGetValue("PublicKey", out string? pub)) errors.Add($"Server (peer) {peers.Count + 1} has no PublicKey.");
            peers.Add(new WireGuardPeer(pub ?? "", peer.GetValueOrDefault("Endpoint"), allowed.ToList(), peer.ContainsKey("PresharedKey")));
            peer = null;
            allowed.Clear();
        }

        // Splitting only on '\n' still handles CRLF files, because Trim below removes the trailing
        // '\r'. i + 1 gives 1-based line numbers that also count blank and comment lines.
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            int hash = line.IndexOf('#');
            // Everything from the first '#' on is dropped before trimming, so a line holding only
            // a comment becomes empty and is skipped.
            if (hash >= 0) line = line[..hash];
            line = line.Trim();
            if (line.Length == 0) continue;
            string at = $"Line {i + 1}: ";
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Each header closes the peer being read, whatever the new section is.
                EndPeer();
                // '[ Peer ]' and '[PEER]' both become 'peer'. An unknown name still becomes the
                // current section, so its keys match neither branch below and add no further
                // errors.
                section = line[1..^1].Trim().ToLowerInvariant();
                if (section == "interface") interfaces++;
                else if (section == "peer") peer = new(StringComparer.OrdinalIgnoreCase);
                else errors.Add(at + $"unknown section [{line[1..^1]}].");
                continue;
            }
            int eq = line.IndexOf('=');
            // eq <= 0 rejects lines with no '=' and lines that start with one. Splitting at the
            // first '=' keeps base64 padding in the value: 'PublicKey = abc…=' gives key
            // 'PublicKey' and value 'abc…='.
            if (eq <= 0) { errors.Add(at + "expected 'Key = Value'."); continue; }
            string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
            if (section == null) { errors.Add(at + $"'{key}' is outside any [Interface] or [Peer] section."); continue; }
            if (section == "interface")
            {
                // Several Address lines, or comma lists, all add to the same list. DNS entries are
                // taken as they are, so their empty error text is never used.
                if (key.Equals("Address", StringComparison.OrdinalIgnoreCase)) AddList(value, addresses, IsCidr, at + "not an IP address", errors);
                else if (key.Equals("DNS", StringComparison.OrdinalIgnoreCase)) AddList(value, dns, _ => true, "", errors);
                else if (key.Equals("PrivateKey", StringComparison.OrdinalIgnoreCase))
                {
                    // Recorded even when the value is not a valid key, so a bad key gives one
                    // error and not also the missing-PrivateKey one.
                    privateKey = true;
                    if (!IsKey(value)) errors.Add(at + "PrivateKey is not a WireGuard key.");
                }
                else if (!OtherInterfaceKeys.Contains(key)) errors.Add(at + $"unknown key '{key}' in [Interface].");
            }
            else if (peer != null)
            {
                if (key.Equals("AllowedIPs", StringComparison.OrdinalIgnoreCase)) AddList(value, allowed, IsCidr, at + "not an address range", errors);
                else if (key.Equals("PublicKey", StringComparison.OrdinalIgnoreCase) || key.Equals("PresharedKey", StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsKey(value)) errors.Add(at + $"{key} is not a WireGuard key.");
                    // Stored even when invalid, because the error alone makes the parse fail. A
                    // second PublicKey line in the same peer replaces the first.
                    peer[key] = value;
                }
                else if (key.Equals("Endpoint", StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsEndpoint(value)) errors.Add(at + $"Endpoint '{value}' is not host:port.");
                    peer["Endpoint"] = value;
                }
                else if (!key.Equals("PersistentKeepalive", StringComparison.OrdinalIgnoreCase)) errors.Add(at + $"unknown key '{key}' in [Peer].");
            }
        }
        EndPeer();

        // The PrivateKey check runs only when there is exactly one [Interface]; with none or
        // several, only the section count is reported.
        if (interfaces != 1) errors.Add(interfaces == 0 ? "There is no [Interface] section." : "There is more than one [Interface] section.");
        else if (!privateKey) errors.Add("The [Interface] section has no PrivateKey.");
        if (peers.Count == 0) errors.Add("There is no [Peer] (server) section.");
        // Any error from any line fails the whole file, and no config is returned.
        if (errors.Count > 0) return new VpnParseResult(false, null, errors);
        return new VpnParseResult(true, new WireGuardConfig { Addresses = addresses, Dns = dns, Peers = peers, RawText = text }, errors);
    }

    private static void AddList(string value, List<string> into, Func<string, bool> valid, string error, List<string> errors)
    {
        foreach (string item in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (valid(item)) into.Add(item);
            else errors.Add($"{error}: '{item}'.");
        }
    }

    /// <summary>A base64 32-byte Curve25519 key, as wg genkey prints it.</summary>
    private static bool IsKey(string s)
    {
        // 44 base64 characters decode to at most 33 bytes, hence the 33-byte buffer; with one '='
        // of padding they give 32. A 44-character string without padding decodes to 33 bytes and
        // is refused by n == 32, whereas a smaller buffer would instead make TryFromBase64String
        // fail.
        Span<byte> bytes = stackalloc byte[33];
        return s.Length == 44 && Convert.TryFromBase64String(s, bytes, out int n) && n == 32;
    }

    /// <summary>An address with an optional /prefix that fits its family.</summary>
    private static bool IsCidr(string s)
    {
        string[] parts = s.Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out IPAddress? ip)) return false;
        int max = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
        return parts.Length == 1 || (int.TryParse(parts[1], out int p) && p >= 0 && p <= max);
    }

    /// <summary>host:port or [IPv6]:port.</summary>
    private static bool IsEndpoint(string s)
    {
        // The last ':' splits off the port, so '[fd00::1]:51820' gives host '[fd00::1]'. A colon
        // at index 0 means an empty host, and port 0 or any port above 65535 fails the ushort
        // check.
        int colon = s.LastIndexOf(':');
        if (colon <= 0 || !ushort.TryParse(s[(colon + 1)..], out ushort port) || port == 0) return false;
        string host = s[..colon];
        if (host.StartsWith('[')) return host.EndsWith(']') && IPAddress.TryParse(host[1..^1], out _);
        // A host that still contains ':' must be IPv6 without brackets, such as 'fd00::1:51820',
        // which is refused because the port cannot be told apart from the address.
        return !host.Contains(':') && Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }
}
