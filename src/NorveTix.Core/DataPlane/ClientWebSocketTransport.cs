/*
 * Opens a WebSocket to a node through a handler built for that one connection, which carries the
 * given TLS policy. The socket is wrapped so callers see only binary send, binary receive and
 * asynchronous disposal. The handler's invoker lives as long as the connection and is disposed
 * with it.
 */
using System.Net.Http;
using System.Net.WebSockets;

namespace NorveTix.Core.DataPlane;

/// <summary>
/// Opens the node's WebSocket over ClientWebSocket with the TLS policy applied to its handler.
/// The socket never goes through a proxy: the system proxy points at the local data plane itself.
/// </summary>
public sealed class ClientWebSocketTransport : IWebSocketTransport
{
    public async Task<ILegacyWebSocketConnection> ConnectAsync(Uri uri, TlsPolicy tlsPolicy, CancellationToken cancellationToken)
    {
        // A new handler is made per connection because SslOptions belong to the handler, and each
        // call may bring a different policy.
        var handler = new SocketsHttpHandler { UseProxy = false };
        handler.SslOptions.EnabledSslProtocols = tlsPolicy.EnabledProtocols;
        // The system's own verdict arrives in errors, and the policy alone decides whether to
        // accept it.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, chain, errors) => tlsPolicy.ValidateServerCertificate(certificate, chain, errors);
        var invoker = new HttpMessageInvoker(handler);
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(uri, invoker, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // When the connect fails, both objects are disposed here, since no Connection exists
            // yet to own them.
            socket.Dispose();
            invoker.Dispose();
            throw;
        }
        return new Connection(socket, invoker);
    }

    private sealed class Connection(ClientWebSocket socket, HttpMessageInvoker invoker) : ILegacyWebSocketConnection
    {
        public Task SendBinaryAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) =>
            socket.SendAsync(payload, WebSocketMessageType.Binary, true, cancellationToken).AsTask();

        public async Task<WebSocketReceiveResult> ReceiveBinaryAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A close status is passed on only for a Close frame; the close description is passed
            // as the socket currently holds it.
            return new WebSocketReceiveResult(result.Count, result.MessageType, result.EndOfMessage,
                result.MessageType == WebSocketMessageType.Close ? socket.CloseStatus : null, socket.CloseStatusDescription);
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // A close is sent only from the Open state and only for the local side, with two
                // seconds allowed. A failed or timed-out close is ignored, and the socket and
                // invoker are disposed either way.
                if (socket.State == WebSocketState.Open)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
            finally
            {
                socket.Dispose();
                invoker.Dispose();
            }
        }
    }
}
