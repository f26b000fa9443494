/*
 * Asynchronous, cancellable contract for starting the DNS broker if needed, and stopping it.
 */
namespace NorveTix.Client.Infrastructure;

internal interface IDnsBrokerLauncher
{
    Task EnsureRunningAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
