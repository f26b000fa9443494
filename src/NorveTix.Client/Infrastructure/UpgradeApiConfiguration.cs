namespace NorveTix.Client.Infrastructure;

/// <summary>
/// The API bases override: a list of absolute bases, https, or http to a loopback host in explicit
/// test mode only. ApiBases is null when the override gives no usable base (the defaults apply).
/// </summary>
internal sealed record UpgradeApiConfiguration(IReadOnlyList<Uri>? ApiBases, bool AllowLoopbackHttp)
{
    public static UpgradeApiConfiguration Resolve(string? configuredOverride, string? testMode)
    {
        var testModeOn = testMode?.Trim() == "1" || (bool.TryParse(testMode?.Trim(), out var on) && on);
        var bases = new List<Uri>();
        foreach (var entry in (configuredOverride ?? "").Split([',', ';', ' '], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (Uri.TryCreate(entry.EndsWith('/') ? entry : entry + "/", UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || (testModeOn && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
                bases.Add(uri);
        }
        return new(bases.Count == 0 ? null : bases, testModeOn);
    }
}
