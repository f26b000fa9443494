using System.Net.NetworkInformation;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// One ICMP echo: under 100 ms is Good, under 250 ms Fair, slower Poor; no reply is Unavailable.
/// </summary>
internal sealed class IcmpNodeLatencyProbe : INodeLatencyProbe
{
    public async Task<NodeLatencyProbeResult> ProbeAsync(string host, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            using var ping = new Ping();
            // The timeout bounds the wait for a reply. A timed-out echo comes back as a
            // non-success status, not as an exception.
            var reply = await ping.SendPingAsync(host, timeout, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (reply.Status != IPStatus.Success) return new NodeLatencyProbeResult(NodeLatencyLevel.Unavailable, null);
            var roundTrip = TimeSpan.FromMilliseconds(reply.RoundtripTime);
            // RoundtripTime is in whole milliseconds, so 99 is Good, exactly 100 is Fair, and 250
            // or more is Poor.
            return new NodeLatencyProbeResult(reply.RoundtripTime switch { < 100 => NodeLatencyLevel.Good, < 250 => NodeLatencyLevel.Fair, _ => NodeLatencyLevel.Poor }, roundTrip);
        }
        catch (PingException)
        {
            // A host that cannot be resolved, or a send that fails, surfaces as PingException and
            // is reported the same as no reply.
            return new NodeLatencyProbeResult(NodeLatencyLevel.Unavailable, null);
        }
    }
}
