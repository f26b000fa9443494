/*
 * Declares the seam for opening a WebSocket under a given TlsPolicy and exchanging binary frames
 * over it.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.WebSockets;

namespace NorveTix.Core.DataPlane;

public interface ILegacyWebSocketConnection : IAsyncDisposable
{
    Task SendBinaryAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);
    /// <summary>
    /// The returned WebSocketReceiveResult tells the caller how many bytes were filled, whether the
    /// message ended and whether a close arrived.
    /// </summary>
    Task<WebSocketReceiveResult> ReceiveBinaryAsync(Memory<byte> buffer, CancellationToken cancellationToken);
}

public interface IWebSocketTransport
{
    Task<ILegacyWebSocketConnection> ConnectAsync(Uri uri, TlsPolicy tlsPolicy, CancellationToken cancellationToken);
}
