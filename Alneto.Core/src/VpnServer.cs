namespace Alneto.Core;

/// <summary>
/// Resolved metadata for a single VPN endpoint (pure data).
/// </summary>
/// <param name="Host">Hostname of the server.</param>
public sealed record VpnServer(string Name, string Endpoint, string Host, bool IsActive);

/// <summary>
/// One probe row for a server.
/// </summary>
public sealed record VpnSpeedResult(
    VpnServer Server,
    long? Ms,
    int Lost,
    int Tries);
