using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using NorveTix.Core.Dns;
using NorveTix.DnsBroker;
using static NorveTix.Core.Dns.DnsProtectionCommand;
using static NorveTix.Core.Dns.DnsProtectionFailureStage;

namespace NorveTix.Tests.Broker;

// Commands go over a real pipe; only the relay runtime and the interface manager are doubles.
public sealed class DnsProtectionCommandHandlerTests : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly DnsInterfaceSnapshot WiFi = new("{1}", "Wi-Fi", "192.0.2.53", "", Ipv4Static: true);
    private readonly List<string> _calls = [];
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string _pipe = "NorveTix.Test." + Guid.NewGuid().ToString("N");
    private readonly SkewedTime _time = new();
    private readonly CancellationTokenSource _stop = new();
    private DnsProtectionFailureStage? _failAt;
    private Task _server = Task.CompletedTask;

    private string StatePath => Path.Combine(_dir, "state.json");
    private string Calls => string.Join(' ', _calls);

    [Fact]
    public async Task Commands_ActivateSwitchAndDeactivate() {
        StartServer();
        var activated = await SendAsync(Activate);
        Assert.True(activated.Success && activated.Active);
        Assert.True(File.Exists(StatePath));
        Assert.True((await SendAsync(Status, null)).Active);
        Assert.True((await SendAsync(PauseForSwitch)).Success);
        Assert.True((await SendAsync(UpdateUpstream)).Success);
        var deactivated = await SendAsync(Deactivate);
        Assert.True(deactivated.Success);
        Assert.False(deactivated.Active);
        Assert.False(File.Exists(StatePath));
        Assert.Equal("capture start probe apply flush pause update probe restore:Wi-Fi stop flush", Calls);
    }

    [Fact]
    public async Task ForeignSessionAndOversizedMessage_AreRefused() {
        StartServer();
        var inactive = await SendAsync(UpdateUpstream, null);
        Assert.Equal(("session_mismatch", ""), (inactive.ErrorCode, Calls));
        await SendAsync(Activate);
        var foreign = await SendAsync(Deactivate, "s2");
        Assert.Equal(("session_mismatch", true), (foreign.ErrorCode, foreign.Active));
        var oversized = await SendRawAsync(Enumerable.Repeat((byte)' ', DnsProtectionProtocol.MaxMessageBytes + 1).ToArray());
        Assert.Equal("message_too_large", oversized.ErrorCode);
        Assert.DoesNotContain("restore:Wi-Fi", _calls);
    }

    [Theory]
    [InlineData(InterfaceCapture, "capture")]
    [InlineData(StateSave, "capture")]
    [InlineData(RelayBind, "capture start stop")]
    [InlineData(UpstreamProbe, "capture start probe stop")]
    [InlineData(DnsApply, "capture start probe apply restore:Wi-Fi stop")]
    [InlineData(DnsFlush, "capture start probe apply flush restore:Wi-Fi stop")]
    public async Task FailedActivation_AnswersItsStageAndUndoesTheStepsDone(DnsProtectionFailureStage stage, string calls) {
        _failAt = stage;
        // A store below a file cannot create its folder.
        var blocker = Path.Combine(_dir, "file");
        File.WriteAllText(blocker, "");
        StartServer(stage == StateSave ? Path.Combine(blocker, "state.json") : StatePath);
        var response = await SendAsync(Activate);
        Assert.Equal((new DnsProtectionException(stage, "").ErrorCode, false), (response.ErrorCode, response.Active));
        Assert.Equal(calls, Calls);
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public async Task Lease_RenewedKeepsSessionAndExpiredDeactivates() {
        StartServer();
        await SendAsync(Activate);
        _time.Advance(TimeSpan.FromSeconds(90));
        Assert.True((await SendAsync(RenewLease)).Success);
        _time.Advance(TimeSpan.FromSeconds(90));
        Assert.True((await SendAsync(Status, null)).Active);
        _time.Advance(TimeSpan.FromSeconds(30));
        Assert.False((await SendAsync(Status, null)).Active);
        Assert.EndsWith("restore:Wi-Fi stop flush", Calls);
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public async Task Lease_TimerDueAMomentEarlyStillExpires() {
        StartServer();
        _time.Skew = TimeSpan.FromMilliseconds(1);
        await SendAsync(Activate);
        _time.Skew = TimeSpan.Zero;
        _time.Advance(TimeSpan.FromMinutes(2));
        _time.Advance(TimeSpan.FromSeconds(1));
        Assert.False((await SendAsync(Status, null)).Active);
    }

    [Fact]
    public async Task Recover_RestoresTheLeftoverStateFile() {
        await new DnsProtectionStateStore(StatePath).SaveAsync(new("crashed", DateTimeOffset.UnixEpoch, [WiFi with { Name = "Ethernet" }]), default);
        StartServer();
        var response = await SendAsync(Recover, null);
        Assert.True(response.Success);
        Assert.Equal("restore:Ethernet stop flush", Calls);
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public async Task Shutdown_DeactivatesAnswersAndEndsTheServer() {
        StartServer();
        await SendAsync(Activate);
        var response = await SendAsync(Shutdown, null);
        Assert.Equal((true, false), (response.Success, response.Active));
        await _server.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.EndsWith("restore:Wi-Fi stop flush", Calls);
    }

    public void Dispose() {
        _stop.Cancel();
        Directory.Delete(_dir, true);
    }

    private void StartServer(string? statePath = null) {
        var handler = new DnsProtectionCommandHandler(new FakeRelay(this), new FakeInterfaces(this), new DnsProtectionStateStore(statePath ?? StatePath), _time, TimeSpan.FromMinutes(2));
        _server = new DnsProtectionPipeServer(handler, _pipe).RunAsync(_stop.Token);
    }

    private Task<DnsProtectionCommandResponse> SendAsync(DnsProtectionCommand command, string? session = "s1") {
        var request = new DnsProtectionPipeRequest(command, session, new DnsProtectionRequest("s1", "127.0.0.1", 1080, "127.0.0.53"));
        return SendRawAsync([.. JsonSerializer.SerializeToUtf8Bytes(request, Json), (byte)'\n']);
    }

    private async Task<DnsProtectionCommandResponse> SendRawAsync(byte[] message) {
        await using var client = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        await client.WriteAsync(message);
        using var reader = new StreamReader(client);
        return JsonSerializer.Deserialize<DnsProtectionCommandResponse>(await reader.ReadLineAsync() ?? "", Json)!;
    }

    private Task Call(string name, DnsProtectionFailureStage? stage = null) {
        _calls.Add(name);
        return stage is not null && stage == _failAt ? Task.FromException(new IOException(name + " failed")) : Task.CompletedTask;
    }

    // Reads the clock a moment ahead of the timers, as the system clock can.
    private sealed class SkewedTime : FakeTimeProvider
    {
        public TimeSpan Skew;
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Skew;
    }

    private sealed class FakeRelay(DnsProtectionCommandHandlerTests test) : IDnsRelayRuntime
    {
        public Task StartAsync(DnsProtectionRequest request, CancellationToken cancellationToken) => test.Call("start", RelayBind);
        public Task ProbeAsync(CancellationToken cancellationToken) => test.Call("probe", UpstreamProbe);
        public Task PauseAsync(CancellationToken cancellationToken) => test.Call("pause");
        public Task UpdateUpstreamAsync(DnsProtectionRequest request, CancellationToken cancellationToken) => test.Call("update");
        public Task StopAsync(CancellationToken cancellationToken) => test.Call("stop");
    }

    private sealed class FakeInterfaces(DnsProtectionCommandHandlerTests test) : IDnsInterfaceManager
    {
        public async Task<IReadOnlyList<DnsInterfaceSnapshot>> CaptureEligibleAsync(CancellationToken cancellationToken) {
            await test.Call("capture", InterfaceCapture);
            return [WiFi];
        }
        public Task ApplyLoopbackAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken) => test.Call("apply", DnsApply);
        public Task RestoreAsync(IReadOnlyList<DnsInterfaceSnapshot> snapshots, CancellationToken cancellationToken) => test.Call("restore:" + snapshots[0].Name);
        public Task FlushResolverCacheAsync(CancellationToken cancellationToken) => test.Call("flush", DnsFlush);
    }
}
