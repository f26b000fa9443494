using System.Net.Http;

namespace NorveTix.Client.Infrastructure;

internal static class SessionDnsHttpClientFactory
{
    /// <summary>
    /// Never uses a proxy: while connected the system proxy points at our own local proxy.
    /// </summary>
    public static HttpClient CreateDirect(TimeSpan timeout) =>
        new(new SocketsHttpHandler { UseProxy = false }) { Timeout = timeout };
}
