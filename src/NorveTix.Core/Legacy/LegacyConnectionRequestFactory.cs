/*
 * Builds an encrypted first packet for a legacy TCP tunnel. It checks the uid, derives a secret
 * key from the material's secret and puts the target's string form, as ASCII bytes, into a plain
 * first packet. It then encrypts that packet and pairs it with a work URI built from the server.
 */
using System.Text;
using NorveTix.Core.Models;

namespace NorveTix.Core.Legacy;

public static class LegacyConnectionRequestFactory
{
    public static LegacyConnectionRequest CreateTcpRequest(
        CalrezoConnectionMaterial material,
        SocksAddress target)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(target);

        // Uids up to 1024 are rejected, as well as those above 65535, so the checked ushort cast
        // below cannot overflow.
        if (material.Uid is <= 1024 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(material),
                "Legacy uid must be in the range 1025-65535.");
        }

        var uid = checked((ushort)material.Uid);
        var secretKey = LegacyProtocol.DeriveSecretKey(material.Secret);
        var firstPacket = LegacyProtocol.MakeFirstPacketPlain(
            TunnelType.Tcp,
            uid,
            secretKey,
            Encoding.ASCII.GetBytes(target.ToString()));

        return new LegacyConnectionRequest(
            LegacyProtocol.CreateWorkUri(material.Server),
            uid,
            LegacyProtocol.EncryptFirstPacket(firstPacket));
    }
}
