/*
 * Asynchronous, cancellable contract for DNS protection. Most operations are keyed by a session
 * id, while orphan recovery, broker shutdown and status queries take none.
 */
using NorveTix.Core.Dns;

namespace NorveTix.Client.Infrastructure;

public interface IDnsProtectionClient
{
    Task ActivateAsync(string sessionId, string socksHost, int socksPort, string remoteDns, CancellationToken cancellationToken);
    Task RenewLeaseAsync(string sessionId, CancellationToken cancellationToken);
    Task PauseForSwitchAsync(string sessionId, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the same SOCKS host, port and remote DNS values as ActivateAsync.
    /// </summary>
    Task UpdateUpstreamAsync(string sessionId, string socksHost, int socksPort, string remoteDns, CancellationToken cancellationToken);
    Task DeactivateAsync(string sessionId, CancellationToken cancellationToken);
    Task RecoverOrphanedAsync(CancellationToken cancellationToken);
    Task ShutdownBrokerAsync(CancellationToken cancellationToken);
    Task<DnsProtectionCommandResponse> GetStatusAsync(CancellationToken cancellationToken);
}
