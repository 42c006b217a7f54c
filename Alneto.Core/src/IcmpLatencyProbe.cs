namespace Alneto.Core;

using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// ICMP probe — single ping per call with a 1500 ms timeout.
/// </summary>
public sealed class IcmpLatencyProbe : ILatencyProbe
{
    /// <summary>
/// Performs an ICMP echo probe; <see langword="null"/> when the ping did not succeed.
/// </summary>
public long? PingMs(string host)
    {
        try
        {
            using var p = new Ping();
            PingReply r = p.Send(host, 1500);
            return r.Status is not IPStatus.Success ? null : Math.Max(1L, r.RoundtripTime);
        }
        catch (Exception ex) when (ex is PingException or SocketException or InvalidOperationException)
        {
            return null;
        }
    }
}
