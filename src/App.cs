/*
 * Starts the WPF client, admitting one window per user and none while setup or removal is running.
 * Startup takes a per-user named mutex and then checks for the setup mutex; either failing shows a
 * message and shuts down. Interface or construction errors dispose the view model, which stops the
 * VPN, and exit with code 1. The first window close is cancelled so the model can shut down
 * asynchronously before the window really closes. OnExit disposes the model and releases or closes
 * both mutexes.
 */
using Tortetix.Windows.Views;
using System;
using System.ComponentModel;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Tortetix.Windows
{
    public sealed class App : Application
    {
        private Mutex instance;
        private Mutex installerGuard;
        private bool ownsMutex;
        private MainViewModel model;
        private readonly WindowCloseCoordinator close = new WindowCloseCoordinator();
        [STAThread]
        public static void Main()
        {
            // Set before any network call so HTTPS requests use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var app = new App();
            app.Run();
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The Local\ prefix scopes the name to the current session, and the user's SID keeps
            // different users' copies apart.
            instance = new Mutex(true, @"Local\TORTETIX.Windows." + WindowsIdentity.GetCurrent().User.Value, out ownsMutex);
            if (!ownsMutex)
            {
                MessageBox.Show("TORTETIX уже открыт. Переключитесь на существующее окно.", "TORTETIX");
                Shutdown();
                return;
            }
            // Created without ownership and kept open until OnExit, so the named mutex exists for
            // as long as the app runs. Every user may open it, so another user's copy started in
            // another session can hold it too instead of being denied.
            var guardSecurity = new MutexSecurity();
            guardSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
            installerGuard = new Mutex(false, @"Global\TORTETIX.Application.Active", out _, guardSecurity);
            if (SetupIsRunning())
            {
                MessageBox.Show("Завершите установку или удаление TORTETIX, затем откройте приложение.", "TORTETIX");
                Shutdown();
                return;
            }
            DispatcherUnhandledException += (sender, args) =>
            {
                // Marking the exception handled stops WPF from crashing, so the model can be
                // disposed and the error reported first.
                args.Handled = true;
                if (model != null) { model.Dispose(); }
                MessageBox.Show("TORTETIX завершён из-за ошибки интерфейса. VPN остановлен.\nТип ошибки: " + args.Exception.GetType().Name,
                    "TORTETIX", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            };
            try
            {
                model = new MainViewModel();
                var window = new MainWindow(model);
                MainWindow = window;
                window.Closing += OnClosing;
                window.Show();
            }
            catch (Exception exception)
            {
                if (model != null) { model.Dispose(); }
                MessageBox.Show("Не удалось открыть TORTETIX. Проверьте права доступа к папке приложения.\nТип ошибки: "
                    + exception.GetType().Name, "TORTETIX", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }
        private static bool SetupIsRunning()
        {
            try
            {
                // If the mutex can be opened, setup holds it; if it is missing, OpenExisting
                // throws WaitHandleCannotBeOpenedException.
                using (Mutex.OpenExisting(@"Global\TORTETIX.Setup", MutexRights.Synchronize)) { return true; }
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }
        private void OnClosing(object sender, CancelEventArgs args)
        {
            var window = sender as Window;
            // Once close.Ready is true, the close goes through uncancelled.
            if (window == null || close.Ready) { return; }
            args.Cancel = true;
            // A repeated close while shutdown is in progress is ignored.
            if (close.Pending) { return; }
            window.IsEnabled = false;
            close.Request(
                () => model.ShutdownAsync(),
                () => model.Dispose(),
                action =>
                {
                    // Callbacks are dropped once the dispatcher is shutting down, since
                    // BeginInvoke could no longer run them.
                    if (!window.Dispatcher.HasShutdownStarted && !window.Dispatcher.HasShutdownFinished)
                    { window.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action); }
                },
                () => { if (window.IsLoaded) { window.Close(); } });
        }
        protected override void OnExit(ExitEventArgs e)
        {
            if (model != null) { model.Dispose(); }
            if (instance != null)
            {
                // Only the owner may release; in the already-open branch ownsMutex is false and
                // the handle is just disposed.
                if (ownsMutex) { instance.ReleaseMutex(); }
                instance.Dispose();
            }
            if (installerGuard != null) { installerGuard.Dispose(); }
            base.OnExit(e);
        }
    }
}
