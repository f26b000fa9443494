/*
 * Starts the WPF application as a single instance. A later launch finds it is not primary, logs
 * whether it asked for activation, and shuts down. The primary instance marks unhandled UI-thread
 * exceptions as handled, then creates and shows the main window. After that it listens for
 * activation requests and restores that window on the UI thread. Startup milestones go to the
 * client diagnostic log, and the coordinator created here is disposed on exit.
 */
using System.Windows;
using System.Windows.Threading;
using NorveTix.Client.Infrastructure;

namespace NorveTix.Client
{
    public partial class App : Application
    {
        /// <summary>
        /// Held by the primary instance for its whole life; disposed on exit.
        /// </summary>
        private SingleInstanceCoordinator? _singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            ClientDiagnosticLog.Write("app.startup.begin");
            _singleInstance = SingleInstanceCoordinator.Create("NorveTix.Client");
            if (!_singleInstance.IsPrimary)
            {
                // The running instance has been asked to bring its window back; this launch ends.
                ClientDiagnosticLog.Write("app.secondary-launch", $"activation={_singleInstance.ActivationRequested}");
                Shutdown();
                return;
            }

            // UI-thread exceptions are logged and marked handled, so they do not end the process.
            DispatcherUnhandledException += (_, args) =>
            {
                ClientDiagnosticLog.Write("app.dispatcher.unhandled", ClientDiagnosticLog.ExceptionSummary(args.Exception));
                args.Handled = true;
            };
            base.OnStartup(e);
            ClientDiagnosticLog.Write("app.base-startup.end");

            try
            {
                var window = new MainWindow();
                MainWindow = window;
                ClientDiagnosticLog.Write("app.main-window.created");
                window.Show();
                ClientDiagnosticLog.Write("app.main-window.shown");
                // Listening starts only after the window exists and is shown. Each request is
                // marshalled through the Dispatcher because window members may only be touched on
                // the UI thread.
                _singleInstance.StartListening(() => Dispatcher.InvokeAsync(() =>
                {
                    window.Show();
                    window.WindowState = WindowState.Normal;
                    window.Activate();
                }));
            }
            catch (Exception exception)
            {
                ClientDiagnosticLog.Write("app.main-window.create-fail", ClientDiagnosticLog.ExceptionSummary(exception));
                // Rethrown after logging, so the failure is recorded without being swallowed here.
                throw;
            }

            ClientDiagnosticLog.Write("app.startup.end");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _singleInstance?.Dispose();
            base.OnExit(e);
        }
    }
}
