/*
 * Checks the pure building blocks under legacy tunnels and DNS setup: the first packet's plain
 * layout and encryption, the WebSocket request derived from connection material, the wire form of
 * SOCKS addresses, and the parsing of name-server lists. Each assertion pins exact bytes or
 * strings for fixed inputs.
 */
using NorveTix.Core.Dns;
using NorveTix.Core.Legacy;
using NorveTix.Core.Models;

namespace NorveTix.Tests.Core;

public class LegacyProtocolTests
{
    [Fact]
    public void FirstPacketCarriesUidKeyAndTargetAndIsEncryptedWithPadding()
    {
        var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        // The plain packet is two leading bytes, then uid 0x1234 big-endian as 0x12, 0x34, then
        // the 16-byte key, then the target bytes unchanged.
        var plain = LegacyProtocol.MakeFirstPacketPlain(TunnelType.Tcp, 0x1234, key, "a:1"u8.ToArray());

        Assert.Equal(new byte[] { 1, 1, 0x12, 0x34 }.Concat(key).Concat("a:1"u8.ToArray()), plain);
        Assert.Equal(16, LegacyProtocol.DeriveSecretKey("secret").Length);
        // Encryption grows the packet past 128 bytes, to at most 192, and every byte from index
        // 128 on is printable ASCII between '!' and '~'.
        var encrypted = LegacyProtocol.EncryptFirstPacket(plain);
        Assert.InRange(encrypted.Length, 129, 192);
        Assert.All(encrypted[128..], b => Assert.InRange(b, (byte)'!', (byte)'~'));
    }

    [Fact]
    public void TcpRequestGoesToTheWorkUriOfTheNodePortAndRefusesAReservedUid()
    {
        var material = new CalrezoConnectionMaterial("node.test", 4242, "s", "aes", 8443);
        // The URI uses wss, the material's node port 8443 and the /work path, while port 4242
        // becomes the uid. A port of 1024 is refused as a uid with ArgumentOutOfRangeException.
        var request = LegacyConnectionRequestFactory.CreateTcpRequest(material, SocksAddress.FromHostAndPort("example.com", 443));

        Assert.Equal(new Uri("wss://node.test:8443/work"), request.WebSocketUri);
        Assert.Equal(4242, request.Uid);
        Assert.Throws<ArgumentOutOfRangeException>(() => LegacyConnectionRequestFactory.CreateTcpRequest(material with { Port = 1024 }, SocksAddress.FromHostAndPort("example.com", 443)));
    }

    [Fact]
    public void SocksAddressesRoundTripThroughTheirWireForm()
    {
        var domain = SocksAddress.FromHostAndPort("example.com", 443);
        // Domain form: type 3, length 11 for example.com, the name, then port 443 big-endian as
        // 0x01, 0xBB (1 × 256 + 187). FromAddressBytes takes the type separately, so the tests
        // strip it with [1..].
        Assert.Equal(new byte[] { 3, 11 }.Concat("example.com"u8.ToArray()).Concat(new byte[] { 1, 0xBB }), domain.Bytes);
        Assert.Equal("example.com:443", SocksAddress.FromAddressBytes(3, domain.Bytes[1..]).ToString());

        var v6 = SocksAddress.FromAddressBytes(4, SocksAddress.FromHostAndPort("::1", 80).Bytes[1..]);
        Assert.Equal(("ipv6", "[::1]:80"), (v6.Kind, v6.ToString()));
        // A domain that spells an IP literal comes back as an IP address.
        Assert.Equal(new byte[] { 1, 127, 0, 0, 1, 0, 53 }, SocksAddress.FromAddressBytes(3, [9, .."127.0.0.1"u8.ToArray(), 0, 53]).Bytes);
        // Five bytes are one short of four octets plus a two-byte port, and type 2 is refused;
        // both throw FormatException.
        Assert.Throws<FormatException>(() => SocksAddress.FromAddressBytes(1, [127, 0, 0, 1, 0]));
        Assert.Throws<FormatException>(() => SocksAddress.FromAddressBytes(2, [0, 0, 0]));
    }

    [Fact]
    public void NameServersAreSplitByFamilyOnceEachAndActiveOnesCountOnlyBesideStaticOnes()
    {
        // Entries split on commas, semicolons, tabs and spaces; junk and blanks are dropped.
        // Duplicates go even when spelled differently (2001:DB8::1 and 2001:db8:0::1). Each family
        // is joined with commas in first-seen order.
        Assert.Equal(("10.0.0.1,10.0.0.2", "2001:db8::1"), DnsNameServerList.SplitByAddressFamily(["10.0.0.1, 2001:DB8::1;junk", "10.0.0.2\t10.0.0.1 2001:db8:0::1", " "]));
        Assert.Equal(((string?)null, (string?)null), DnsNameServerList.CaptureStaticServers([""], [System.Net.IPAddress.Parse("10.0.0.9")]));
        Assert.Equal(("10.0.0.1,10.0.0.9", (string?)null), DnsNameServerList.CaptureStaticServers(["10.0.0.1"], [System.Net.IPAddress.Parse("10.0.0.9")]));
        Assert.Equal("10.0.0.1,10.0.0.2", DnsNameServerList.FromRegistryValue(new[] { "10.0.0.1", " ", "10.0.0.2" }));
    }
}
