/*
 * Judges how safe the current Wi-Fi connection is. Check runs a single PowerShell script through
 * IShellRunner. The script prints the netsh interface report, then a marker line, then the network
 * category of the first connection profile whose alias looks like Wi-Fi. Check splits the output
 * at the marker, passes both halves to Parse, writes a wifi.check audit entry and returns the
 * status. Parse finds the connected interface section and passes its authentication and cipher to
 * Judge, which maps them to a WifiRisk and plain-language reasons. Parse and Judge are static and
 * use only their arguments, so they also work on captured text.
 */
using System.Net.NetworkInformation;

namespace Alneto.Core;

/// <summary>
/// Reads how the current Wi-Fi network is protected (<c>netsh wlan show
/// interfaces</c>) and turns it into plain advice. WPA2/WPA3 with a modern
/// cipher is fine; an open network or the old WEP cannot be called safe, and
/// that is when a VPN pays for itself.
/// </summary>
public sealed class WifiChecker(IShellRunner shell, AuditLog audit)
{
    public WifiStatus Check()
    {
        // One round trip: the interface facts, then the network category
        // right after a marker line, so the two readings cannot drift.
        var pieces =
            (shell.RunPowerShell(
                "netsh.exe wlan show interfaces; '----ALNETO----';"
                + " Get-NetConnectionProfile -ErrorAction SilentlyContinue"
                + " | Where-Object { $_.InterfaceAlias -like '*Wi*Fi*'"
                + " -or $_.InterfaceAlias -like '*WLAN*'"
                + " -or $_.InterfaceAlias -like '*Wireless*' }"
                + " | Select-Object -First 1 -ExpandProperty NetworkCategory")
             .StdOut ?? "").Split("----ALNETO----", 2);
        // Splitting with a count of 2 keeps everything after the first marker in pieces[1]. If
        // StdOut is null or has no marker, only pieces[0] exists and the category is empty.
        var category = pieces.Length > 1 ? pieces[1].Trim() : "";
        // An empty category is passed as null, so Judge's Private check cannot match it.
        var status = Parse(pieces[0], category.Length == 0 ? null : category);
        // The outcome is the risk name, such as Danger, and the details carry only authentication
        // and cipher; the SSID is not written.
        audit.Write("wifi.check", status.Risk.ToString(), new()
            { ["auth"] = status.Authentication, ["cipher"] = status.Cipher });
        return status;
    }

    public static WifiStatus Parse(string netsh, string? category)
    {
        // netsh lists one section per wireless interface, each starting with
        // Name, so the first section can be a disabled adapter. Read every
        // section and keep the one that is actually connected.
        var sections = new List<Dictionary<string, string>>();
        Dictionary<string, string>? current = null;
        foreach (var line in netsh.Replace("\r\n", "\n").Split('\n'))
        {
            var colon = line.IndexOf(':');
            // Skips lines with no colon and lines that start with one. The split is at the first
            // colon, so a value that contains colons keeps them.
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            var val = line[(colon + 1)..].Trim();
            // Each Name line opens a new section. Lines before the first Name are dropped, because
            // current is still null.
            if (key.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                current = new(StringComparer.OrdinalIgnoreCase);
                sections.Add(current);
            }
            // Within a section the first value for a key wins, and a repeated key is ignored.
            if (current is not null && !current.ContainsKey(key))
                current[key] = val;
        }
        // State must equal "connected" exactly, ignoring case, so "disconnected" does not match.
        // When several sections are connected, the first one is used.
        var wifi = sections.FirstOrDefault(b =>
            b.TryGetValue("State", out var st)
            && st.Equals("connected", StringComparison.OrdinalIgnoreCase));
        string Get(string k) => wifi is not null && wifi.TryGetValue(k, out var v) ? v : "";

        // Connected is false and the risk is Unknown. The reason tells apart netsh reporting no
        // sections at all from reporting sections with none connected.
        if (wifi is null)
            return new WifiStatus(false, null, "", "", null, category,
                WifiRisk.Unknown,
                [sections.Count == 0
                    ? "This PC has no Wi-Fi, or Windows did not report it."
                    : "Not connected to Wi-Fi (a cable or no network)."]);

        var auth = Get("Authentication");
        var cipher = Get("Cipher");
        var (risk, reasons) = Judge(auth, cipher, category);
        // An empty Signal becomes null.
        return new WifiStatus(true,
            Get("SSID"), auth, cipher, Get("Signal") is { Length: > 0 } s ? s : null,
            category, risk, reasons);
    }

    public static (WifiRisk Risk, IReadOnlyList<string> Reasons) Judge(
        string auth, string cipher, string? category)
    {
        var reasons = new List<string>();
        // The comparisons use upper-cased copies, but the reason texts quote auth and cipher as
        // reported.
        var a = auth.ToUpperInvariant();
        var c = cipher.ToUpperInvariant();
        WifiRisk risk;

        // The order of the branches decides the result. For example, auth "Open" with cipher "WEP"
        // reaches the WEP branch first and gets the WEP reason, not the open-network one.
        if (a.Length == 0)
        {
            risk = WifiRisk.Unknown;
            reasons.Add("Windows did not say how this network is protected.");
        }
        else if (c.Contains("WEP"))
        {
            risk = WifiRisk.Danger;
            reasons.Add("This network uses WEP, an old kind of Wi-Fi password that can be broken in minutes.");
        }
        else if (a.StartsWith("OPEN") || c is "NONE" or "")
        {
            risk = WifiRisk.Danger;
            reasons.Add("This is an open network with no Wi-Fi password: people nearby can see traffic that is not encrypted by the website or app itself.");
        }
        else if (a.StartsWith("WPA3") || a.StartsWith("WPA2"))
        {
            // For example, WPA2-Personal with TKIP gives Caution, and with CCMP gives Safe.
            if (c.Contains("TKIP"))
            {
                risk = WifiRisk.Caution;
                reasons.Add("The password type is fine, but the network uses TKIP encryption, which is outdated.");
            }
            else
            {
                risk = WifiRisk.Safe;
                reasons.Add($"Protected with {auth} and {cipher} encryption.");
            }
        }
        else if (a.StartsWith("WPA"))
        {
            risk = WifiRisk.Caution;
            reasons.Add("This network uses the first version of WPA, which is outdated and weaker than WPA2 or WPA3.");
        }
        else
        {
            risk = WifiRisk.Unknown;
            reasons.Add($"ALNETO does not recognise this protection type ({auth}).");
        }

        // Added only for Danger. An open or WEP network that Windows marks Private gets a second
        // reason.
        if (risk == WifiRisk.Danger && string.Equals(category, "Private", StringComparison.OrdinalIgnoreCase))
            reasons.Add("Windows treats this network as Private (trusted), so other devices on it can find your PC. For a cafe or hotel network, set it to Public in Settings > Network & internet > Wi-Fi.");

        // Added for every result except Safe, Unknown included. An open network marked Private
        // therefore ends with three reasons.
        if (risk != WifiRisk.Safe)
            reasons.Add("Turning the VPN on encrypts everything you send, whatever the network.");

        return (risk, reasons);
    }
}
