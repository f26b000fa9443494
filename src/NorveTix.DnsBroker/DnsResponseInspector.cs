using System.Buffers.Binary;
using NorveTix.Core.Dns;

namespace NorveTix.DnsBroker;

internal static class DnsResponseInspector
{
    /// <summary>
    /// True when the response carries the query's id and question and at least one A or AAAA
    /// record among its answers.
    /// </summary>
    public static bool HasAddressAnswer(byte[] query, byte[] response) {
        int end = QuestionEnd(query);
        if (end < 0 || response.Length < end || query[0] != response[0] || query[1] != response[1]
            || !query.AsSpan(4, 2).SequenceEqual(response.AsSpan(4, 2))
            || !query.AsSpan(12, end - 12).SequenceEqual(response.AsSpan(12, end - 12))) return false;
        int offset = end;
        for (int answers = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(6)); answers > 0; answers--) {
            offset = SkipName(response, offset);
            if (offset < 0 || offset + 10 > response.Length) return false;
            var type = (DnsRecordType)BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(offset));
            if (type is DnsRecordType.A or DnsRecordType.Aaaa) return true;
            offset += 10 + BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(offset + 8));
        }
        return false;
    }

    /// <summary>
    /// The offset just past the first question (name, type, class), or -1 when the message is too
    /// short to hold one.
    /// </summary>
    internal static int QuestionEnd(byte[] message) {
        int end = SkipName(message, 12);
        return end < 0 || end + 4 > message.Length ? -1 : end + 4;
    }

    private static int SkipName(byte[] message, int offset) {
        while (offset < message.Length) {
            int length = message[offset];
            if (length == 0) return offset + 1;
            // A compression pointer is two bytes and ends the name.
            if ((length & 0xC0) == 0xC0) return offset + 2 <= message.Length ? offset + 2 : -1;
            offset += length + 1;
        }
        return -1;
    }
}
