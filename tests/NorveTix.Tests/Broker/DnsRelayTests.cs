using System.Net;
using System.Net.Sockets;
using NorveTix.Core.Dns;
using NorveTix.DnsBroker;

namespace NorveTix.Tests.Broker;

public sealed class DnsRelayTests
{
    // example.com A, id 0x1234, recursion desired.
    private static readonly byte[] Query = [0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 7, .. "example"u8, 3, .. "com"u8, 0, 0, 1, 0, 1];

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public async Task Resolution_FallsThroughThePathsInOrderDownToServFail(int failing) {
        var transport = new FakeTransport(failing);
        var failures = new List<string>();
        var policy = new DnsResolutionPolicy(transport, "10.0.0.53", new Uri("https://127.0.0.1:1/doh"), new Uri("https://127.0.0.2:1/pinned"),
            TimeSpan.FromSeconds(1), (path, _) => failures.Add(path));
        var result = await policy.ResolveAsync(Query, default);
        Assert.Equal((DnsResolutionPath)failing, result.Path);
        Assert.Equal(new[] { "dns 10.0.0.53", "doh https://127.0.0.1:1/doh", "doh https://127.0.0.2:1/pinned" }[..Math.Min(failing + 1, 3)], transport.Calls);
        Assert.Equal(Enum.GetNames<DnsResolutionPath>()[..failing], failures);
        // SERVFAIL keeps the id, sets QR, RD, RA and RCODE 2, and echoes the one question.
        byte[] servFail = [0x12, 0x34, 0x81, 0x82, 0, 1, 0, 0, 0, 0, 0, 0, .. Query[12..]];
        Assert.Equal(failing == 3 ? servFail : FakeTransport.Answer, result.Payload);
    }

    // The relay binds UDP port 53 on loopback: this needs root (or that port allowed).
    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    [InlineData(-1, false)]
    public async Task Probe_PassesOnlyOnAnAddressAnswerFromTheRemoteDns(int answers, bool passes) {
        using var socks = new TcpListener(IPAddress.Loopback, 0);
        socks.Start();
        _ = ServeSocksAsync(socks, answers);
        var runtime = new DnsRelayRuntime();
        try {
            await runtime.StartAsync(new DnsProtectionRequest("s1", "127.0.0.1", ((IPEndPoint)socks.LocalEndpoint).Port, "127.0.0.9"), default);
            if (!passes) {
                await Assert.ThrowsAsync<IOException>(() => runtime.ProbeAsync(default));
                return;
            }
            await runtime.ProbeAsync(default);
            using var udp = new UdpClient();
            await udp.SendAsync(Query, new IPEndPoint(IPAddress.Loopback, 53));
            var reply = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(DnsResponseInspector.HasAddressAnswer(Query, reply.Buffer));
        }
        finally {
            await runtime.StopAsync(default);
        }
    }

    // SOCKS5 that accepts only CONNECT to 127.0.0.9:53 (none if answers < 0) and answers each
    // DNS-over-TCP query with that many A records.
    private static async Task ServeSocksAsync(TcpListener listener, int answers) {
        byte[] record = [0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 10, 9, 8, 7];
        try {
            while (true) {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var head = new byte[10];
                await stream.ReadExactlyAsync(head.AsMemory(0, 3));
                await stream.WriteAsync(new byte[] { 5, 0 });
                await stream.ReadExactlyAsync(head.AsMemory(0, 4));
                if (head[3] == 1) await stream.ReadExactlyAsync(head.AsMemory(4, 6));
                bool accepted = answers >= 0 && head.AsSpan(3).SequenceEqual(new byte[] { 1, 127, 0, 0, 9, 0, 53 });
                await stream.WriteAsync(new byte[] { 5, (byte)(accepted ? 0 : 5), 0, 1, 0, 0, 0, 0, 0, 0 });
                if (!accepted) continue;
                await stream.ReadExactlyAsync(head.AsMemory(0, 2));
                var query = new byte[head[0] << 8 | head[1]];
                await stream.ReadExactlyAsync(query);
                byte[] response = [.. query, .. answers > 0 ? record : []];
                (response[2], response[3], response[7]) = (0x81, 0x80, (byte)answers);
                await stream.WriteAsync(new byte[] { 0, (byte)response.Length });
                await stream.WriteAsync(response);
            }
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException or IOException) { }
    }

    private sealed class FakeTransport(int failing) : IDnsUpstreamTransport
    {
        public static readonly byte[] Answer = [1, 2, 3];
        public List<string> Calls { get; } = [];

        public Task<byte[]> QueryRemoteDnsOverSocksAsync(string remoteDns, byte[] query, TimeSpan timeout, CancellationToken cancellationToken) =>
            Next("dns " + remoteDns);

        public Task<byte[]> QueryDohOverSocksAsync(Uri endpoint, byte[] query, TimeSpan timeout, CancellationToken cancellationToken) =>
            Next("doh " + endpoint);

        private Task<byte[]> Next(string call) {
            Calls.Add(call);
            return Calls.Count <= failing ? Task.FromException<byte[]>(new IOException(call + " failed")) : Task.FromResult(Answer);
        }
    }
}
