/*
 * Drives the main window through sign-in, node loading, connecting, switching nodes and
 * disconnecting, and runs the upgrade check, download and launch. ConnectionState records the
 * stage. Together with the connection fields _endpoints, _proxySnapshot and _dnsSessionId, it
 * decides which commands can run. Those fields are set step by step while connecting and cleared
 * one by one by TearDownAsync, so a partly built or partly undone connection still counts as a
 * connection. Service calls go through TryAsync or ChangeNodeAsync, which log a failure and put
 * its message in StatusText instead of throwing.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using NorveTix.Client.Infrastructure;
using NorveTix.Core.Control;
using NorveTix.Core.Models;
using NorveTix.Core.Plans;
using NorveTix.Core.Security;
using NorveTix.Core.Sessions;
using NorveTix.Core.Windows;
using static NorveTix.Core.Sessions.CalrezoConnectionState;

namespace NorveTix.Client.ViewModels;

/// <summary>
/// The main window's state: sign-in, nodes, the tunnel with its system proxy and DNS protection,
/// the upgrade workflow and every text in the chosen language. Errors end up in StatusText.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The loopback address given both to the system proxy and to DNS protection for reaching the
    /// local listeners.
    /// </summary>
    private const string LocalHost = "127.0.0.1";
    private static readonly TimeSpan LatencyProbeTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// After a latency run the command stays disabled for this long, measured on the injected
    /// TimeProvider.
    /// </summary>
    private static readonly TimeSpan LatencyCooldown = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Well inside the broker's lease, so one failed renewal does not end the protection.
    /// </summary>
    private static readonly TimeSpan LeaseRenewInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Parallel arrays: the index of a name gives its language code and its column in Texts.
    /// </summary>
    private static readonly string[] LanguageNames = ["English", "日本語", "繁體中文"];
    private static readonly string[] LanguageCodes = ["en", "ja", "zh-TW"];

    /// <summary>
    /// Each text in English, Japanese and Traditional Chinese, in the order of LanguageNames. A key
    /// that names a property is read through it; the others through the indexer or T.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["Email"] = ["Email", "メールアドレス", "電子郵件"],
        ["Password"] = ["Password", "パスワード", "密碼"],
        ["SignIn"] = ["Sign in", "ログイン", "登入"],
        ["BrowserSignIn"] = ["Sign in with browser", "ブラウザでログイン", "使用瀏覽器登入"],
        ["CreateAccount"] = ["Create account", "アカウント作成", "建立帳號"],
        ["Plan"] = ["Plan", "プラン", "方案"],
        ["Nodes"] = ["Nodes", "ノード", "節點"],
        ["RefreshLatency"] = ["Test latency", "遅延を測定", "測試延遲"],
        ["Connect"] = ["Connect", "接続", "連線"],
        ["Disconnect"] = ["Disconnect", "切断", "中斷連線"],
        ["About"] = ["About", "バージョン情報", "關於"],
        ["Terms"] = ["Terms of Use", "利用規約", "使用條款"],
        ["Privacy"] = ["Privacy Policy", "プライバシーポリシー", "隱私政策"],
        ["Expires"] = ["Expires {0:yyyy-MM-dd}", "有効期限 {0:yyyy-MM-dd}", "到期日 {0:yyyy-MM-dd}"],
        ["EmptyFields"] = ["Enter your email and password.", "メールアドレスとパスワードを入力してください。", "請輸入電子郵件與密碼。"],
        ["SigningIn"] = ["Signing in…", "ログイン中…", "登入中…"],
        ["WaitingForBrowser"] = ["Finish signing in in your browser.", "ブラウザでログインを完了してください。", "請在瀏覽器中完成登入。"],
        ["SignedIn"] = ["Signed in as {0}.", "{0} としてログインしました。", "已登入：{0}。"],
        ["Connected"] = ["Connected to {0}.", "{0} に接続しました。", "已連線至 {0}。"],
        ["Disconnected"] = ["Disconnected.", "切断しました。", "已中斷連線。"],
        ["NetworkRestoreFailed"] = ["The network settings could not be restored. Check your connection, then exit again.", "ネットワーク設定を復元できませんでした。接続を確認してから、もう一度終了してください。", "無法還原網路設定。請檢查連線後再結束一次。"],
        ["StateIdle"] = ["Not connected", "未接続", "未連線"],
        ["StateConnecting"] = ["Connecting…", "接続中…", "連線中…"],
        ["StateSwitching"] = ["Switching node…", "ノードを切り替え中…", "正在切換節點…"],
        ["StateConnected"] = ["Connected", "接続済み", "已連線"],
        ["StateDisconnecting"] = ["Disconnecting…", "切断中…", "正在中斷連線…"],
        ["StateError"] = ["Error", "エラー", "錯誤"],
        ["CancelUpgrade"] = ["Cancel update", "更新を取り消す", "取消更新"],
        ["UpgradeDownloading"] = ["Downloading update… {0}", "アップデートをダウンロード中… {0}", "正在下載更新… {0}"],
        ["UpgradeReady"] = ["The update is verified and ready to install.", "アップデートの検証が完了し、インストールできます。", "更新已驗證，可以安裝。"],
        ["UpgradeCancelled"] = ["The update download was cancelled.", "アップデートのダウンロードを取り消しました。", "已取消下載更新。"],
        ["UpgradeFailed"] = ["The update failed: {0}", "アップデートに失敗しました: {0}", "更新失敗：{0}"],
        [nameof(UpgradePromptTitle)] = ["Update available", "アップデートがあります", "有可用的更新"],
        [nameof(UpgradePromptMessage)] = ["Version {0} is available. Download and verify it now?", "バージョン {0} が利用可能です。今すぐダウンロードして検証しますか？", "已有 {0} 版可用。要立即下載並驗證嗎？"],
        [nameof(UpgradeInstallPromptMessage)] = ["Version {0} is ready. NorveTix will close and start the installer.", "バージョン {0} の準備ができました。NorveTix を終了してインストーラーを起動します。", "{0} 版已就緒。NorveTix 將關閉並啟動安裝程式。"],
        [nameof(UpgradeLaterText)] = ["Later", "後で", "稍後"],
        [nameof(UpgradeDownloadText)] = ["Download", "ダウンロード", "下載"],
        [nameof(UpgradeRestartInstallText)] = ["Restart and install", "再起動してインストール", "重新啟動並安裝"],
        [nameof(TrayShowText)] = ["Show NorveTix", "NorveTix を表示", "顯示 NorveTix"],
        [nameof(TrayExitText)] = ["Exit", "終了", "結束"],
    };

    private readonly IControlClient _control;
    private readonly ICalrezoDataPlane _dataPlane;
    private readonly IWindowsProxyAdapter _proxy;
    private readonly ISecretStore _secrets;
    private readonly IUpgradePackageService _upgrades;
    private readonly string _version;
    private readonly INodeLatencyProbe _latencyProbe;
    private readonly TimeProvider _time;
    private readonly IDnsProtectionClient _dns;
    private readonly IPlanSummaryClient _plans;
    private readonly IDesktopAuthFlow _authFlow;
    private readonly object _upgradeLock = new();
    /// <summary>
    /// Null until a sign-in succeeds; only a successful logout in ShutdownAsync clears it.
    /// </summary>
    private CalrezoSession? _session;
    /// <summary>
    /// Used once: LoginAsync reads it and sets it back to null.
    /// </summary>
    private Uri? _registrationApiBase;
    private CalrezoPlanSummary? _plan;
    /// <summary>
    /// This field, _proxySnapshot and _dnsSessionId each stay set until their own undo step
    /// succeeds; HasConnection is true while any of them is set.
    /// </summary>
    private DataPlaneEndpoints? _endpoints;
    private WindowsProxySnapshot? _proxySnapshot;
    private string? _dnsSessionId;
    /// <summary>
    /// The node the tunnel runs through now; picking a different SelectedNode while connected
    /// starts a switch.
    /// </summary>
    private NodeItem? _connectedNode;
    /// <summary>
    /// Cancelled by TearDownAsync to end the renewal loop started by ConnectAsync.
    /// </summary>
    private CancellationTokenSource? _leaseRenewal;
    private CalrezoUpgradeCheckResult? _release;
    /// <summary>
    /// Non-null only while a download runs; progress reports compare against it under _upgradeLock.
    /// </summary>
    private CancellationTokenSource? _upgradeDownload;
    private VerifiedUpgradePackage? _upgradePackage;

    public MainViewModel(
        IControlClient controlClient,
        ICalrezoDataPlane dataPlane,
        IWindowsProxyAdapter proxyAdapter,
        ISecretStore secretStore,
        IUpgradePackageService upgradePackageService,
        string version,
        INodeLatencyProbe? latencyProbe,
        TimeProvider? timeProvider,
        IDnsProtectionClient dnsProtectionClient,
        IPlanSummaryClient planSummaryClient,
        IDesktopAuthFlow desktopAuthFlow)
    {
        _control = controlClient;
        _dataPlane = dataPlane;
        _proxy = proxyAdapter;
        _secrets = secretStore;
        _upgrades = upgradePackageService;
        _version = version;
        // The latency probe and the clock are optional; the defaults are the ICMP probe and the
        // system clock.
        _latencyProbe = latencyProbe ?? new IcmpNodeLatencyProbe();
        _time = timeProvider ?? TimeProvider.System;
        _dns = dnsProtectionClient;
        _plans = planSummaryClient;
        _authFlow = desktopAuthFlow;
        LoginCommand = new AsyncRelayCommand(LoginAsync, CanSignIn);
        BrowserLoginCommand = new AsyncRelayCommand(BrowserLoginAsync, CanSignIn);
        // Latency can be refreshed only when no run or cooldown is active and there are nodes to
        // probe.
        RefreshLatencyCommand = new AsyncRelayCommand(RefreshLatencyAsync, () => LatencyState == LatencyRefreshState.Idle && Nodes.Count > 0);
        // Connect needs the sign-in conditions plus a session and a chosen node.
        ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => CanSignIn() && _session is not null && SelectedNode is not null);
        // The button passes no token, so a teardown started there cannot be cancelled.
        DisconnectCommand = new AsyncRelayCommand(() => DisconnectAsync(CancellationToken.None), () => !Busy && HasConnection);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AsyncRelayCommand LoginCommand { get; }
    public AsyncRelayCommand BrowserLoginCommand { get; }
    public AsyncRelayCommand RefreshLatencyCommand { get; }
    public AsyncRelayCommand ConnectCommand { get; }
    public AsyncRelayCommand DisconnectCommand { get; }

    public string Username { get; set => Set(ref field, value); } = "";

    /// <summary>
    /// Not bound: the window copies it to and from its password boxes.
    /// </summary>
    public string Password { get; set; } = "";

    public string StatusText { get; set => Set(ref field, value); } = "";

    public IReadOnlyList<string> Languages => LanguageNames;

    /// <summary>
    /// One of Languages; any other value reads as English. A change raises every text and reloads
    /// the plan in the new language.
    /// </summary>
    public string Language
    {
        get;
        set
        {
            // Set returns false for an unchanged value, so choosing the current language again
            // raises nothing and reloads no plan.
            if (!Set(ref field, value)) return;
            // Item[] is the indexer's property name and refreshes every binding made through
            // this[key]; the computed texts that read T indirectly are added by name.
            foreach (var name in Texts.Keys.Concat(["Item[]", nameof(ConnectionStateText), nameof(UpgradeActionText), nameof(PlanText)]))
                OnPropertyChanged(name);
            // Not awaited; LoadPlanAsync catches its own failures through TryAsync and returns at
            // once when signed out.
            _ = LoadPlanAsync();
        }
    } = LanguageNames[0];

    public string this[string key] => T(key);

    public CalrezoConnectionState ConnectionState
    {
        get;
        private set
        {
            if (!Set(ref field, value)) return;
            OnPropertyChanged(nameof(ConnectionStateText));
            RefreshCommands();
        }
    }

    /// <summary>
    /// The fallback covers states without their own text, such as Authenticating, NodeLoading,
    /// Authenticated and NodeSelected; for example, Switching reads the StateSwitching entry.
    /// </summary>
    public string ConnectionStateText => T(ConnectionState switch
    {
        Connecting or Switching or Connected or Disconnecting or Error => "State" + ConnectionState,
        _ => "StateIdle"
    });

    public IReadOnlyList<NodeItem> Nodes
    {
        get;
        private set
        {
            if (Set(ref field, value)) RefreshCommands();
        }
    } = [];

    /// <summary>
    /// Choosing another node while connected switches the tunnel to it.
    /// </summary>
    public NodeItem? SelectedNode
    {
        get;
        set
        {
            if (!Set(ref field, value)) return;
            // A switch starts only from Connected and only for a node other than the connected
            // one; selecting the connected node again changes nothing.
            if (ConnectionState == Connected && value is not null && value != _connectedNode)
                _ = SwitchAsync(value);
            else if (_session is not null && !Busy && !HasConnection)
                ConnectionState = value is null ? Authenticated : NodeSelected;
            RefreshCommands();
        }
    }

    /// <summary>
    /// For example, a plan with an expiry gives three lines: the name, the summary, and the
    /// localized expiry date in local time as yyyy-MM-dd.
    /// </summary>
    public string PlanText => _plan is null ? ""
        : $"{_plan.Name}\n{_plan.Summary}" + (_plan.ExpiresAt is { } expiresAt ? "\n" + F("Expires", expiresAt.ToLocalTime()) : "");

    public LatencyRefreshState LatencyState
    {
        get;
        private set
        {
            if (Set(ref field, value)) RefreshCommands();
        }
    }

    public UpgradeWorkflowState UpgradeState
    {
        get;
        private set
        {
            if (!Set(ref field, value)) return;
            OnPropertyChanged(nameof(UpgradeActionText));
            OnPropertyChanged(nameof(IsUpgradeActionVisible));
        }
    }

    /// <summary>
    /// The upgrade button's label; empty when the workflow offers no action.
    /// </summary>
    public string UpgradeActionText => UpgradeState switch
    {
        UpgradeWorkflowState.Available => UpgradePromptTitle,
        UpgradeWorkflowState.Downloading or UpgradeWorkflowState.Verifying => T("CancelUpgrade"),
        UpgradeWorkflowState.ReadyToInstall => UpgradeRestartInstallText,
        _ => ""
    };

    public bool IsUpgradeActionVisible => UpgradeActionText.Length > 0;

    /// <summary>
    /// With no argument, T uses the calling property's name as the key, so each of these properties
    /// needs a Texts entry under its own nameof.
    /// </summary>
    public string UpgradePromptTitle => T();
    /// <summary>
    /// A null version formats as an empty string inside the message.
    /// </summary>
    public string UpgradePromptMessage => F(nameof(UpgradePromptMessage), _release?.LatestVersion);
    public string UpgradeInstallPromptMessage => F(nameof(UpgradeInstallPromptMessage), _upgradePackage?.Version);
    public string UpgradeLaterText => T();
    public string UpgradeDownloadText => T();
    public string UpgradeRestartInstallText => T();
    public string TrayShowText => T();
    public string TrayExitText => T();

    /// <summary>
    /// Any stage with work in progress; commands that change the connection stay disabled during
    /// it.
    /// </summary>
    private bool Busy => ConnectionState is Authenticating or NodeLoading or Connecting or Switching or Disconnecting;
    private bool HasConnection => _endpoints is not null || _proxySnapshot is not null || _dnsSessionId is not null;
    /// <summary>
    /// IndexOf returns -1 for an unknown name; Math.Max turns that into 0, the English entry.
    /// </summary>
    private string LanguageCode => LanguageCodes[Math.Max(0, Array.IndexOf(LanguageNames, Language))];

    /// <summary>
    /// Puts back what a crashed run left behind, fills the saved credentials and checks for an
    /// upgrade; a failed step does not stop the next.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Recovery comes first, so proxy and DNS changes left by a crashed run are undone before
        // the user can connect again.
        await TryAsync(() => _proxy.RecoverAsync(CancellationToken.None), "proxy.recover");
        await TryAsync(() => _dns.RecoverOrphanedAsync(CancellationToken.None), "dns.recover");
        await TryAsync(async () =>
        {
            if (await _secrets.ReadCredentialsAsync(CancellationToken.None) is { } saved)
                (Username, Password) = saved;
        }, "credentials.read");
        // Set before the call so the UI shows the check as running while it awaits.
        UpgradeState = UpgradeWorkflowState.Checking;
        // An offer needs both HasUpgrade and a download URL; a successful check without them gives
        // Unavailable, and a check that throws gives Failed.
        UpgradeState = await TryAsync(async () => _release = await _control.CheckForUpgradeAsync(CancellationToken.None), "upgrade.check")
            ? _release is { HasUpgrade: true, DownloadUrl: not null } ? UpgradeWorkflowState.Available : UpgradeWorkflowState.Unavailable
            : UpgradeWorkflowState.Failed;
    }

    /// <summary>
    /// The next password sign-in tries the base the account was just created on first.
    /// </summary>
    public void UseRegistrationApiBaseForNextLogin(Uri apiBase) => _registrationApiBase = apiBase;

    /// <summary>
    /// Disconnects, stops the DNS broker and signs out; true when the network and the broker were
    /// put back, whether or not the sign-out reached the service.
    /// </summary>
    public async Task<bool> ShutdownAsync(CancellationToken cancellationToken)
    {
        // Cancelling first lets a running download end as Cancelled instead of continuing through
        // shutdown.
        _upgradeDownload?.Cancel();
        // With no connection parts held there is nothing to undo, and that part counts as done.
        var completed = !HasConnection || await DisconnectAsync(cancellationToken);
        // &= keeps a false from the disconnect even when the broker stops without error.
        completed &= await TryAsync(() => _dns.ShutdownBrokerAsync(cancellationToken), "dns.shutdown-broker");
        // A failed logout leaves _session set and does not change the result.
        if (_session is { } session && await TryAsync(() => _control.LogoutAsync(session, cancellationToken), "logout"))
            _session = null;
        return completed;
    }

    public void ReportNetworkRestoreFailure() => StatusText = T("NetworkRestoreFailed");

    public void CancelUpgradeDownload() => _upgradeDownload?.Cancel();

    /// <summary>
    /// Downloads and verifies the offered package, reporting progress in StatusText.
    /// </summary>
    public async Task BeginUpgradeDownloadAsync()
    {
        // Runs only from Available with a release in hand, so a second request during a download
        // does nothing.
        if (UpgradeState != UpgradeWorkflowState.Available || _release is not { } release) return;
        var download = new CancellationTokenSource();
        _upgradeDownload = download;
        UpgradeState = UpgradeWorkflowState.Downloading;
        // Reports can arrive after the call ended; the lock and the check drop those.
        var progress = new Progress<UpgradePackageProgress>(report =>
        {
            lock (_upgradeLock)
            {
                // Once the download has ended the field is null, and a later download holds a
                // different source, so stale reports fail this test.
                if (_upgradeDownload != download) return;
                // Having received the total means the bytes are in and verification is running;
                // with an unknown total the state stays Downloading.
                UpgradeState = report.TotalBytes is long total && report.BytesReceived >= total ? UpgradeWorkflowState.Verifying : UpgradeWorkflowState.Downloading;
                // For example, 5,242,880 of 10,485,760 bytes shows 50% (integer division
                // truncates); with no total, 3,145,728 bytes shows 3.0 MB.
                StatusText = F("UpgradeDownloading", report.TotalBytes is long size and > 0 ? $"{report.BytesReceived * 100 / size}%" : $"{report.BytesReceived / 1048576.0:0.0} MB");
            }
        });
        Exception? failure = null;
        try
        {
            _upgradePackage = await _upgrades.DownloadAndVerifyAsync(release, progress, download.Token);
        }
        catch (Exception exception)
        {
            failure = exception;
            ClientDiagnosticLog.Write("upgrade.download.fail", ClientDiagnosticLog.ExceptionSummary(exception));
        }

        // Cleared under the lock so that a report being handled cannot set the state back after
        // the outcome below.
        lock (_upgradeLock) _upgradeDownload = null;
        // The result is Cancelled only when this call's own token was cancelled; an
        // OperationCanceledException from another source counts as a failure.
        var cancelled = failure is OperationCanceledException && download.IsCancellationRequested;
        UpgradeState = failure is null ? UpgradeWorkflowState.ReadyToInstall : cancelled ? UpgradeWorkflowState.Cancelled : UpgradeWorkflowState.Failed;
        StatusText = failure is null ? T("UpgradeReady") : cancelled ? T("UpgradeCancelled") : F("UpgradeFailed", failure.Message);
    }

    /// <summary>
    /// True when the verified installer started; the caller then exits.
    /// </summary>
    public bool LaunchVerifiedUpgrade()
    {
        // Nothing can be launched until a download has passed verification.
        if (_upgradePackage is null) return false;
        if (_upgrades.TryLaunchInstaller(_upgradePackage, out var error)) return true;
        StatusText = F("UpgradeFailed", error);
        return false;
    }

    /// <summary>
    /// Sign-in needs no work in progress and no connection parts held, so a partly undone
    /// connection blocks it.
    /// </summary>
    private bool CanSignIn() => !Busy && !HasConnection;

    private Task LoginAsync()
    {
        // The username is checked for blank and the password only for empty, so a password of
        // spaces is accepted.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            StatusText = T("EmptyFields");
            return Task.CompletedTask;
        }

        // Values are copied before any await, so edits to the fields during sign-in do not reach
        // this attempt.
        var (email, password, preferredApiBase) = (Username.Trim(), Password, _registrationApiBase);
        // Cleared before the attempt, so the registration base is tried for one login whether that
        // login succeeds or not.
        _registrationApiBase = null;
        return SignInAsync(T("SigningIn"), cancellationToken => _control.LoginAsync(
            email, password, ClientDeviceIdentity.GetOrCreate(), preferredApiBase, cancellationToken), (email, password));
    }

    private Task BrowserLoginAsync() => SignInAsync(T("WaitingForBrowser"), async cancellationToken =>
    {
        var apiBase = await _control.SelectAvailableApiBaseAsync(cancellationToken);
        // Browser sign-in saves no credentials; the flow gets the UI language code, the app
        // version and the chosen API base.
        return await _authFlow.AuthenticateAsync(LanguageCode, _version, apiBase, cancellationToken);
    }, null);

    /// <summary>
    /// Signs in, saves the credentials of a password sign-in, then loads the nodes and the plan.
    /// </summary>
    private async Task SignInAsync(string status, Func<CancellationToken, Task<CalrezoSession>> signIn, (string Email, string Password)? credentials)
    {
        ConnectionState = Authenticating;
        StatusText = status;
        await TryAsync(async () =>
        {
            // _session is set as soon as the service returns, so a later failure in saving
            // credentials or loading nodes still leaves the user signed in.
            var session = _session = await signIn(CancellationToken.None);
            Username = session.Email;
            StatusText = F("SignedIn", session.Email);
            if (credentials is { } saved)
                await _secrets.SaveCredentialsAsync(saved.Email, saved.Password, CancellationToken.None);
            ConnectionState = NodeLoading;
            Nodes = (await _control.GetNodesAsync(session, CancellationToken.None)).Select(node => new NodeItem(node)).ToList();
            // The state is NodeLoading here, which counts as Busy, so the SelectedNode setter
            // leaves the state alone; the final state is set after the step.
            SelectedNode = Nodes.FirstOrDefault();
            await LoadPlanAsync();
        }, "sign-in");
        // The result depends on what was reached: no session gives Unauthenticated, and a session
        // with an empty node list gives Authenticated.
        ConnectionState = _session is null ? Unauthenticated : SelectedNode is null ? Authenticated : NodeSelected;
    }

    private async Task LoadPlanAsync()
    {
        if (_session is not { } session) return;
        await TryAsync(async () =>
        {
            // PlanText is raised only after a successful load; a failure keeps the previous plan.
            _plan = await _plans.GetCurrentAsync(session.Token, LanguageCode, CancellationToken.None);
            OnPropertyChanged(nameof(PlanText));
        }, "plan.load");
    }

    /// <summary>
    /// Probes every node at once, then holds the command back for the cooldown.
    /// </summary>
    private async Task RefreshLatencyAsync()
    {
        LatencyState = LatencyRefreshState.Running;
        // Probes run concurrently, and each catches its own failure, so an unreachable host marks
        // only itself Unavailable and WhenAll does not throw.
        await Task.WhenAll(Nodes.Select(async node =>
        {
            try
            {
                node.Latency = await _latencyProbe.ProbeAsync(node.Node.Host, LatencyProbeTimeout, CancellationToken.None);
            }
            catch (Exception exception)
            {
                ClientDiagnosticLog.Write("latency.fail", ClientDiagnosticLog.ExceptionSummary(exception));
                node.Latency = new NodeLatencyProbeResult(NodeLatencyLevel.Unavailable, null);
            }
        }));
        // The cooldown starts only after every probe has finished.
        var cooldown = Task.Delay(LatencyCooldown, _time);
        LatencyState = LatencyRefreshState.Cooldown;
        await cooldown;
        LatencyState = LatencyRefreshState.Idle;
    }

    /// <summary>
    /// Starts the local proxies, points the system proxy at the HTTP one and DNS protection at the
    /// SOCKS one; a failure undoes what was done.
    /// </summary>
    private Task ConnectAsync()
    {
        // Does nothing when there is no session or no node is picked.
        if (_session is not { } session || SelectedNode is not { } node) return Task.CompletedTask;
        return ChangeNodeAsync(Connecting, "connect", node, async () =>
        {
            var material = await _control.GetConnectionMaterialAsync(session, node.Node.Id, CancellationToken.None);
            // Each field is assigned right after its step succeeds, so TearDownAsync undoes
            // exactly the steps that completed.
            var endpoints = _endpoints = await _dataPlane.StartAsync(material, CancellationToken.None);
            // Kept in memory for TearDownAsync; the adapter also writes its own copy to disk
            // before applying.
            _proxySnapshot = await _proxy.CaptureAsync(CancellationToken.None);
            await _proxy.ApplyLocalProxyAsync(LocalHost, endpoints.HttpPort, CancellationToken.None);
            // A new id for each connection; it is stored only after activation succeeds, so a
            // failed activation is not deactivated.
            var dnsSessionId = Guid.NewGuid().ToString("N");
            await _dns.ActivateAsync(dnsSessionId, LocalHost, endpoints.SocksPort, material.RemoteDns, CancellationToken.None);
            _dnsSessionId = dnsSessionId;
            _leaseRenewal = new CancellationTokenSource();
            // Not awaited; the loop runs until TearDownAsync cancels this source.
            _ = RenewLeaseAsync(dnsSessionId, _leaseRenewal.Token);
        });
    }

    /// <summary>
    /// Keeps the listeners and the loopback DNS.
    /// </summary>
    private Task SwitchAsync(NodeItem node) => ChangeNodeAsync(Switching, "switch", node, async () =>
    {
        // Uses the id and endpoints set by ConnectAsync; a switch starts only from Connected,
        // where both are set.
        await _dns.PauseForSwitchAsync(_dnsSessionId!, CancellationToken.None);
        var material = await _control.GetConnectionMaterialAsync(_session!, node.Node.Id, CancellationToken.None);
        await _dataPlane.SwitchAsync(material, CancellationToken.None);
        // Only the remote DNS changes; the SOCKS port stays that of the running listeners.
        await _dns.UpdateUpstreamAsync(_dnsSessionId!, LocalHost, _endpoints!.SocksPort, material.RemoteDns, CancellationToken.None);
    });

    /// <summary>
    /// Runs the steps that carry the tunnel to the node; a failure undoes the whole connection.
    /// </summary>
    private async Task ChangeNodeAsync(CalrezoConnectionState state, string logEvent, NodeItem node, Func<Task> steps)
    {
        ConnectionState = state;
        try
        {
            await steps();
            _connectedNode = node;
            ConnectionState = Connected;
            StatusText = F("Connected", node.Node.Name);
        }
        catch (Exception exception)
        {
            // Fail runs before the teardown so the cause is logged; a failing teardown step may
            // then replace StatusText with its own message.
            Fail(logEvent, exception);
            // A failed switch tears down the whole connection, not just the new node.
            await TearDownAsync(CancellationToken.None);
            // The state becomes Error even when the teardown left parts held; HasConnection then
            // keeps Disconnect enabled.
            ConnectionState = Error;
        }
    }

    private async Task<bool> DisconnectAsync(CancellationToken cancellationToken)
    {
        ConnectionState = Disconnecting;
        var released = await TearDownAsync(cancellationToken);
        if (released) StatusText = T("Disconnected");
        // If any part is still held, the state becomes Error and Disconnect stays available for a
        // retry.
        ConnectionState = released ? Disconnected : Error;
        return released;
    }

    /// <summary>
    /// Undoes the connection in reverse order; a step that fails stays held for the next try.
    /// </summary>
    private async Task<bool> TearDownAsync(CancellationToken cancellationToken)
    {
        // Renewal stops first, so no renewal runs against a session that is being deactivated.
        _leaseRenewal?.Cancel();
        _leaseRenewal = null;
        // Reverse of ConnectAsync: DNS, then the system proxy, then the data plane; each step runs
        // even when an earlier one failed.
        if (_dnsSessionId is { } sessionId && await TryAsync(() => _dns.DeactivateAsync(sessionId, cancellationToken), "dns.deactivate"))
            _dnsSessionId = null;
        if (_proxySnapshot is { } snapshot && await TryAsync(() => _proxy.RestoreAsync(snapshot, cancellationToken), "proxy.restore"))
            _proxySnapshot = null;
        if (_endpoints is not null && await TryAsync(() => _dataPlane.StopAsync(cancellationToken), "data-plane.stop"))
            _endpoints = null;
        // Cleared even when parts remain held.
        _connectedNode = null;
        return !HasConnection;
    }

    private async Task RenewLeaseAsync(string sessionId, CancellationToken cancellationToken)
    {
        // The loop ends only through cancellation; after a renewal error it reports the error and
        // tries again one interval later.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(LeaseRenewInterval, _time, cancellationToken);
                await _dns.RenewLeaseAsync(sessionId, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (Exception exception) { Fail("dns.renew-lease", exception); }
        }
    }

    /// <summary>
    /// Turns any exception into false after logging it and showing its message; callers use the
    /// result to decide whether to clear held state.
    /// </summary>
    private async Task<bool> TryAsync(Func<Task> step, string logEvent)
    {
        try
        {
            await step();
            return true;
        }
        catch (Exception exception)
        {
            Fail(logEvent, exception);
            return false;
        }
    }

    private void Fail(string logEvent, Exception exception)
    {
        ClientDiagnosticLog.Write(logEvent + ".fail", ClientDiagnosticLog.ExceptionSummary(exception));
        // The raw exception message replaces whatever status was shown before.
        StatusText = exception.Message;
    }

    /// <summary>
    /// With no key given, CallerMemberName supplies the caller's name; for example, TrayExitText
    /// with Language set to 日本語 reads index 1, 終了.
    /// </summary>
    private string T([CallerMemberName] string key = "") => Texts[key][Math.Max(0, Array.IndexOf(LanguageNames, Language))];

    /// <summary>
    /// Formats with the current culture; for example, F("Connected", "A") in English gives
    /// "Connected to A.".
    /// </summary>
    private string F(string key, object? argument) => string.Format(CultureInfo.CurrentCulture, T(key), argument);

    private void RefreshCommands()
    {
        // Every command's CanExecute reads shared state, so all five are queried again together.
        foreach (var command in new[] { LoginCommand, BrowserLoginCommand, RefreshLatencyCommand, ConnectCommand, DisconnectCommand })
            command.RaiseCanExecuteChanged();
    }

    private bool Set<T>(ref T storage, T value, [CallerMemberName] string? name = null)
    {
        // Default equality; for NodeItem this is reference equality, because it overrides no
        // equality members.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A node in the list with its last measured latency.
/// </summary>
public sealed class NodeItem(CalrezoNode node) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public CalrezoNode Node { get; } = node;

    public NodeLatencyProbeResult? Latency
    {
        get;
        internal set
        {
            field = value;
            // A null property name tells bindings that every property changed, which also covers
            // LatencyText.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }

    /// <summary>
    /// For example, a round trip of 42.6 ms shows "43 ms"; a result without a round trip, such as
    /// an Unavailable one, shows a dash; no measurement shows nothing.
    /// </summary>
    public string LatencyText => Latency switch
    {
        null => "",
        { RoundTrip: { } roundTrip } => $"{roundTrip.TotalMilliseconds:0} ms",
        _ => "—"
    };
}
