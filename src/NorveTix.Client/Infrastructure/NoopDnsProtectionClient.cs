/*
 * Implements every DNS protection command as a task that is already complete and does nothing,
 * ignoring session ids, SOCKS endpoints, remote DNS values and cancellation tokens.
 */
using System.Threading;
using System.Threading.Tasks;
using NorveTix.Core.Dns;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// Holds no state, so calls succeed in any order, when repeated, or with a token that is already
/// cancelled.
/// </summary>
internal sealed class NoopDnsProtectionClient : IDnsProtectionClient
{
    /// <summary>
    /// Nothing is validated: a null host or a zero port completes just like valid values.
    /// </summary>
    public Task ActivateAsync(string sessionId, string socksHost, int socksPort, string remoteDns, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task RenewLeaseAsync(string sessionId, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task PauseForSwitchAsync(string sessionId, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task UpdateUpstreamAsync(string sessionId, string socksHost, int socksPort, string remoteDns, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task DeactivateAsync(string sessionId, CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// Recovery and broker shutdown have nothing to release here, so they also complete at once.
    /// </summary>
    public Task RecoverOrphanedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ShutdownBrokerAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// Status reports success with protection inactive, so callers never see this client as failing
    /// or as protecting.
    /// </summary>
    public Task<DnsProtectionCommandResponse> GetStatusAsync(CancellationToken cancellationToken) => Task.FromResult(new DnsProtectionCommandResponse(true, false, null, null));
}
