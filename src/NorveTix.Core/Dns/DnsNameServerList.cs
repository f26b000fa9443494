/*
 * Turns free-form DNS server text into one comma-joined IPv4 list and one IPv6 list, with null for
 * an empty list. SplitByAddressFamily does the tokenizing, parsing and deduplication.
 * FromRegistryValue flattens a string or string-array registry value into one such text source.
 * CaptureStaticServers runs the split once to check whether anything is configured, and only then
 * adds the active addresses.
 */
using System.Net;
using System.Net.Sockets;

namespace NorveTix.Core.Dns;

internal static class DnsNameServerList
{
    private static readonly char[] Separators = [',', ';', ' ', '\t', '\r', '\n'];

    internal static (string? V4Servers, string? V6Servers) SplitByAddressFamily(IEnumerable<string> sources)
    {
        var v4 = new List<string>();
        var v6 = new List<string>();
        foreach (var source in sources.Where(source => !string.IsNullOrWhiteSpace(source)))
        {
            foreach (var raw in source.Split(Separators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (!IPAddress.TryParse(raw, out var address)) continue;
                // Every non-IPv4 family lands in the v6 bucket.
                var bucket = address.AddressFamily == AddressFamily.InterNetwork ? v4 : v6;
                var text = address.ToString();
                // Comparing the canonical ToString form merges different spellings of one address,
                // and the first-seen order is kept.
                if (!bucket.Contains(text, StringComparer.OrdinalIgnoreCase)) bucket.Add(text);
            }
        }

        return (v4.Count == 0 ? null : string.Join(',', v4), v6.Count == 0 ? null : string.Join(',', v6));
    }

    internal static string? FromRegistryValue(object? value) => value switch
    {
        string text when !string.IsNullOrWhiteSpace(text) => text,
        string[] values when values.Length > 0 => string.Join(',', values.Where(item => !string.IsNullOrWhiteSpace(item))),
        _ => null
    };

    internal static (string? V4Servers, string? V6Servers) CaptureStaticServers(
        IEnumerable<string> configuredSources,
        IEnumerable<IPAddress> activeAddresses)
    {
        // The sources are materialized once because they are enumerated twice below.
        var sources = configuredSources.ToArray();
        var configured = SplitByAddressFamily(sources);
        // If the configured sources hold no address, the result is (null, null) and the active
        // addresses are never added.
        if (configured.V4Servers is null && configured.V6Servers is null) return configured;
        return SplitByAddressFamily(sources.Concat(activeAddresses.Select(address => address.ToString())));
    }
}
