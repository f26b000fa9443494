/*
 * Sends DNS query bytes upstream through SOCKS, to a remote DNS server or a DNS-over-HTTPS
 * endpoint.
 */
namespace NorveTix.Core.Dns;

public interface IDnsUpstreamTransport
{
    Task<byte[]> QueryRemoteDnsOverSocksAsync(string remoteDns, byte[] query, TimeSpan timeout, CancellationToken cancellationToken);

    Task<byte[]> QueryDohOverSocksAsync(Uri endpoint, byte[] query, TimeSpan timeout, CancellationToken cancellationToken);
}
