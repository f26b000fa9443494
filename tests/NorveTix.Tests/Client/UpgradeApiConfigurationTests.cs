/*
 * Checks how UpgradeApiConfiguration.Resolve turns a comma-separated override and an optional
 * test-mode flag into API bases. https bases are kept, each normalized to end with a slash.
 * Loopback http passes only when test mode is given, and any other value yields null.
 * AllowLoopbackHttp follows whether a test-mode value was given at all.
 */
using NorveTix.Client.Infrastructure;

namespace NorveTix.Tests.Client;

public sealed class UpgradeApiConfigurationTests
{
    [Theory]
    [InlineData(null, null, null)]
    [InlineData("https://a.test/api, https://b.test/", null, "https://a.test/api/ https://b.test/")]
    [InlineData("http://127.0.0.1:5000", "1", "http://127.0.0.1:5000/")]
    [InlineData("http://localhost:5000/", "true", "http://localhost:5000/")]
    [InlineData("http://127.0.0.1:5000", null, null)]
    [InlineData("http://a.test/", "1", null)]
    [InlineData("relative/path", null, null)]
    public void Override_gives_only_allowed_bases(string? configured, string? testMode, string? expected)
    {
        var configuration = UpgradeApiConfiguration.Resolve(configured, testMode);

        Assert.Equal(expected, configuration.ApiBases is null ? null : string.Join(' ', configuration.ApiBases));
        Assert.Equal(testMode is not null, configuration.AllowLoopbackHttp);
    }
}
