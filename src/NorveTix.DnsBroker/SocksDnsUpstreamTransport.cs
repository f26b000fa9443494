/*
 * Reaches DNS for the resolver through a SOCKS5 proxy at host:port. The remote-DNS path opens a
 * fresh tunnel to port 53 for each query and runs one length-framed exchange on it. The DoH path
 * posts through a shared HttpClient, whose connections are all tunnels built by ConnectAsync. Each
 * query links a timeout to the caller's token, and either one cancels the whole exchange.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Net.Sockets;
using NorveTix.Core.Dns;
using NorveTix.Core.Legacy;

namespace NorveTix.DnsBroker;

/// <summary>
/// Sends DNS queries through a SOCKS5 proxy (no authentication): plain DNS over TCP to the remote
/// DNS on port 53, or DoH over HTTPS tunnelled through the same proxy.
/// </summary>
internal sealed class SocksDnsUpstreamTransport(string host, int port) : IDnsUpstreamTransport, IDisposable
{
    /// <summary>
    /// ConnectCallback takes the place of the handler's own TCP connect, and the https TLS
    /// handshake runs over the stream it returns. UseProxy is off, so no system proxy sits in front
    /// of the tunnel.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler {
        UseProxy = false,
        ConnectCallback = (context, cancellationToken) => new(ConnectAsync(host, port, context.DnsEndPoint.Host, context.DnsEndPoint.Port, cancellationToken))
    });

    public async Task<byte[]> QueryRemoteDnsOverSocksAsync(string remoteDns, byte[] query, TimeSpan timeout, CancellationToken cancellationToken) {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        var token = timeoutSource.Token;
        await using var stream = await ConnectAsync(host, port, remoteDns, 53, token).ConfigureAwait(false);
        // DNS over TCP prefixes each message with its 2-byte length.
        var framed = new byte[query.Length + 2];
        // A query over 65535 bytes throws OverflowException here, after the tunnel is open but
        // before anything is written.
        BinaryPrimitives.WriteUInt16BigEndian(framed, checked((ushort)query.Length));
        query.CopyTo(framed, 2);
        await stream.WriteAsync(framed, token).ConfigureAwait(false);
        // The first two bytes of framed are reused for the reply's length, so 0x01 0x2C means a
        // 300-byte answer. A stream that closes early throws EndOfStreamException.
        await stream.ReadExactlyAsync(framed.AsMemory(0, 2), token).ConfigureAwait(false);
        var response = new byte[BinaryPrimitives.ReadUInt16BigEndian(framed)];
        await stream.ReadExactlyAsync(response, token).ConfigureAwait(false);
        return response;
    }

    public async Task<byte[]> QueryDohOverSocksAsync(Uri endpoint, byte[] query, TimeSpan timeout, CancellationToken cancellationToken) {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new ByteArrayContent(query) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        request.Headers.Accept.ParseAdd("application/dns-message");
        using var response = await _http.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, so a caller such as
        // DnsResolutionPolicy moves on to its next path.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(timeoutSource.Token).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A stream to the target through the proxy; the bound address in the reply is skipped.
    /// </summary>
    private static async Task<Stream> ConnectAsync(string proxyHost, int proxyPort, string targetHost, int targetPort, CancellationToken cancellationToken) {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try {
            await socket.ConnectAsync(proxyHost, proxyPort, cancellationToken).ConfigureAwait(false);
            var stream = new NetworkStream(socket, ownsSocket: true);
            var reply = new byte[262];
            // The greeting is version 5 offering one method, 0 (no authentication). The reply's
            // second byte is the chosen method.
            await stream.WriteAsync(new byte[] { 5, 1, 0 }, cancellationToken).ConfigureAwait(false);
            await stream.ReadExactlyAsync(reply.AsMemory(0, 2), cancellationToken).ConfigureAwait(false);
            if (reply[1] != 0) throw new IOException("SOCKS proxy refused the no-authentication method");
            // The CONNECT request is version 5, command 1 and reserved 0, followed by
            // SocksAddress's address type, address and port.
            byte[] connect = [5, 1, 0, .. SocksAddress.FromHostAndPort(targetHost, targetPort).Bytes];
            await stream.WriteAsync(connect, cancellationToken).ConfigureAwait(false);
            // The fifth byte is the first of the bound address, or a domain's length.
            await stream.ReadExactlyAsync(reply.AsMemory(0, 5), cancellationToken).ConfigureAwait(false);
            if (reply[1] != 0) throw new IOException($"SOCKS CONNECT failed with reply {reply[1]}");
            // These are the bytes left after the five already read. IPv4 (type 1) has 4 address
            // and 2 port bytes, one already read, so 5; IPv6 gives 16+2-1 = 17; a 9-byte domain
            // gives 9+2 = 11. The 262-byte buffer fits the longest case.
            int rest = reply[3] switch {
                1 => 5,
                4 => 17,
                3 => reply[4] + 2,
                _ => throw new IOException($"SOCKS reply has address type {reply[3]}")
            };
            await stream.ReadExactlyAsync(reply.AsMemory(0, rest), cancellationToken).ConfigureAwait(false);
            return stream;
        }
        catch {
            // Any failure, cancellation included, closes the socket before the exception is
            // rethrown; on success the returned stream owns the socket.
            socket.Dispose();
            throw;
        }
    }
}
