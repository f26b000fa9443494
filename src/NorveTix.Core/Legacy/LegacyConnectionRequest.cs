using System.Buffers.Binary;
using System.Net.Sockets;

namespace NorveTix.Core.Legacy;

/// <param name="EncryptedFirstPacket">
/// Stored by reference without copying, so later writes to the caller's array change this
/// request.
/// </param>
public sealed record LegacyConnectionRequest(Uri WebSocketUri, ushort Uid, byte[] EncryptedFirstPacket);
