namespace Alneto.Core;

/// <summary>
/// One WireGuard or AmneziaWG peer. AllowedIps is what routes through the tunnel.
/// The endpoint can be null; only whether a pre-shared key is present is kept, never
/// the key itself.
/// </summary>
public sealed record WireGuardPeer(
    string PublicKey,
    string? Endpoint,
    IReadOnlyList<string> AllowedIps,
    bool HasPresharedKey);

/// <summary>
/// A parsed WireGuard/AmneziaWG .conf. RawText is the file's text. The kill switch is
/// what the file itself says it is: one peer whose AllowedIps include the default route.
/// </summary>
public sealed class WireGuardConfig
{
    public required IReadOnlyList<string> Addresses { get; init; }
    public required IReadOnlyList<string> Dns { get; init; }
    public required IReadOnlyList<WireGuardPeer> Peers { get; init; }
    public required string RawText { get; init; }

    /// <summary>True if any peer's AllowedIps route all IPv4 traffic.</summary>
    public bool RoutesAllTraffic => Peers.Any(p => VpnRouting.CoversAllIpv4(p.AllowedIps));

    /// <summary>
    /// True when the file is the kill-switch layout: exactly one peer, and its AllowedIps
    /// include a default route.
    /// </summary>
    public bool KillSwitchOn => Peers.Count == 1 && Peers[0].AllowedIps.Any(a => a is "0.0.0.0/0" or "::/0");

    /// <summary>The endpoints, for a one-line summary.</summary>
    public string Endpoints => string.Join(", ", Peers.Select(p => p.Endpoint ?? "(none)"));

    public override string ToString() =>
        $"WireGuard config: {Peers.Count} server(s) [{Endpoints}], kill switch {(KillSwitchOn ? "on" : "off")}";
}

/// <summary>Outcome of a VPN action, with a line for the user.</summary>
public sealed record VpnResult(bool Ok, string Message);

/// <summary>The tunnel's state as Windows and WireGuard report it.</summary>
public sealed record VpnStatus(
    VpnState State,
    string? Tunnel,
    string? Endpoint,
    DateTimeOffset? LastHandshake,
    long ReceivedBytes,
    long SentBytes,
    bool KillSwitch,
    string Message);

/// <summary>A parsed .conf, or the reasons it can't be used.</summary>
public sealed record VpnParseResult(bool Ok, WireGuardConfig? Config, IReadOnlyList<string> Errors);
