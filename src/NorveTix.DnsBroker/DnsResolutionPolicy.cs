using System.Buffers.Binary;
using NorveTix.Core.Dns;

namespace NorveTix.DnsBroker;

/// <summary>
/// Tries the paths in the order of DnsResolutionPath and answers SERVFAIL when all fail. A null
/// endpoint or timeout takes its default; the endpoints can be set through
/// NORVETIX_DNS_DOH_ENDPOINT and NORVETIX_DNS_PINNED_FALLBACK (DoH URLs).
/// </summary>
internal sealed class DnsResolutionPolicy(
    IDnsUpstreamTransport transport,
    string remoteDns,
    Uri? dohEndpoint,
    Uri? pinnedFallback,
    TimeSpan? timeout,
    Action<string, Exception>? onFailure) : IDnsResolver
{
    private readonly Uri _doh = dohEndpoint ?? FromEnvironment("NORVETIX_DNS_DOH_ENDPOINT", "https://cloudflare-dns.com/dns-query");
    // The fallback names its resolver by IP address, so it needs no name lookup.
    private readonly Uri _pinned = pinnedFallback ?? FromEnvironment("NORVETIX_DNS_PINNED_FALLBACK", "https://1.1.1.1/dns-query");
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromSeconds(3);

    public async Task<DnsResolutionResult> ResolveAsync(byte[] query, CancellationToken cancellationToken) {
        (DnsResolutionPath Path, Func<Task<byte[]>> Send)[] paths = [
            (DnsResolutionPath.RemoteDnsOverSocks, () => transport.QueryRemoteDnsOverSocksAsync(remoteDns, query, _timeout, cancellationToken)),
            (DnsResolutionPath.DohOverSocks, () => transport.QueryDohOverSocksAsync(_doh, query, _timeout, cancellationToken)),
            (DnsResolutionPath.PinnedFallback, () => transport.QueryDohOverSocksAsync(_pinned, query, _timeout, cancellationToken))];
        foreach (var (path, send) in paths) {
            try {
                return new DnsResolutionResult(path, await send().ConfigureAwait(false));
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested) {
                onFailure?.Invoke(path.ToString(), exception);
            }
        }
        return new DnsResolutionResult(DnsResolutionPath.ServFail, CreateServFail(query));
    }

    /// <summary>
    /// The query's header and first question with QR, RA and RCODE 2 set and no records.
    /// </summary>
    private static byte[] CreateServFail(byte[] query) {
        int end = DnsResponseInspector.QuestionEnd(query);
        var response = new byte[Math.Max(12, end)];
        query.AsSpan(0, Math.Min(query.Length, response.Length)).CopyTo(response);
        // Opcode and RD are kept from the query.
        response[2] = (byte)(0x80 | (response[2] & 0x79));
        response[3] = 0x80 | (byte)DnsResponseCode.ServerFailure;
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(4), (ushort)(end < 0 ? 0 : 1));
        response.AsSpan(6, 6).Clear();
        return response;
    }

    private static Uri FromEnvironment(string name, string fallback) =>
        new(Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback);
}
