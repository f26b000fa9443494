using System.Buffers.Binary;
using System.Net.Sockets;

namespace NorveTix.Core.Legacy;

public sealed record LegacyConnectionRequest
{
    public LegacyConnectionRequest(Uri WebSocketUri, ushort Uid, byte[] EncryptedFirstPacket)
    {
        this.WebSocketUri = WebSocketUri;
        this.Uid = Uid;
        this.EncryptedFirstPacket = EncryptedFirstPacket;
    }

    public Uri WebSocketUri { get; init; }

    public ushort Uid { get; init; }

    /// <summary>
    /// Stored by reference without copying, so later writes to the caller's array change this
    /// request.
    /// </summary>
    public byte[] EncryptedFirstPacket { get; init; }
}
