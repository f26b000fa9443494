/*
 * Holds a SOCKS5 destination as wire bytes together with its parsed host, port and a kind label.
 * FromHostAndPort encodes from text. FromAddressBytes decodes a type byte plus the bytes that
 * follow it. Both paths build Bytes through BuildIpBytes or the domain branch, so Bytes has the
 * same layout however the object was made. The domain decode path goes back through
 * FromHostAndPort, so decoded domains get the same host and port validation as text input.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorveTix.Core.Legacy;

public sealed class SocksAddress
{
    private SocksAddress(byte[] bytes, string host, int port, byte addressType)
    {
        Bytes = bytes;
        Host = host;
        Port = port;
        Kind = addressType switch
        {
            1 => "ipv4",
            3 => "domain",
            4 => "ipv6",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Wire form: a type byte, then 4 IPv4 bytes, 16 IPv6 bytes or a length-prefixed ASCII domain,
    /// then a 2-byte big-endian port.
    /// </summary>
    public byte[] Bytes { get; }

    public string Host { get; }

    public int Port { get; }

    public string Kind { get; }

    public static SocksAddress FromHostAndPort(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Host is required.", nameof(host));
        if (port <= 0 || port > IPEndPoint.MaxPort) throw new ArgumentOutOfRangeException(nameof(port), "Port must be in the range 1-65535.");

        byte[] bytes;
        // Text that parses as an IP address is always encoded as type 1 or 4, never as a domain.
        if (IPAddress.TryParse(host, out var address))
        {
            bytes = address.AddressFamily switch
            {
                AddressFamily.InterNetwork => BuildIpBytes(1, address.GetAddressBytes(), port),
                AddressFamily.InterNetworkV6 => BuildIpBytes(4, address.GetAddressBytes(), port),
                _ => throw new ArgumentException("Unsupported IP address family.", nameof(host))
            };
        }
        else
        {
            // Encoding.ASCII replaces non-ASCII characters with '?', so the 255 limit counts bytes
            // after that substitution.
            var domain = Encoding.ASCII.GetBytes(host);
            if (domain.Length > 255) throw new ArgumentException("Domain name is too long for SOCKS5.", nameof(host));
            // "example.com" (11 bytes) becomes 15 bytes: 3, 11, the 11 characters, then the port's
            // high and low bytes.
            bytes = new byte[2 + domain.Length + 2];
            bytes[0] = 3;
            bytes[1] = (byte)domain.Length;
            Buffer.BlockCopy(domain, 0, bytes, 2, domain.Length);
            WritePort(bytes, bytes.Length - 2, port);
        }

        // The kind is taken from the encoded first byte, so Kind always matches the encoding
        // actually chosen.
        return new SocksAddress(bytes, host, port, bytes[0]);
    }

    public static SocksAddress FromAddressBytes(byte addressType, IReadOnlyList<byte> payload) => addressType switch
    {
        1 => FromIpPayload(addressType, payload, 4),
        3 => FromDomainPayload(payload),
        4 => FromIpPayload(addressType, payload, 16),
        _ => throw new FormatException($"Unsupported SOCKS address type: {addressType}")
    };

    /// <summary>
    /// IPv6 hosts are bracketed so the port colon stays unambiguous, as in "[::1]:443".
    /// </summary>
    public override string ToString() => Kind == "ipv6" ? $"[{Host}]:{Port}" : $"{Host}:{Port}";

    private static byte[] BuildIpBytes(byte addressType, byte[] addressBytes, int port)
    {
        var bytes = new byte[1 + addressBytes.Length + 2];
        bytes[0] = addressType;
        Buffer.BlockCopy(addressBytes, 0, bytes, 1, addressBytes.Length);
        WritePort(bytes, bytes.Length - 2, port);
        return bytes;
    }

    private static SocksAddress FromIpPayload(byte addressType, IReadOnlyList<byte> payload, int addressLength)
    {
        // The payload excludes the type byte and must be exactly the address plus 2 port bytes: 6
        // for IPv4, 18 for IPv6.
        if (payload.Count != addressLength + 2) throw new FormatException("Invalid SOCKS IP address payload length.");

        var addressBytes = payload.Take(addressLength).ToArray();
        var port = ReadPort(payload, addressLength);
        // The host becomes IPAddress's canonical text, not the sender's spelling.
        var host = new IPAddress(addressBytes).ToString();
        return new SocksAddress(BuildIpBytes(addressType, addressBytes, port), host, port, addressType);
    }

    private static SocksAddress FromDomainPayload(IReadOnlyList<byte> payload)
    {
        // Three bytes is the floor: a length byte plus 2 port bytes, with an empty name.
        if (payload.Count < 3) throw new FormatException("Invalid SOCKS domain address payload length.");

        var length = payload[0];
        // The declared length must account for every byte; a length of 11 needs exactly 14.
        if (payload.Count != 1 + length + 2) throw new FormatException("Invalid SOCKS domain address payload length.");

        var host = Encoding.ASCII.GetString(payload.Skip(1).Take(length).ToArray());
        var port = ReadPort(payload, 1 + length);
        // Re-encoding through FromHostAndPort turns a domain that parses as an IP into an IP-typed
        // address. It also rejects an empty name or port 0 with ArgumentException instead of
        // FormatException.
        return FromHostAndPort(host, port);
    }

    /// <summary>
    /// Big-endian: the bytes 0x01, 0xBB read as port 443.
    /// </summary>
    private static int ReadPort(IReadOnlyList<byte> bytes, int offset) => (bytes[offset] << 8) | bytes[offset + 1];

    private static void WritePort(byte[] bytes, int offset, int port)
    {
        bytes[offset] = (byte)((port >> 8) & 0xFF);
        bytes[offset + 1] = (byte)(port & 0xFF);
    }
}
