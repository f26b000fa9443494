/*
 * Drives MainViewModel end to end against the shared Service class fixture, with the real
 * ControlClient, PlanSummaryClient, upgrade service and DesktopAuthFlow all sharing one HttpClient
 * whose Recorder handler logs each request as "METHOD path". The Windows proxy adapter, the secret
 * store and the latency probe are small in-memory classes that record calls or hand back an answer
 * the test controls. Each test builds a fresh view model through Create and issues commands as the
 * UI would. The commands start asynchronous work and return at once, so tests poll with Until.
 * SignInAsync is the shared precondition for the connect, latency and shutdown tests and leaves
 * the view model in NodeSelected.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Time.Testing;
using NorveTix.Client.Infrastructure;
using NorveTix.Client.ViewModels;
using NorveTix.Core.Authentication;
using NorveTix.Core.Control;
using NorveTix.Core.Plans;
using NorveTix.Core.Security;
using NorveTix.Core.Sessions;
using NorveTix.Core.Windows;
using Service = NorveTix.Tests.Client.ClientNetworkTests.StandIn;

namespace NorveTix.Tests.Client;

/// <summary>
/// The view model joined as MainWindow joins it, against the service stand-in; only the Windows
/// proxy, the secret store (and, for ICMP, the latency probe) are doubles.
/// </summary>
public sealed class MainViewModelTests(Service standIn) : IClassFixture<Service>
{
    /// <summary>
    /// xUnit builds a new instance of this class for every test, so these recorders start empty
    /// each time while the Service fixture is shared across the class.
    /// </summary>
    private readonly Proxy _proxy = new();
    private readonly Secrets _secrets = new();
    private readonly Recorder _recorder = new();

    /// <summary>
    /// Every client gets the same HttpClient, so Recorder.Paths sees all traffic, including the
    /// simulated browser's. allowLoopbackHttp is false, so ControlClient accepts standIn.Base only
    /// if it is https (see ControlClientTests). probe and time stay null unless a test supplies
    /// them.
    /// </summary>
    private MainViewModel Create(INodeLatencyProbe? probe = null, TimeProvider? time = null)
    {
        var http = new HttpClient(_recorder);
        var control = new ControlClient(http, null, null, apiBases: [standIn.Base], allowLoopbackHttp: false, platform: "windows", locale: "en", "1.0.0", 3);
        return new MainViewModel(control, new CalrezoSdkHelperDataPlane(), _proxy, _secrets,
            new UpgradePackageService(http, new ClientNetworkTests.Signed("CN=NorveTix Test"), "NorveTix Test"), "1.0.0", probe, time,
            new NoopDnsProtectionClient(), new PlanSummaryClient(http, [standIn.Base]),
            new DesktopAuthFlow(new DesktopAuthClient(http, [standIn.Base]), new User(http)));
    }

    [Fact]
    public async Task SignInRefusesAnEmptyFieldThenShowsTheServiceRefusalThenSignsInSavesAndLoads()
    {
        var vm = Create();
        vm.Username = Service.Email;
        // With the password still empty, the command refuses locally: the status asks for both
        // fields and no request reaches the recorder.
        vm.LoginCommand.Execute(null);
        Assert.Equal("Enter your email and password.", vm.StatusText);
        Assert.Empty(_recorder.Paths);

        vm.Password = "wrong";
        vm.LoginCommand.Execute(null);
        // The service refuses the wrong password, and the view model drops back to Unauthenticated
        // with the localized refusal text.
        await Until(() => vm.ConnectionState == CalrezoConnectionState.Unauthenticated);
        Assert.Equal("The e-mail address or password is wrong.", vm.StatusText);

        // A successful sign-in saves the typed credentials, loads the nodes in service order,
        // selects the first one and puts the plan name on the first line of PlanText.
        await SignInAsync(vm);
        Assert.Equal((Service.Email, Service.Password), _secrets.Saved);
        Assert.Equal(["Tokyo 1", "Taipei 1"], vm.Nodes.Select(node => node.Node.Name));
        Assert.Same(vm.Nodes[0], vm.SelectedNode);
        Assert.StartsWith("Trial\n", vm.PlanText);
    }

    [Fact]
    public async Task BrowserSignInTakesTheAccountFromTheBrowserAndSavesNoPassword()
    {
        var vm = Create();
        // User answers the authorization page with the service's credentials, so the view model
        // signs in with an account it learns from the browser and has no password to save.
        vm.BrowserLoginCommand.Execute(null);
        await Until(() => vm.ConnectionState == CalrezoConnectionState.NodeSelected);

        Assert.Equal(Service.Email, vm.Username);
        Assert.Null(_secrets.Saved);
        Assert.Contains("GET /v1/ping", _recorder.Paths);
    }

    [Fact]
    public async Task ConnectsSwitchesAndDisconnectsThroughTheLocalProxy()
    {
        var vm = Create();
        await SignInAsync(vm);

        vm.ConnectCommand.Execute(null);
        await Until(() => vm.ConnectionState == CalrezoConnectionState.Connected);
        // The port is whatever the local proxy bound; Proxy stores it when apply is called, and
        // apply comes right after the current settings are captured.
        var port = _proxy.Port;
        Assert.Equal(["capture", $"apply 127.0.0.1:{port}"], _proxy.Calls);
        await EchoesThroughAsync(port);

        // Changing the selection while connected reconnects: a second POST /v1/connect is sent,
        // the same local port keeps working, and the state stays Connected.
        vm.SelectedNode = vm.Nodes[1];
        await Until(() => vm.StatusText == "Connected to Taipei 1.");
        Assert.Equal(CalrezoConnectionState.Connected, vm.ConnectionState);
        Assert.Equal(2, _recorder.Paths.Count(path => path == "POST /v1/connect"));
        await EchoesThroughAsync(port);

        vm.DisconnectCommand.Execute(null);
        await Until(() => vm.ConnectionState == CalrezoConnectionState.Disconnected);
        // Disconnect restores the captured settings and closes the local listener, so a new
        // connection to the old port is refused.
        Assert.Equal("restore", _proxy.Calls[^1]);
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task LatencyRefreshRunsThenCoolsDownOnTheTimeProvider()
    {
        // The cooldown runs on this FakeTimeProvider, so the test moves time forward instead of
        // waiting it out.
        var time = new FakeTimeProvider();
        var probe = new Probe();
        var vm = Create(probe, time);
        await SignInAsync(vm);

        // Probe.Answer has not completed yet, so the refresh is still Running when read.
        // Completing it gives 12 ms to every node, because Probe ignores the host.
        vm.RefreshLatencyCommand.Execute(null);
        Assert.Equal(LatencyRefreshState.Running, vm.LatencyState);
        probe.Answer.SetResult(new NodeLatencyProbeResult(NodeLatencyLevel.Good, TimeSpan.FromMilliseconds(12)));
        await Until(() => vm.LatencyState == LatencyRefreshState.Cooldown);
        Assert.Equal(["12 ms", "12 ms"], vm.Nodes.Select(node => node.LatencyText));
        Assert.False(vm.RefreshLatencyCommand.CanExecute(null));

        // The cooldown lasts 30 seconds of provider time: after 29 it still holds, and the 30th
        // second returns the state to Idle and re-enables the command.
        time.Advance(TimeSpan.FromSeconds(29));
        Assert.Equal(LatencyRefreshState.Cooldown, vm.LatencyState);
        time.Advance(TimeSpan.FromSeconds(1));
        await Until(() => vm.RefreshLatencyCommand.CanExecute(null));
        Assert.Equal(LatencyRefreshState.Idle, vm.LatencyState);
    }

    [Fact]
    public async Task StartRecoversFillsTheSavedCredentialsAndTheUpgradeDownloadsToReadyToInstall()
    {
        // Credentials already in the store are copied into the fields at start. The proxy adapter
        // is only asked to recover, with no capture or apply.
        _secrets.Saved = ("saved@example.test", "saved password");
        var vm = Create();
        await vm.InitializeAsync();
        Assert.Equal(["recover"], _proxy.Calls);
        Assert.Equal(("saved@example.test", "saved password"), (vm.Username, vm.Password));
        // The service offers 1.1.0 against the client version 1.0.0 given in Create, so an upgrade
        // is Available.
        Assert.Equal(UpgradeWorkflowState.Available, vm.UpgradeState);
        Assert.Contains("1.1.0", vm.UpgradePromptMessage);

        // The package is downloaded into a NorveTix folder under the temp path. Files that were
        // there before are kept, and only the new ones are deleted, so each run cleans up after
        // itself.
        var folder = Path.Combine(Path.GetTempPath(), "NorveTix");
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
        await vm.BeginUpgradeDownloadAsync();
        foreach (var file in Directory.GetFiles(folder).Except(before)) File.Delete(file);

        Assert.Equal(UpgradeWorkflowState.ReadyToInstall, vm.UpgradeState);
        Assert.Equal("The update is verified and ready to install.", vm.StatusText);
        Assert.Equal("Restart and install", vm.UpgradeActionText);
    }

    [Fact]
    public void LanguageSwitchRaisesEveryTextTheTrayTextsIncluded()
    {
        var vm = Create();
        var raised = new List<string?>();
        // Collects every raised property name, so the assertions can check for names that are not
        // bound as ordinary properties.
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        vm.Language = "日本語";

        Assert.Contains(nameof(vm.TrayShowText), raised);
        Assert.Contains(nameof(vm.TrayExitText), raised);
        // "Item[]" is the name WPF bindings watch for indexer changes, so lookups such as
        // vm["SignIn"] refresh after the switch.
        Assert.Contains("Item[]", raised);
        Assert.Equal(("NorveTix を表示", "ログイン"), (vm.TrayShowText, vm["SignIn"]));
    }

    [Fact]
    public async Task ShutdownKeepsWhatItCouldNotRestoreAndSucceedsOnTheNextTry()
    {
        var vm = Create();
        await SignInAsync(vm);
        vm.ConnectCommand.Execute(null);
        await Until(() => vm.ConnectionState == CalrezoConnectionState.Connected);

        // From here the proxy restore fails and every HTTP request throws before sending, so the
        // first shutdown can neither restore nor sign out.
        _proxy.FailRestore = _recorder.Offline = true;
        // A failed restore makes ShutdownAsync return false and puts the view model in Error. The
        // failure text appears only once ReportNetworkRestoreFailure is called.
        Assert.False(await vm.ShutdownAsync(CancellationToken.None));
        Assert.Equal(CalrezoConnectionState.Error, vm.ConnectionState);
        vm.ReportNetworkRestoreFailure();
        Assert.StartsWith("The network settings could not be restored.", vm.StatusText);

        // A refused sign-out does not fail the shutdown; the next one signs out.
        _proxy.FailRestore = false;
        // With restore working again but the network still down, shutdown succeeds and reaches
        // Disconnected. Two restore calls in total show the captured settings were kept for this
        // second try.
        Assert.True(await vm.ShutdownAsync(CancellationToken.None));
        Assert.Equal(CalrezoConnectionState.Disconnected, vm.ConnectionState);
        Assert.Equal(["restore", "restore"], _proxy.Calls.Where(call => call == "restore"));
        // Back online, with the log cleared, two more shutdowns send exactly one logout: the first
        // signs out the session kept from the refused sign-out, and the second has nothing left to
        // do.
        _recorder.Offline = false;
        _recorder.Paths.Clear();
        Assert.True(await vm.ShutdownAsync(CancellationToken.None));
        Assert.True(await vm.ShutdownAsync(CancellationToken.None));
        Assert.Single(_recorder.Paths, "POST /v1/logout");
    }

    private static async Task SignInAsync(MainViewModel vm)
    {
        (vm.Username, vm.Password) = (Service.Email, Service.Password);
        vm.LoginCommand.Execute(null);
        await Until(() => vm.ConnectionState == CalrezoConnectionState.NodeSelected);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 10 ms against a 10-second wall-clock deadline. It uses DateTime.UtcNow, so
        // advancing a FakeTimeProvider never shortens the wait. The assertion fails once the
        // deadline has passed.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !condition(); await Task.Delay(10))
            Assert.True(DateTime.UtcNow < deadline, "The view model did not get there in time.");
    }

    /// <summary>
    /// A CONNECT through the local HTTP proxy reaches the stand-in's node, which echoes the stream.
    /// </summary>
    private static async Task EchoesThroughAsync(int port)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        // Two round trips on one connection. The CONNECT request must get the 200 reply; after
        // that, raw bytes must come back unchanged through the node. Each read waits for exactly
        // the expected length, for at most 10 seconds.
        foreach (var (sent, answer) in new[] { ("CONNECT example.test:443 HTTP/1.1\r\nHost: example.test:443\r\n\r\n", "HTTP/1.1 200 Connection Established\r\n\r\n"), ("ping", "ping") })
        {
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(sent));
            var received = new byte[answer.Length];
            await stream.ReadExactlyAsync(received).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(answer, System.Text.Encoding.ASCII.GetString(received));
        }
    }

    /// <summary>
    /// Logs each request before it is sent, even when Offline throws instead of sending. The inner
    /// handler ignores the system proxy and does not follow redirects, so User can read the
    /// Location header itself. A ConcurrentQueue is used because requests come from background
    /// tasks.
    /// </summary>
    private sealed class Recorder() : DelegatingHandler(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false })
    {
        public ConcurrentQueue<string> Paths { get; } = new();
        public bool Offline { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Enqueue($"{request.Method} {request.RequestUri!.AbsolutePath}");
            return Offline ? throw new HttpRequestException("The network is down.") : base.SendAsync(request, cancellationToken);
        }
    }

    private sealed class Proxy : IWindowsProxyAdapter
    {
        public List<string> Calls { get; } = [];
        public int Port { get; private set; }
        public bool FailRestore { get; set; }

        public Task<WindowsProxySnapshot> CaptureAsync(CancellationToken cancellationToken)
        {
            Calls.Add("capture");
            // Every capture returns the same empty snapshot, so restore receives it unchanged.
            return Task.FromResult(new WindowsProxySnapshot(0, null, null, null));
        }

        public Task ApplyLocalProxyAsync(string host, int httpPort, CancellationToken cancellationToken)
        {
            // The assignment inside the interpolation stores the bound port and logs it in one
            // step.
            Calls.Add($"apply {host}:{Port = httpPort}");
            return Task.CompletedTask;
        }

        public Task RestoreAsync(WindowsProxySnapshot snapshot, CancellationToken cancellationToken)
        {
            Calls.Add("restore");
            // Failure comes back as a faulted task, so the exception surfaces when the view model
            // awaits the restore.
            return FailRestore ? Task.FromException(new IOException("The proxy settings are locked.")) : Task.CompletedTask;
        }

        public Task RecoverAsync(CancellationToken cancellationToken)
        {
            Calls.Add("recover");
            return Task.CompletedTask;
        }
    }

    private sealed class Secrets : ISecretStore
    {
        /// <summary>
        /// null means nothing is stored. Tests set it directly to simulate credentials saved by an
        /// earlier run.
        /// </summary>
        public (string Username, string Password)? Saved { get; set; }

        public Task SaveCredentialsAsync(string username, string password, CancellationToken cancellationToken)
        {
            Saved = (username, password);
            return Task.CompletedTask;
        }

        public Task<(string Username, string Password)?> ReadCredentialsAsync(CancellationToken cancellationToken) => Task.FromResult(Saved);

        public Task ClearCredentialsAsync(CancellationToken cancellationToken)
        {
            Saved = null;
            return Task.CompletedTask;
        }
    }

    private sealed class Probe : INodeLatencyProbe
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's SetResult call from running the view
        /// model's continuation inline on the test thread.
        /// </summary>
        public TaskCompletionSource<NodeLatencyProbeResult> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<NodeLatencyProbeResult> ProbeAsync(string host, TimeSpan timeout, CancellationToken cancellationToken) => Answer.Task;
    }

    /// <summary>
    /// Plays the user at the browser: signs in on the page and follows the redirect to the client.
    /// </summary>
    private sealed class User(HttpClient browser) : ISystemBrowserLauncher
    {
        /// <summary>
        /// Runs in the background so Open returns at once, as launching a browser would. It posts
        /// the form, then GETs the Location of the reply; that only works because Recorder does not
        /// follow redirects.
        /// </summary>
        public void Open(Uri uri) => _ = Task.Run(async () =>
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = Service.Email, ["password"] = Service.Password });
            using var approved = await browser.PostAsync(uri, form);
            await browser.GetStringAsync(approved.Headers.Location);
        });
    }
}
