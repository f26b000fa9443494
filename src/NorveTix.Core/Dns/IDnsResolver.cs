/*
 * Resolves a DNS query given as bytes into a result, asynchronously and with cancellation.
 */
namespace NorveTix.Core.Dns;

public interface IDnsResolver
{
    Task<DnsResolutionResult> ResolveAsync(byte[] query, CancellationToken cancellationToken);
}
