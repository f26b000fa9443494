using NorveTix.Client.Infrastructure;
using NorveTix.Core.Dns;
using NorveTix.DnsBroker;

namespace NorveTix.Tests.Client;

// The client against the broker's own pipe server and command handler; the broker's relay,
// interfaces and state store, the launcher and the orphan probe are doubles.
public sealed class DnsProtectionPipeClientTests
{
    [Fact]
    public async Task Client_drives_the_broker_and_gets_its_refusals_as_errors()
    {
        var broker = new Doubles();
        var pipe = "NorveTix.Test." + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        var handler = new DnsProtectionCommandHandler(broker, broker, broker, TimeProvider.System, TimeSpan.FromMinutes(2));
        var server = new DnsProtectionPipeServer(handler, pipe).RunAsync(stop.Token);
        var client = new DnsProtectionPipeClient(broker, broker, pipe);

        // No state file left: nothing is sent and no broker is started (no UAC prompt).
        await client.RecoverOrphanedAsync(default);
        Assert.Equal(0, broker.Launches);

        await client.ActivateAsync("s1", "127.0.0.1", 1080, "127.0.0.53", default);
        Assert.True((await client.GetStatusAsync(default)).Active);
        broker.FailProbe = true;
        var refused = await Assert.ThrowsAsync<DnsProtectionCommandException>(
            () => client.UpdateUpstreamAsync("s1", "127.0.0.1", 1081, "127.0.0.53", default));
        Assert.Equal("upstream_probe_failed", refused.ErrorCode);
        await client.DeactivateAsync("s1", default);
        Assert.False((await client.GetStatusAsync(default)).Active);

        Assert.Equal("apply restore ", broker.Calls);
        Assert.Null(broker.State);
        Assert.Equal(5, broker.Launches);
        stop.Cancel();
        await server;
    }

    private sealed class Doubles : IDnsRelayRuntime, IDnsInterfaceManager, IDnsProtectionStateStore, IDnsBrokerLauncher, IDnsOrphanStateProbe
    {
        public bool FailProbe;
        public int Launches;
        public string Calls = "";
        public DnsProtectionState? State;

        public Task EnsureRunningAsync(CancellationToken cancellationToken) => Done(Launches++);
        public bool Exists() => false;
        public Task StartAsync(DnsProtectionRequest request, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task ProbeAsync(CancellationToken cancellationToken) => FailProbe ? Task.FromException(new IOException("no answer")) : Task.CompletedTask;
        public Task PauseAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task UpdateUpstreamAsync(DnsProtectionRequest request, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<IReadOnlyList<DnsInterfaceSnapshot>> CaptureEligibleAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<DnsInterfaceSnapshot>>([new("{1}", "Wi-Fi", "", "")]);
        public Task ApplyLoopbackAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken) => Done(Calls += "apply ");
        public Task RestoreAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken) => Done(Calls += "restore ");
        public Task FlushResolverCacheAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SaveAsync(DnsProtectionState state, CancellationToken cancellationToken) => Done(State = state);
        public Task<DnsProtectionState?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(State);
        public Task DeleteAsync(CancellationToken cancellationToken) => Done(State = null);

        private static Task Done(object? _) => Task.CompletedTask;
    }
}
