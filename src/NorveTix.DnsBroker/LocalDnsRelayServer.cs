/*
 * StartAsync binds a UDP socket and starts one receive loop, which hands each datagram to its own
 * AnswerAsync task; that task asks the resolver and sends the payload back to the sender's
 * endpoint. A semaphore slot is taken before each receive and given back when that answer ends,
 * which caps the work in flight. DisposeAsync cancels the shared token and closes the socket,
 * ending the loop and pending sends, then waits for the loop.
 */
using System.Net;
using System.Net.Sockets;
using NorveTix.Core.Dns;

namespace NorveTix.DnsBroker;

/// <summary>
/// Answers DNS over UDP on one address and port through the resolver, at most maxConcurrent
/// queries at once; further datagrams wait in the socket buffer.
/// </summary>
internal sealed class LocalDnsRelayServer(IDnsResolver resolver, IPAddress address, int port, int maxConcurrent, Action<DnsResolutionPath> onPath) : IAsyncDisposable
{
    /// <summary>
    /// SemaphoreSlim rejects a maximum below 1, so maxConcurrent must be at least 1. With 4, a
    /// fifth datagram is not read until one of the four answers finishes.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(maxConcurrent, maxConcurrent);
    private readonly CancellationTokenSource _stop = new();
    private Socket? _socket;
    private Task _receiving = Task.CompletedTask;

    public Task StartAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        _socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(address, port));
        _receiving = ReceiveAsync(_socket, _stop.Token);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() {
        _stop.Cancel();
        _socket?.Dispose();
        await _receiving.ConfigureAwait(false);
    }

    private async Task ReceiveAsync(Socket socket, CancellationToken cancellationToken) {
        var buffer = new byte[4096];
        // ReceiveFromAsync needs a placeholder endpoint of the socket's own address family, so an
        // IPv6 bind gets IPv6Any.
        EndPoint any = new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        try {
            while (true) {
                await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                SocketReceiveFromResult received;
                try {
                    received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cancellationToken).ConfigureAwait(false);
                }
                catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset) {
                    // Windows reports an earlier answer's ICMP port-unreachable here.
                    _slots.Release();
                    continue;
                }
                // Not awaited, so the loop receives again at once. The query is copied because the
                // next receive overwrites the shared buffer, and AnswerAsync returns the slot
                // taken above.
                _ = AnswerAsync(socket, buffer.AsSpan(0, received.ReceivedBytes).ToArray(), received.RemoteEndPoint, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    private async Task AnswerAsync(Socket socket, byte[] query, EndPoint client, CancellationToken cancellationToken) {
        try {
            var result = await resolver.ResolveAsync(query, cancellationToken).ConfigureAwait(false);
            onPath(result.Path);
            await socket.SendToAsync(result.Payload, SocketFlags.None, client, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException) { }
        finally {
            // Given back on every outcome, including a failed send, so a client that went away
            // does not keep a slot.
            _slots.Release();
        }
    }
}
