/*
 * Builds the first, RSA-encrypted packet of a legacy tunnel handshake and the WebSocket URI it is
 * sent to. Call DeriveSecretKey first to get a 16-byte MD5 key from the secret and KeySalt. Pass
 * that key to MakeFirstPacketPlain to lay out the header, key and target bytes. EncryptFirstPacket
 * then encrypts the result with the embedded public key and appends random printable padding.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorveTix.Core.Legacy;

public static class LegacyProtocol
{
    public const string KeySalt = "this-is-salt";

    private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC15m45rS724WKiDsqxrO5iJzOL\r\n5ci1KG/sP4Vu/mqiaxfyHtJl7xppfUGFNR30pVa+YpZ12sg1aIPeQ2kqr57gsx7b\r\nMPMvFlLxjVv9a4LKyZwCk8rj+jWH6dlshXW6LQxjSaPuT4mWu/KnvgRTWOJvK5to\r\nI7x4HXdLjtLyqp6vUwIDAQAB\r\n-----END PUBLIC KEY-----";

    private static readonly byte[] RandomPaddingAlphabet = Encoding.ASCII.GetBytes("!\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_abcdefghijklmnopqrstuvwxyz{|}~");

    public static byte[] DeriveSecretKey(string secret) =>
        MD5.HashData(Encoding.UTF8.GetBytes(secret + KeySalt));

    public static byte[] MakeFirstPacketPlain(TunnelType tunnel, ushort uid, IReadOnlyList<byte> secretKey, IReadOnlyList<byte> target)
    {
        // The 16-byte requirement matches the MD5 output of DeriveSecretKey.
        if (secretKey.Count != 16) throw new ArgumentException("Legacy secret key must be exactly 16 bytes.", nameof(secretKey));

        // Layout: byte 0 is fixed at 1, byte 1 is the tunnel type, bytes 2-3 hold uid big-endian,
        // bytes 4-19 hold the key, and the target starts at 20. For example, uid 0x1234 is written
        // as 0x12, 0x34.
        var packet = new byte[20 + target.Count];
        packet[0] = 1;
        packet[1] = (byte)tunnel;
        packet[2] = (byte)((uid >> 8) & 0xFF);
        packet[3] = (byte)(uid & 0xFF);
        for (var i = 0; i < secretKey.Count; i++) packet[4 + i] = secretKey[i];
        for (var i = 0; i < target.Count; i++) packet[20 + i] = target[i];
        return packet;
    }

    public static Uri CreateWorkUri(string server)
    {
        if (string.IsNullOrWhiteSpace(server)) throw new ArgumentException("Server is required.", nameof(server));
        return new Uri($"wss://{server}/work", UriKind.Absolute);
    }

    public static byte[] EncryptFirstPacket(IReadOnlyList<byte> plainPacket)
    {
        if (plainPacket.Count == 0) throw new ArgumentException("Plain packet is required.", nameof(plainPacket));

        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem.AsSpan());
        // PKCS#1 v1.5 accepts at most the modulus length minus 11 bytes of plaintext, so a long
        // target makes Encrypt throw.
        var encrypted = rsa.Encrypt(plainPacket.ToArray(), RSAEncryptionPadding.Pkcs1);
        // The padding is appended after the ciphertext, so a reader must take the ciphertext
        // length from the RSA key size.
        return encrypted.Concat(CreateRandomPadding()).ToArray();
    }

    private static byte[] CreateRandomPadding()
    {
        // The upper bound is exclusive, so the padding is 1 to 64 bytes long.
        var length = RandomNumberGenerator.GetInt32(1, 65);
        var padding = new byte[length];
        var random = new byte[length];
        RandomNumberGenerator.Fill(random);
        for (var i = 0; i < padding.Length; i++)
        {
            // Each random byte is reduced modulo the alphabet size to pick a printable character.
            padding[i] = RandomPaddingAlphabet[random[i] % RandomPaddingAlphabet.Length];
        }

        return padding;
    }
}
