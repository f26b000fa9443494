/*
 * Runs a local DNS relay on loopback port 53 that passes queries through a resolution policy
 * backed by a SOCKS upstream transport. StartAsync tears down any running relay, builds the
 * transport, resolver and IPv4 listener, then tries an IPv6 listener and carries on without it if
 * that fails with a socket or platform-support error. Start, pause, update and stop all take the
 * same semaphore, so lifecycle changes never overlap. ProbeAsync is the exception: it reads the
 * current resolver without the gate and checks that a built query resolves with an address through
 * a SOCKS path.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NorveTix.Core.Dns;

namespace NorveTix.DnsBroker;

internal sealed class DnsRelayRuntime : IDnsRelayRuntime
{
    /// <summary>
    /// Count of one makes every lifecycle operation exclusive; a second caller waits here until the
    /// first releases in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DnsResolutionPolicy? _resolver;
    private SocksDnsUpstreamTransport? _transport;
    private LocalDnsRelayServer? _ipv4Relay;
    private LocalDnsRelayServer? _ipv6Relay;

    public async Task StartAsync(DnsProtectionRequest request, CancellationToken cancellationToken) {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // Stopping first makes a restart replace every component. StopCoreAsync nulls the
            // fields, so if anything below throws, the runtime is left stopped rather than
            // half-running.
            await StopCoreAsync().ConfigureAwait(false);

            var transport = new SocksDnsUpstreamTransport(request.SocksHost, request.SocksPort);
            var resolver = new DnsResolutionPolicy(transport, request.RemoteDns, null, null, null, LogResolutionFailure);
            var ipv4 = new LocalDnsRelayServer(resolver, IPAddress.Loopback, 53, 64, LogResolutionPath);
            LocalDnsRelayServer? ipv6 = null;
            try {
                await ipv4.StartAsync(cancellationToken).ConfigureAwait(false);
                try {
                    ipv6 = new LocalDnsRelayServer(resolver, IPAddress.IPv6Loopback, 53, 64, LogResolutionPath);
                    await ipv6.StartAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is SocketException or PlatformNotSupportedException or NotSupportedException) {
                    if (ipv6 is not null) await ipv6.DisposeAsync().ConfigureAwait(false);
                    ipv6 = null;
                    DnsBrokerLog.Write("relay.ipv6.unavailable", "type=" + exception.GetType().Name);
                }
            }
            catch {
                await ipv4.DisposeAsync().ConfigureAwait(false);
                if (ipv6 is not null) await ipv6.DisposeAsync().ConfigureAwait(false);
                transport.Dispose();
                throw;
            }
            // Fields are published only after both listeners have settled, so ProbeAsync never
            // sees a resolver whose relay failed to start.
            _transport = transport;
            _resolver = resolver;
            _ipv4Relay = ipv4;
            _ipv6Relay = ipv6;
            DnsBrokerLog.Write("relay.started", $"remote={request.RemoteDns};socks={request.SocksHost}:{request.SocksPort}");
        }
        finally {
            _gate.Release();
        }
    }

    public async Task ProbeAsync(CancellationToken cancellationToken) {
        var resolver = _resolver ?? throw new InvalidOperationException("DNS relay is not running");
        var query = CreateProbeQuery();
        var result = await resolver.ResolveAsync(query, cancellationToken).ConfigureAwait(false);
        // An answer that came from any other resolution path still counts as a failed probe, even
        // when it holds addresses.
        bool viaRequestedUpstream = result.Path is DnsResolutionPath.DohOverSocks or DnsResolutionPath.RemoteDnsOverSocks;
        if (!viaRequestedUpstream || !DnsResponseInspector.HasAddressAnswer(query, result.Payload)) {
            throw new IOException($"DNS relay health probe failed via {result.Path}");
        }
        DnsBrokerLog.Write("relay.probe.ok", $"path={result.Path}");
    }

    public async Task PauseAsync(CancellationToken cancellationToken) {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            await StopCoreAsync().ConfigureAwait(false);
            DnsBrokerLog.Write("relay.paused", null);
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// An upstream change is a full restart under the gate, so existing listeners are closed and
    /// rebound.
    /// </summary>
    public Task UpdateUpstreamAsync(DnsProtectionRequest request, CancellationToken cancellationToken) =>
        StartAsync(request, cancellationToken);

    public async Task StopAsync(CancellationToken cancellationToken) {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Fields are cleared before any dispose runs. A throwing IPv4 dispose does not skip the IPv6
    /// one, and all dispose errors are raised together as one AggregateException at the end.
    /// </summary>
    private async Task StopCoreAsync() {
        var ipv4 = _ipv4Relay;
        var ipv6 = _ipv6Relay;
        var transport = _transport;
        _transport = null;
        _resolver = null;
        _ipv4Relay = null;
        _ipv6Relay = null;
        List<Exception>? errors = null;
        if (ipv4 is not null) {
            try { await ipv4.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { (errors ??= []).Add(exception); }
        }
        if (ipv6 is not null) {
            try { await ipv6.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { (errors ??= []).Add(exception); }
        }
        if (ipv4 is not null || ipv6 is not null) DnsBrokerLog.Write("relay.stopped", null);
        // The transport is disposed only after both relays, so listeners stop before the upstream
        // they use is closed.
        transport?.Dispose();
        if (errors is not null) throw new AggregateException("One or more DNS relays could not stop cleanly", errors);
    }

    /// <summary>
    /// Builds a DNS wire-format query for example.com: a 12-byte header with a fixed ID, flags
    /// 0x0100 (recursion desired) and a question count of 1, then the name and type/class. For
    /// example, "example" becomes a length byte 7 followed by 7 ASCII bytes, giving 12 + 13 + 4 =
    /// 29 bytes in total.
    /// </summary>
    private static byte[] CreateProbeQuery() {
        string[] labels = ["example", "com"];
        using var stream = new MemoryStream();
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header, 0x4c49);
        BinaryPrimitives.WriteUInt16BigEndian(header[2..], 0x0100);
        BinaryPrimitives.WriteUInt16BigEndian(header[4..], 1);
        stream.Write(header);
        foreach (string label in labels) {
            // The checked cast throws rather than wrapping if a label is longer than 255
            // characters.
            stream.WriteByte(checked((byte)label.Length));
            stream.Write(Encoding.ASCII.GetBytes(label));
        }
        stream.WriteByte(0);
        // QTYPE 1 (A record) and QCLASS 1 (IN), each as a big-endian 16-bit value.
        stream.Write([0, 1, 0, 1]);
        return stream.ToArray();
    }

    private static void LogResolutionPath(DnsResolutionPath path) =>
        DnsBrokerLog.Write("relay.query", $"path={path}");

    /// <summary>
    /// Only the exception's type name is logged, not its message.
    /// </summary>
    private static void LogResolutionFailure(string path, Exception exception) =>
        DnsBrokerLog.Write("relay.upstream.fail", $"path={path};type={exception.GetType().Name}");
}
