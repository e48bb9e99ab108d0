/*
 * Starts the agent as a single running instance. The constructor applies the saved UI language
 * before XAML loads, and launch registers a shared instance key. A second process forwards its
 * activation to the registered instance and exits. The first process creates the main window and
 * routes its own activation and later forwarded ones through DispatchAsync, which opens
 * obritra-agent links in the window. Each startup step is recorded through StartupDiagnostics, so
 * a stalled or failed launch shows how far it got.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Obritra.Windows.Core;

namespace Obritra.Agent;

public partial class App : IDisposable
{
    private MainWindow? window;
    private int disposed;

    public App()
    {
        StartupDiagnostics.Record(StartupStage.AppConstructing);
        // The override is set before InitializeComponent, so the XAML and resources loaded there
        // already use the saved language.
        Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = UiLanguage.Apply(LocalPreference.LoadLanguage());
        StartupDiagnostics.Record(StartupStage.LanguageReady);
        InitializeComponent();
        StartupDiagnostics.Record(StartupStage.AppXamlReady);
        UnhandledException += (_, args) =>
        {
            StartupDiagnostics.Record(StartupStage.UnhandledError, args.Exception);
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            await LaunchAsync();
        }
        catch (Exception error)
        {
            StartupDiagnostics.Record(StartupStage.UnhandledError, error);
            // Rethrows after recording, so the failure still propagates instead of ending at the
            // diagnostic entry.
            throw;
        }
    }

    private async Task LaunchAsync()
    {
        StartupDiagnostics.Record(StartupStage.ActivationQuery);
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        StartupDiagnostics.Record(StartupStage.ActivationReceived);
        StartupDiagnostics.Record(StartupStage.InstanceRegistering);
        var key = AppInstance.FindOrRegisterForKey("Obritra.Agent.Main");
        StartupDiagnostics.Record(StartupStage.InstanceRegistered);
        if (!key.IsCurrent)
        {
            try
            {
                StartupDiagnostics.Record(StartupStage.InstanceRedirecting);
                // Forwarding waits at most 10 seconds. On a timeout or COM failure a warning is
                // logged, and the finally block still exits this process, so a second instance
                // does not stay open.
                await key.RedirectActivationToAsync(activation).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                StartupDiagnostics.Record(StartupStage.InstanceRedirected);
            }
            catch (Exception error) when (error is TimeoutException or COMException)
            {
                System.Diagnostics.Trace.TraceWarning("Obritra Agent activation forwarding failed ({0:X8}).", error.HResult);
            }
            finally
            {
                Exit();
            }
            return;
        }

        var dispatcher = DispatcherQueue.GetForCurrentThread();
        // Forwarded activations arrive through this event and are queued onto the dispatcher
        // captured above, so DispatchAsync and the window are used from this UI thread.
        key.Activated += (_, eventArgs) => dispatcher.TryEnqueue(() => _ = DispatchAsync(eventArgs));

        StartupDiagnostics.Record(StartupStage.WindowConstructing);
        window = new MainWindow();
        StartupDiagnostics.Record(StartupStage.WindowConstructed);
        StartupDiagnostics.Record(StartupStage.WindowActivating);
        window.Activate();
        StartupDiagnostics.Record(StartupStage.WindowActivated);
        // The window exists by now, so the first activation's link is handled the same way as
        // forwarded ones.
        await DispatchAsync(activation);
    }

    private async Task DispatchAsync(AppActivationArguments activation)
    {
        // A plain launch can still carry an obritra-agent link in its command-line arguments.
        Uri? uri = activation.Data switch
        {
            global::Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocol => protocol.Uri,
            global::Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch => ProtocolLaunchArgument.Read(launch.Arguments, "obritra-agent"),
            _ => null
        };
        if (window is not null && uri is not null)
        {
            window.Activate();
            await window.HandleActivationAsync(uri);
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first call dispose the window; later calls skip it.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            window?.Dispose();
            window = null;
        }
        GC.SuppressFinalize(this);
    }
}
