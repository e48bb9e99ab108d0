/*
 * Runs the desktop app as a single instance. The constructor applies the stored language
 * preference before loading markup and records any startup failure. OnLaunched registers under a
 * fixed key; a second process forwards its activation to the registered instance and exits. The
 * primary instance captures the UI dispatcher, subscribes to later activations, then creates and
 * shows the main window. Every activation, whether the first or a forwarded one, goes through
 * DispatchActivationAsync, which brings the window forward and passes any protocol link to it.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.Windows.Globalization;
using Obritra.Windows.Core;
using Windows.ApplicationModel.Activation;

namespace Obritra.Desktop
{
    public partial class App : Application, IDisposable
    {
        private MainWindow? window;
        private DispatcherQueue? dispatcher;
        private int disposed;

        public App()
        {
            try
            {
                // The language override is set first, before any markup is loaded by
                // InitializeComponent.
                ApplicationLanguages.PrimaryLanguageOverride = UiLanguage.Apply(DesktopPreferenceStore.LoadLanguagePreference());
                InitializeComponent();
            }
            catch (Exception error)
            {
                StartupDiagnostics.Record("App.InitializeComponent", error);
                // Rethrown after recording, so a failed startup still fails rather than running
                // half-initialized.
                throw;
            }
            UnhandledException += (_, args) =>
            {
                StartupDiagnostics.Record("App.UnhandledException", args.Exception);
                // Leaving Handled false keeps the default unhandled-exception behaviour after the
                // error is recorded.
                args.Handled = false;
            };
        }

        protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            try
            {
                var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
                var instance = AppInstance.FindOrRegisterForKey("Obritra.Desktop.Main");
                if (!instance.IsCurrent)
                {
                    try
                    {
                        // The wait is capped at ten seconds. A timeout or COM failure is only
                        // traced, and the finally block exits this process in every case.
                        await instance.RedirectActivationToAsync(activation).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                    }
                    catch (Exception error) when (error is TimeoutException or System.Runtime.InteropServices.COMException)
                    {
                        System.Diagnostics.Trace.TraceWarning("Obritra Desktop activation forwarding failed ({0:X8}).", error.HResult);
                    }
                    finally { Exit(); }
                    return;
                }
                // Captured on the UI thread because Activated is raised on another thread and
                // OnActivated must marshal back through it.
                dispatcher = DispatcherQueue.GetForCurrentThread();
                instance.Activated += OnActivated;
                window = new MainWindow();
                window.Activate();
                await DispatchActivationAsync(activation);
            }
            catch (Exception error)
            {
                StartupDiagnostics.Record("App.OnLaunched", error);
                throw;
            }
        }

        /// <summary>
        /// If the dispatcher is still null, the activation is dropped. The returned task is
        /// discarded, so its exceptions go unobserved.
        /// </summary>
        private void OnActivated(object? sender, AppActivationArguments args) =>
            dispatcher?.TryEnqueue(() => _ = DispatchActivationAsync(args));

        private async Task DispatchActivationAsync(AppActivationArguments activation)
        {
            // With no window, either before launch finishes or after Dispose, the activation is
            // ignored.
            if (window is null) return;
            window.Activate();
            // A protocol link carries its Uri directly. A plain launch may carry an "obritra" link
            // inside its arguments.
            var uri = activation.Data switch
            {
                IProtocolActivatedEventArgs protocol => protocol.Uri,
                ILaunchActivatedEventArgs launch => ProtocolLaunchArgument.Read(launch.Arguments, "obritra"),
                _ => null
            };
            if (uri is not null) await window.HandleProtocolActivationAsync(uri);
        }

        public void Dispose()
        {
            // The atomic exchange lets only the first Dispose call dispose the window.
            if (Interlocked.Exchange(ref disposed, 1) == 0) { window?.Dispose(); window = null; }
            GC.SuppressFinalize(this);
        }
    }
}
