/*
 * Byte-sized tunnel kinds numbered from one, so a default zero names neither.
 */
namespace NorveTix.Core.Legacy;

public enum TunnelType : byte
{
    Tcp = 1,
    Udp = 2
}
