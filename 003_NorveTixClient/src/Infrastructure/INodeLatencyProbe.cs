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
