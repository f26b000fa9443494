/*
 * Declares a DNS relay's lifecycle: start from a protection request, probe, pause, update upstream
 * settings and stop.
 */
namespace NorveTix.Core.Dns;

public interface IDnsRelayRuntime
{
    Task StartAsync(DnsProtectionRequest request, CancellationToken cancellationToken);

    Task ProbeAsync(CancellationToken cancellationToken);

    Task PauseAsync(CancellationToken cancellationToken);

    Task UpdateUpstreamAsync(DnsProtectionRequest request, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
