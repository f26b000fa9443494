namespace NorveTix.Client.Infrastructure;

public interface INodeLatencyProbe
{
    /// <summary>
    /// Probes a single host and gives up once the timeout passes.
    /// </summary>
    Task<NodeLatencyProbeResult> ProbeAsync(string host, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// Unavailable grades a host that gave no usable latency result.
/// </summary>
public enum NodeLatencyLevel
{
    Unavailable,
    Good,
    Fair,
    Poor
}

/// <summary>
/// RoundTrip is null when the host did not answer in time.
/// </summary>
public sealed record NodeLatencyProbeResult(NodeLatencyLevel Level, TimeSpan? RoundTrip);
