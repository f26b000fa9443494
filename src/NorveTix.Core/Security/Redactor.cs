namespace NorveTix.Core.Security;

/// <summary>
/// Masks hosts and secrets for logs and diagnostics.
/// </summary>
public static class Redactor
{
    /// <summary>
    /// Keeps the first label of a host ("203.0.113.5" gives "203.*", "node.example" gives "node.*").
    /// </summary>
    public static string Host(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return string.Empty;
        var trimmed = host.Trim('[', ']');
        var end = trimmed.IndexOfAny(['.', ':']);
        return end <= 0 ? "*" : trimmed[..end] + ".*";
    }

    /// <summary>
    /// Never shows any part of a secret, only whether one is set.
    /// </summary>
    public static string Secret(string secret) => string.IsNullOrEmpty(secret) ? string.Empty : "***";
}
