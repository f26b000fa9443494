/*
 * Code-behind for the main window. The constructor builds HTTP clients and the control client,
 * then the view model with its data-plane, proxy, secret-store, upgrade, DNS, plan and sign-in
 * services, and adds a tray icon. Every close is first cancelled. It then either hides the window
 * to the tray or, when an exit was requested, runs the view model shutdown through a coordinator;
 * the process ends only when that shutdown reports Completed. Two password fields mirror each
 * other and the view model under a re-entrancy flag.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using WpfApplication = System.Windows.Application;
using Forms = System.Windows.Forms;
using WinFormsIcon = System.Drawing.Icon;
using NorveTix.Core.Authentication;
using NorveTix.Core.Control;
using NorveTix.Core.Plans;
using NorveTix.Core.Registration;
using NorveTix.Client.Infrastructure;
using NorveTix.Client.ViewModels;

namespace NorveTix.Client
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// RequestExit is called on the tray Exit, upgrade-install and session-end paths, and
        /// CancelExit after a failed shutdown; the Closing handler reads ShouldHideOnClose to
        /// choose between hiding and shutting down.
        /// </summary>
        private readonly WindowLifetimeController _windowLifetime = new();
        /// <summary>
        /// Built with a 20-second span; the outcome of RunAsync decides whether the process exits
        /// or the window comes back.
        /// </summary>
        private readonly ApplicationShutdownCoordinator _shutdownCoordinator = new(TimeSpan.FromSeconds(20));
        private readonly IControlClient _controlClient;
        /// <summary>
        /// Shares the control client's HttpClient instead of owning a separate one.
        /// </summary>
        private readonly HttpClient _registrationHttpClient;
        /// <summary>
        /// Goes through the system proxy and is disposed when the window closes.
        /// </summary>
        private readonly HttpClient _registrationFallbackHttpClient;
        private readonly string _registrationDeviceId;
        private readonly Forms.NotifyIcon _trayIcon;
        private readonly WinFormsIcon? _trayBrandIcon;
        private Forms.ToolStripMenuItem? _trayShowItem;
        private Forms.ToolStripMenuItem? _trayExitItem;
        /// <summary>
        /// Once set, the Closing handler returns at once, so the final exit is not cancelled again.
        /// </summary>
        private bool _shutdownCompleted;
        /// <summary>
        /// True only while the shutdown is being awaited; it blocks a second shutdown and makes
        /// RequestApplicationExit do nothing.
        /// </summary>
        private bool _shutdownInProgress;
        private bool _passwordVisible;
        /// <summary>
        /// Set while one password field copies its value into the other, so the mirrored field's
        /// change event returns early instead of echoing back.
        /// </summary>
        private bool _syncingPassword;

        public MainWindow()
        {
            ClientDiagnosticLog.Write("main-window.ctor.begin");
            InitializeComponent();
            ClientDiagnosticLog.Write("main-window.initialize-component.end");
            var upgradeConfiguration = ReadUpgradeApiConfiguration();
            // Control and sign-in requests get 20 seconds, while the download client gets 30
            // minutes for upgrade packages.
            var controlHttpClient = CreateDirectHttpClient(TimeSpan.FromSeconds(20));
            var downloadHttpClient = CreateDirectHttpClient(TimeSpan.FromMinutes(30));
            _controlClient = new ControlClient(
                controlHttpClient,
                null,
                null,
                apiBases: upgradeConfiguration.ApiBases,
                allowLoopbackHttp: upgradeConfiguration.AllowLoopbackHttp,
                platform: "windows",
                locale: "en",
                AppVersion.ProductVersion,
                3);
            _registrationHttpClient = controlHttpClient;
            _registrationFallbackHttpClient = CreateSystemHttpClient(TimeSpan.FromSeconds(20));
            _registrationDeviceId = ClientDeviceIdentity.GetOrCreate();
            _viewModel = new MainViewModel(_controlClient, new CalrezoSdkHelperDataPlane(), new WindowsProxyAdapter(), new DpapiSecretStore(), new UpgradePackageService(
                downloadHttpClient,
                new WindowsAuthenticodeVerifier(),
                publisher: "JALROTO SOFTWARE INC"),
                AppVersion.ProductVersion,
                null,
                null,
                DnsProtectionClientFactory.CreateForInstalledApp(),
                new PlanSummaryClient(controlHttpClient, upgradeConfiguration.ApiBases),
                new DesktopAuthFlow(
                    new DesktopAuthClient(controlHttpClient, upgradeConfiguration.ApiBases),
                    new SystemBrowserLauncher()));
            DataContext = _viewModel;
            _trayBrandIcon = LoadBrandIcon();
            _trayIcon = CreateTrayIcon();
            _viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
            // Subscribed here and removed on Closed, because the Application object outlives this
            // window.
            WpfApplication.Current.SessionEnding += Application_OnSessionEnding;

            // Minimizing hides the window, which removes it from the taskbar; it comes back
            // through the tray icon or ShowFromTray.
            StateChanged += (_, _) =>
            {
                if (WindowState == WindowState.Minimized)
                {
                    Hide();
                }
            };

            // Because this is an async void handler, failures are caught here, logged and shown in
            // the status text rather than left to the dispatcher.
            Loaded += async (_, _) =>
            {
                try
                {
                    ClientDiagnosticLog.Write("main-window.loaded.begin");
                    await _viewModel.InitializeAsync();
                    // PasswordBox.Password cannot be data-bound, so the loaded password is pushed
                    // into both fields by hand.
                    PasswordInput.Password = _viewModel.Password;
                    PasswordRevealInput.Text = _viewModel.Password;
                    ClientDiagnosticLog.Write("main-window.loaded.end");
                }
                catch (Exception exception)
                {
                    ClientDiagnosticLog.Write("main-window.loaded.fail", ClientDiagnosticLog.ExceptionSummary(exception));
                    _viewModel.StatusText = exception.Message;
                }
            };
            Closing += MainWindow_OnClosing;
            // The tray icon and brand icon may already have been disposed by the shutdown path
            // before this runs.
            Closed += (_, _) =>
            {
                _viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
                WpfApplication.Current.SessionEnding -= Application_OnSessionEnding;
                _registrationFallbackHttpClient.Dispose();
                _trayIcon.Dispose();
                _trayBrandIcon?.Dispose();
            };
        }

        private void CreateAccountButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Maps the displayed language name to a registration language code; any other value
            // falls back to "eng".
            var registrationLanguage = _viewModel.Language switch
            {
                "日本語" => "jap",
                "繁體中文" => "tw",
                _ => "eng"
            };
            // A fresh registration client is built on each click, with the default API bases and
            // the system-proxy client as its fallback.
            var registrationClient = new RegistrationClient(
                _registrationHttpClient,
                _registrationDeviceId,
                registrationLanguage,
                AppVersion.ProductVersion,
                fallbackApiBases: ControlClient.DefaultApiBases,
                fallbackHttpClient: _registrationFallbackHttpClient);
            var registrationWindow = new RegistrationWindow(
                _controlClient,
                registrationClient,
                _viewModel.Language)
            {
                Owner = this
            };
            // A cancelled or closed dialog returns false or null, which leaves the sign-in form
            // untouched.
            if (registrationWindow.ShowDialog() != true)
            {
                return;
            }

            // The new account's credentials fill the form. The API base that served registration
            // is handed over for the next login, which starts at once when the command allows it.
            _viewModel.Username = registrationWindow.RegisteredEmail;
            _viewModel.Password = registrationWindow.RegisteredPassword;
            PasswordInput.Password = registrationWindow.RegisteredPassword;
            if (registrationWindow.RegisteredApiBase is not null)
            {
                _viewModel.UseRegistrationApiBaseForNextLogin(registrationWindow.RegisteredApiBase);
            }

            if (_viewModel.LoginCommand.CanExecute(null))
            {
                _viewModel.LoginCommand.Execute(null);
            }
        }

        /// <summary>
        /// As an async void handler, everything that must affect this close has to run before the
        /// first await, since WPF reads e.Cancel as soon as the handler yields.
        /// </summary>
        private async void MainWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_shutdownCompleted)
            {
                return;
            }

            // Cancelled on every path but the completed one, so WPF never destroys the window on
            // its own; the real end is Environment.Exit below.
            e.Cancel = true;
            if (_windowLifetime.ShouldHideOnClose)
            {
                // Closing the native window is an alternate way to start the
                // same tray-background action as the in-window close button.
                // Never tie it to a potentially blocking API shutdown call.
                HideToTray();
                return;
            }

            // A second close while shutdown is being awaited stays cancelled and is ignored.
            if (_shutdownInProgress)
            {
                return;
            }

            _shutdownInProgress = true;
            ApplicationShutdownOutcome shutdownOutcome;
            // The finally block clears the flag even if RunAsync throws, so a later exit request
            // can try again.
            try
            {
                shutdownOutcome = await _shutdownCoordinator.RunAsync(_viewModel.ShutdownAsync);
            }
            finally
            {
                _shutdownInProgress = false;
            }

            ClientDiagnosticLog.Write("app.shutdown", $"outcome={shutdownOutcome.ToString().ToLowerInvariant()}");
            // On any outcome other than Completed, the exit request is withdrawn, a network
            // restore failure is reported and the window is shown again, so the user can retry.
            if (shutdownOutcome != ApplicationShutdownOutcome.Completed)
            {
                _windowLifetime.CancelExit();
                _viewModel.ReportNetworkRestoreFailure();
                ShowFromTray();
                return;
            }

            // Set first, so any Closing event raised during exit returns without cancelling.
            _shutdownCompleted = true;
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayBrandIcon?.Dispose();

            // WPF shutdown and the WinForms tray icon can leave a non-background
            // STA thread behind, which makes `dotnet run` keep the terminal busy.
            // All product cleanup has completed above, so force process exit.
            Environment.Exit(0);
        }

        private void CloseToTrayButton_OnClick(object sender, RoutedEventArgs e)
        {
            HideToTray();
        }

        private void PasswordInput_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingPassword)
            {
                return;
            }

            // Copies the typed value into the view model and the visible-text field; the flag
            // stops that field's TextChanged from writing back.
            _syncingPassword = true;
            var password = ((PasswordBox)sender).Password;
            _viewModel.Password = password;
            PasswordRevealInput.Text = password;
            _syncingPassword = false;
        }

        private void PasswordRevealInput_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncingPassword)
            {
                return;
            }

            // The mirror of PasswordInput_OnPasswordChanged for the revealed field, using the same
            // flag.
            _syncingPassword = true;
            var password = ((TextBox)sender).Text;
            _viewModel.Password = password;
            PasswordInput.Password = password;
            _syncingPassword = false;
        }

        /// <summary>
        /// Both fields hold the same text, so switching which one is visible loses nothing. When
        /// revealing, focus moves to the text field and the caret goes to its end.
        /// </summary>
        private void PasswordRevealButton_OnClick(object sender, RoutedEventArgs e)
        {
            _passwordVisible = !_passwordVisible;
            PasswordRevealInput.Visibility = _passwordVisible ? Visibility.Visible : Visibility.Collapsed;
            PasswordInput.Visibility = _passwordVisible ? Visibility.Collapsed : Visibility.Visible;

            if (_passwordVisible)
            {
                PasswordRevealInput.Focus();
                PasswordRevealInput.CaretIndex = PasswordRevealInput.Text.Length;
            }
            else
            {
                PasswordInput.Focus();
            }
        }

        private void MenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Senders that are not buttons, or that have no context menu, are ignored; otherwise
            // the menu opens anchored to the button.
            if (sender is not Button button || button.ContextMenu is null)
            {
                return;
            }

            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }

        private void TermsLink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl("https://vpnapp.example/terms.html");
        }

        private void PrivacyLink_OnClick(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl("https://vpnapp.example/privacy-policy.html");
        }

        private void AboutMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow
            {
                Owner = this
            };
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Chooses by upgrade state. Downloading or Verifying cancels. Available asks before
        /// downloading. ReadyToInstall asks before launching the verified installer and exits only
        /// if the launch returns true. Any other state does nothing.
        /// </summary>
        private async void UpgradeAction_OnClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel.UpgradeState is
                UpgradeWorkflowState.Downloading or UpgradeWorkflowState.Verifying)
            {
                _viewModel.CancelUpgradeDownload();
                return;
            }

            if (_viewModel.UpgradeState == UpgradeWorkflowState.Available)
            {
                var approval = new UpgradePromptWindow(
                    _viewModel.UpgradePromptTitle,
                    _viewModel.UpgradePromptMessage,
                    _viewModel.UpgradeLaterText,
                    _viewModel.UpgradeDownloadText)
                {
                    Owner = this
                };
                if (approval.ShowDialog() == true)
                {
                    await _viewModel.BeginUpgradeDownloadAsync();
                }

                return;
            }

            if (_viewModel.UpgradeState == UpgradeWorkflowState.ReadyToInstall)
            {
                var approval = new UpgradePromptWindow(
                    _viewModel.UpgradePromptTitle,
                    _viewModel.UpgradeInstallPromptMessage,
                    _viewModel.UpgradeLaterText,
                    _viewModel.UpgradeRestartInstallText)
                {
                    Owner = this
                };
                if (approval.ShowDialog() == true && _viewModel.LaunchVerifiedUpgrade())
                {
                    // This takes the full shutdown path, not hide-to-tray.
                    RequestApplicationExit();
                }
            }
        }

        private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only single clicks start a drag; double clicks pass through.
            if (e.ClickCount == 1)
            {
                DragMove();
            }
        }

        private Forms.NotifyIcon CreateTrayIcon()
        {
            var contextMenu = new Forms.ContextMenuStrip();
            // Kept in fields so ViewModel_OnPropertyChanged can update their text later.
            _trayShowItem = new Forms.ToolStripMenuItem(_viewModel.TrayShowText, null, (_, _) => ShowFromTray());
            _trayExitItem = new Forms.ToolStripMenuItem(_viewModel.TrayExitText, null, (_, _) => RequestApplicationExit());
            contextMenu.Items.Add(_trayShowItem);
            contextMenu.Items.Add(_trayExitItem);

            var icon = new Forms.NotifyIcon
            {
                Text = "NorveTix",
                Icon = _trayBrandIcon ?? SystemIcons.Application,
                Visible = true,
                ContextMenuStrip = contextMenu
            };
            // The left button restores the window, while the right button opens the context menu
            // set through ContextMenuStrip.
            icon.MouseUp += (_, args) =>
            {
                if (args.Button == Forms.MouseButtons.Left)
                {
                    ShowFromTray();
                }
            };
            return icon;
        }

        /// <summary>
        /// WinForms menu items cannot bind to the view model, so changes to the two tray texts are
        /// copied over by hand.
        /// </summary>
        private void ViewModel_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.TrayShowText) && _trayShowItem is not null)
            {
                _trayShowItem.Text = _viewModel.TrayShowText;
                return;
            }

            if (e.PropertyName == nameof(MainViewModel.TrayExitText) && _trayExitItem is not null)
            {
                _trayExitItem.Text = _viewModel.TrayExitText;
            }
        }

        private void Application_OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
        {
            // Windows can request an OS restart/logoff without calling this
            // window's close button. Treat that OS request as a shutdown so
            // its explicit API cleanup is allowed to complete below.
            _windowLifetime.RequestExit();
        }

        private void RequestApplicationExit()
        {
            // Ignored once shutdown has finished or while it is running; otherwise the exit flag
            // is set before Close, so Closing shuts down rather than hides.
            if (_shutdownCompleted || _shutdownInProgress)
            {
                return;
            }

            _windowLifetime.RequestExit();
            Close();
        }

        private static WinFormsIcon? LoadBrandIcon()
        {
            try
            {
                // The packed logo is tried first. The icon is cloned so it stays usable after the
                // stream and the temporary icon are disposed. Any failure falls back to the
                // executable's associated icon, and a second failure returns null.
                var resource = WpfApplication.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/logo.ico"));
                if (resource is null)
                {
                    return null;
                }

                using var stream = resource.Stream;
                using var icon = new WinFormsIcon(stream);
                return (WinFormsIcon)icon.Clone();
            }
            catch
            {
                try
                {
                    var path = Environment.ProcessPath;
                    return string.IsNullOrWhiteSpace(path)
                        ? null
                        : WinFormsIcon.ExtractAssociatedIcon(path);
                }
                catch
                {
                    return null;
                }
            }
        }

        private static UpgradeApiConfiguration ReadUpgradeApiConfiguration()
        {
            // The plural variable takes precedence over the singular one.
            var configuredOverride = Environment.GetEnvironmentVariable("NORVETIX_UPGRADE_API_BASES")
                                    ?? Environment.GetEnvironmentVariable("NORVETIX_UPGRADE_API_BASE");
            var configuration = UpgradeApiConfiguration.Resolve(
                configuredOverride,
                Environment.GetEnvironmentVariable("NORVETIX_UPGRADE_TEST_MODE"));

            // An override that was given but produced no API bases is ignored, and the log records
            // why.
            if (!string.IsNullOrWhiteSpace(configuredOverride) && configuration.ApiBases is null)
            {
                ClientDiagnosticLog.Write(
                    "upgrade-api-base.invalid",
                    "Ignoring upgrade API override. HTTP is allowed only for loopback in explicit test mode.");
            }

            return configuration;
        }

        private static HttpClient CreateDirectHttpClient(TimeSpan timeout)
        {
            return SessionDnsHttpClientFactory.CreateDirect(timeout);
        }

        private static HttpClient CreateSystemHttpClient(TimeSpan timeout)
        {
            // Unlike the CreateDirectHttpClient clients, this one uses the system proxy with the
            // user's default credentials.
            return new HttpClient(new HttpClientHandler
            {
                UseProxy = true,
                UseDefaultCredentials = true
            })
            {
                Timeout = timeout
            };
        }

        private void ShowFromTray()
        {
            // Shows, restores and then activates, so a hidden or minimized window becomes visible,
            // returns to normal size and takes focus.
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void HideToTray()
        {
            ClientDiagnosticLog.Write("main-window.hide-to-tray");
            // The window is only an operator control surface. The local proxy
            // belongs to the application process, so closing or hiding it must
            // never include Calrezo API shutdown or remove the active tunnel.
            Hide();
        }

        private static void OpenExternalUrl(string url)
        {
            // With UseShellExecute set to true, the shell opens the address in the default
            // browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }
}
