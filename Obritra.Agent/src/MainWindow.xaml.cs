/*
 * Hosts the agent's main window: it sets up the window chrome, waits for the local service on the
 * first activation, then shows the view model's state on the UI thread. Four dispatcher timers
 * drive the refreshes: status every 3 seconds, the connection-line countdown every second, the
 * journal every second while its section is visible, and update checks first after 5 seconds and
 * then every 6 hours. Each user action goes through RunAsync, which counts running actions so
 * status polls skip rendering meanwhile, and turns the expected failure types into the error
 * banner. Journal polls apply incremental changes to an observable collection that stays scrolled
 * to the end unless the user scrolls away. The shared lifetime token is cancelled when the window
 * closes, and every async path checks it after awaiting so late completions leave the controls
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obritra.Windows.Core;

namespace Obritra.Agent;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Minimum window size in pixels, restored by EnforceMinimumWindowSize after any smaller
    /// resize.
    /// </summary>
    private const int MinimumWidth = 520;
    private const int MinimumHeight = 520;
    /// <summary>
    /// Delay before the first update check; CheckForUpdateAsync then switches the timer to
    /// UpdateCheckInterval.
    /// </summary>
    private static readonly TimeSpan UpdateFirstCheckDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Upper bound for WaitForServiceAsync on first activation; rendering and status polling start
    /// only after it returns.
    /// </summary>
    private static readonly TimeSpan ServiceStartupWait = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Started and stopped by RenderJournal, so it runs only while the journal section is shown.
    /// </summary>
    private readonly DispatcherQueueTimer journalTimer;
    private readonly AgentViewModel viewModel = new();
    private readonly DispatcherQueueTimer statusTimer;
    private readonly DispatcherQueueTimer countdownTimer;
    /// <summary>
    /// Cancelled by Dispose; code after each await checks it so nothing touches controls of a
    /// closed window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Bound to JournalList once in the constructor; ApplyJournal edits it in place so existing
    /// rows stay realized.
    /// </summary>
    private readonly ObservableCollection<JournalItemView> journalItems = new();
    private readonly UpdateHelperClient updates = UpdateHelperClient.ForApplication("rdev-agent.exe");
    private readonly string appVersion;
    /// <summary>
    /// Any resource value other than "ru" falls back to "en"; the same value goes to the journal
    /// poll and to each JournalItemView.
    /// </summary>
    private readonly string journalLanguage = AgentResources.Get("JournalLanguage") == "ru" ? "ru" : "en";
    private readonly DispatcherQueueTimer updateTimer;
    /// <summary>
    /// Guards against overlapping update checks; reset in CheckForUpdateAsync's finally block.
    /// </summary>
    private bool updateChecking;
    /// <summary>
    /// Set while a download is running; it blocks new checks and repeated Update clicks.
    /// </summary>
    private bool updateDownloading;
    /// <summary>
    /// Set only by the banner's close button and never cleared, so checks stop for the rest of the
    /// window's life.
    /// </summary>
    private bool updateDismissed;
    /// <summary>
    /// Last update offer text, put back on the banner when the installer launch is cancelled.
    /// </summary>
    private string updateMessage = string.Empty;
    private ScrollViewer? journalScroll;
    /// <summary>
    /// True while the list is at or within 8 pixels of its bottom; only then do appended entries
    /// scroll into view.
    /// </summary>
    private bool journalFollow = true;
    private bool journalPolling;
    private bool statusPolling;
    /// <summary>
    /// Number of RunAsync calls in flight; while it is nonzero, PollStatusAsync neither starts nor
    /// renders.
    /// </summary>
    private int actionsRunning;
    private bool initialized;
    /// <summary>
    /// Stays false until the saved language has been applied to the picker, so the SelectionChanged
    /// raised by that assignment saves nothing.
    /// </summary>
    private bool languageInitialized;
    /// <summary>
    /// An int so Interlocked.Exchange can let only the first Dispose call do the work.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Builds the chrome, restores the language choice and creates all timers, but starts none of
    /// them; ActivatedOnce starts them later.
    /// </summary>
    public MainWindow()
    {
        StartupDiagnostics.Record(StartupStage.WindowXamlLoading);
        InitializeComponent();
        StartupDiagnostics.Record(StartupStage.WindowXamlReady);
        Title = AgentResources.Get("AppTitle.Text");
        // Takes the informational version without build metadata, so "1.4.0+abc" becomes "1.4.0";
        // falls back to the assembly version, then to "unknown".
        appVersion = typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
        VersionText.Text = AgentResources.Format("VersionText.Text", appVersion);
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        SetWindowIcon();
        // The initial size is above both minimums, so the Changed handler leaves it unchanged.
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(760, 660));
        // Win+Up / double-clicking the title bar must not reduce the window to
        // unusable proportions.
        AppWindow.Changed += EnforceMinimumWindowSize;
        // The OS can reject the backdrop; fall back to none.
        try { SystemBackdrop = new MicaBackdrop(); }
        catch (System.Runtime.InteropServices.COMException) { SystemBackdrop = null; }
        StartupDiagnostics.Record(StartupStage.WindowChromeReady);
        // Initialize once on the first activation; later Activated events must
        // not start a second initialization.
        Activated += ActivatedOnce;
        Closed += (_, _) => Dispose();
        var savedLanguage = LocalPreference.LoadLanguage();
        // An unknown saved value selects the first item, whose Tag "system" stands for the system
        // language.
        LanguagePicker.SelectedIndex = savedLanguage switch { "en" => 1, "ru" => 2, _ => 0 };
        // Set only after SelectedIndex is assigned, so the change event fired by that assignment
        // is ignored.
        languageInitialized = true;
        JournalList.ItemsSource = journalItems;
        journalTimer = DispatcherQueue.CreateTimer();
        journalTimer.Interval = TimeSpan.FromSeconds(1);
        journalTimer.Tick += (_, _) => PollJournalAsync();
        // Refresh the local service's status snapshot periodically.
        statusTimer = DispatcherQueue.CreateTimer();
        statusTimer.Interval = TimeSpan.FromSeconds(3);
        statusTimer.Tick += (_, _) => PollStatusAsync();
        countdownTimer = DispatcherQueue.CreateTimer();
        countdownTimer.Interval = TimeSpan.FromSeconds(1);
        // Only redraws the connection line from the last snapshot, so the retry countdown moves
        // every second without a service call.
        countdownTimer.Tick += (_, _) => RenderConnectionLine();
        updateTimer = DispatcherQueue.CreateTimer();
        updateTimer.Interval = UpdateFirstCheckDelay;
        // The first tick comes after UpdateFirstCheckDelay; the handler itself lengthens the
        // interval afterwards.
        updateTimer.Tick += (_, _) => CheckForUpdateAsync();
    }

    private void SetWindowIcon()
    {
        var icon = ApplicationIcon.LoadLarge();
        // A zero handle means the icon could not be loaded, and the window keeps its default icon.
        if (icon != IntPtr.Zero) AppWindow.SetIcon(Win32Interop.GetIconIdFromIcon(icon));
    }

    private void EnforceMinimumWindowSize(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Resize inside this handler raises Changed again, but the new size already meets the
        // minimums, so no further resize follows; a 400x700 window becomes 520x700.
        if (!args.DidSizeChange) return;
        var size = sender.Size;
        var width = Math.Max(size.Width, MinimumWidth);
        var height = Math.Max(size.Height, MinimumHeight);
        if (width != size.Width || height != size.Height) sender.Resize(new global::Windows.Graphics.SizeInt32(width, height));
    }

    public async Task HandleActivationAsync(Uri uri)
    {
        // A link that fails to parse shows an error without contacting the service.
        if (!AgentPairingActivation.TryParse(uri, out var activation) || activation is null)
        {
            ShowError(AgentResources.Get("UnsupportedLink"));
            return;
        }
        await RunAsync(token => viewModel.AcceptPairingAsync(activation, token));
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so a second call, such as the Closed handler after
        // an explicit Dispose, returns at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        journalTimer.Stop();
        statusTimer.Stop();
        countdownTimer.Stop();
        updateTimer.Stop();
        // Cancelling before the view model is disposed lets pending polls and actions see
        // cancellation first.
        lifetime.Cancel();
        // WinUI Window disposal must be deterministic. Avoid relying on a
        // finalizer to dispose the view model.
        viewModel.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // The token source is disposed only after the view model, which received its token, has
        // been disposed.
        lifetime.Dispose();
        GC.SuppressFinalize(this);
    }
    
    private async void ActivatedOnce(object sender, WindowActivatedEventArgs args)
    {
        // Deactivation events are ignored; initialized is set before the first await so re-entrant
        // activations return at once.
        if (initialized || args.WindowActivationState == WindowActivationState.Deactivated) return;
        initialized = true;
        // Update checks start before the service wait, so they run even when the service never
        // answers.
        updateTimer.Start();
        StartupDiagnostics.Record(StartupStage.ServiceConnecting);
        // The callback shows the waiting panel; RenderState collapses it again on the first
        // render.
        await viewModel.WaitForServiceAsync(ServiceStartupWait, () => ServiceWaiting.Visibility = Visibility.Visible, lifetime.Token);
        // The window was closed during the wait, so its controls are left alone.
        if (lifetime.IsCancellationRequested) return;
        StartupDiagnostics.Record(StartupStage.ServiceInitialized);
        Render();
        statusTimer.Start();
        countdownTimer.Start();
    }

    private async Task PollStatusAsync()
    {
        // Never overlap polls, skip while an action owns the render, and ignore
        // completions that arrive after window shutdown has cancelled polling.
        if (statusPolling || actionsRunning != 0 || viewModel.PairingBusy || lifetime.IsCancellationRequested) return;
        // Cleared in finally so a failing poll does not block later ticks.
        statusPolling = true;
        try
        {
            await viewModel.PollStateAsync(lifetime.Token);
            // An action may have started during the await; its own Render then decides what is
            // shown.
            if (lifetime.IsCancellationRequested || actionsRunning != 0) return;
            RenderState();
            // The service has recovered; an exception raised while it was briefly
            // unavailable must not leave a contradictory warning on screen.
            if (viewModel.State is not null && ErrorBar.IsOpen && ErrorBar.Message == AgentResources.Get("ServiceUnavailableLong")) ErrorBar.IsOpen = false;
        }
        finally { statusPolling = false; }
    }

    private async Task CheckForUpdateAsync()
    {
        // After the first delayed check, switch to the regular interval.
        // Failures are only traced, never shown as an error.
        if (updateTimer.Interval != UpdateCheckInterval)
        {
            updateTimer.Stop();
            updateTimer.Interval = UpdateCheckInterval;
            updateTimer.Start();
        }
        if (updateChecking || updateDownloading || updateDismissed || lifetime.IsCancellationRequested) return;
        updateChecking = true;
        try
        {
            var result = await updates.CheckAsync(lifetime.Token);
            // The user may have dismissed the banner or started a download while the check was
            // running.
            if (lifetime.IsCancellationRequested || updateDismissed || updateDownloading) return;
            switch (result.Status)
            {
                case UpdateStatus.Available:
                    // The current version reported by the check is preferred, with the assembly
                    // version as fallback.
                    updateMessage = AgentResources.Format("UpdateMessageFormat", result.Current ?? appVersion);
                    UpdateBar.Title = AgentResources.Format("UpdateTitleFormat", result.Available ?? string.Empty);
                    UpdateBar.Message = updateMessage;
                    UpdateBar.IsOpen = true;
                    break;
                case UpdateStatus.Current:
                    UpdateBar.IsOpen = false;
                    break;
                case UpdateStatus.Unavailable:
                    // The main Agent remains useful when its updater cannot
                    // contact the release feed.
                    System.Diagnostics.Trace.TraceWarning("Obritra Agent update check failed: {0}", result.Message ?? "unknown");
                    break;
            }
        }
        finally { updateChecking = false; }
    }

    /// <summary>
    /// Close events caused by code are ignored, so only the user's close button ends update checks.
    /// </summary>
    private void UpdateBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        // Only the close button counts as dismissal. Closing the banner from code, as Current
        // does, keeps the periodic checks alive.
        if (args.Reason != InfoBarCloseReason.CloseButton) return;
        updateDismissed = true;
        updateTimer.Stop();
    }

    private async void Update_Click(object sender, RoutedEventArgs args)
    {
        // A repeated click while a download is running does nothing.
        if (updateDownloading) return;
        updateDownloading = true;
        UpdateButton.IsEnabled = false;
        // The banner cannot be closed mid-download, which would otherwise set updateDismissed.
        UpdateBar.IsClosable = false;
        UpdateBar.Message = AgentResources.Get("UpdateDownloading");
        // Set once the installer has started, so the finally block does not re-enable controls on
        // a closing window.
        var exiting = false;
        try
        {
            var result = await updates.DownloadAsync(lifetime.Token);
            // The window closed during the download; the finally block skips restoring controls
            // for the same reason.
            if (lifetime.IsCancellationRequested) return;
            if (result.Status != UpdateStatus.Downloaded)
            {
                System.Diagnostics.Trace.TraceWarning("Obritra Agent update download failed: {0}", result.Message ?? "unknown");
                UpdateBar.Message = AgentResources.Get("UpdateDownloadFailed");
                return;
            }
            switch (updates.StartInstaller(result.Installer))
            {
                case InstallerLaunchResult.Started:
                    exiting = true;
                    // Close raises Closed, which runs Dispose and cancels lifetime before the
                    // application exits.
                    Close();
                    Application.Current.Exit();
                    break;
                case InstallerLaunchResult.Cancelled:
                    // Restore the offer so the user can retry from the banner.
                    UpdateBar.Message = updateMessage;
                    break;
                // Any other launch result shows the same failure text as a failed download.
                default:
                    UpdateBar.Message = AgentResources.Get("UpdateDownloadFailed");
                    break;
            }
        }
        finally
        {
            // Controls come back only when the window stays open, so a later click can retry.
            if (!exiting && !lifetime.IsCancellationRequested)
            {
                updateDownloading = false;
                UpdateButton.IsEnabled = true;
                UpdateBar.IsClosable = true;
            }
        }
    }

    /// <summary>
    /// false begins a new pairing; RestartPairing_Click passes true to restart a pending one.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs args) => await PairAsync(false);
    private async void RestartPairing_Click(object sender, RoutedEventArgs args) => await PairAsync(true);

    private async Task PairAsync(bool restart)
    {
        await RunAsync(async token =>
        {
            // The view model gets RenderPairingControls as a callback to refresh the buttons
            // during pairing; the final refresh is skipped once the window is closing.
            try { await viewModel.BeginPairingAsync(restart, RenderPairingControls, token); }
            finally { if (!token.IsCancellationRequested) RenderPairingControls(); }
        });
    }

    private void RenderPairingControls()
    {
        // While a pairing can be restarted, offer restart instead of connect.
        var canRestart = viewModel.CanRestartPairing;
        ConnectButton.Visibility = canRestart ? Visibility.Collapsed : Visibility.Visible;
        // The connect button stays visible but disabled while the view model reports pairing as
        // busy.
        ConnectButton.IsEnabled = !viewModel.PairingBusy;
        // The restart button and the pending hint always share one visibility.
        RestartPairingButton.Visibility = PendingPairingHint.Visibility = canRestart ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs args) => await RunAsync(viewModel.ReconnectAsync);

    private async void RetryStatus_Click(object sender, RoutedEventArgs args)
    {
        // Disabled during the retry so repeated clicks cannot queue more initializations.
        RetryStatusButton.IsEnabled = false;
        try { await RunAsync(viewModel.InitializeAsync); }
        finally { RetryStatusButton.IsEnabled = true; }
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs args) => await RunAsync(viewModel.DisconnectAsync);

    private async void AddWorkspace_Click(object sender, RoutedEventArgs args)
    {
        var picker = new global::Windows.Storage.Pickers.FolderPicker
        {
            SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
            FileTypeFilter = { "*" }
        };

        // WinUI 3 desktop pickers must be initialized with the current window.
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker,
            WinRT.Interop.WindowNative.GetWindowHandle(this));

        var folder = await picker.PickSingleFolderAsync();
        if (folder is null) return;
        // Trimming separators first makes "D:\Projects\" give "Projects"; for a drive root the
        // name comes out empty, and the user must type one before Add is accepted.
        var folderName = Path.GetFileName(
            folder.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var dialog = new ContentDialog
        {
            XamlRoot = (Content as FrameworkElement)?.XamlRoot,
            Title = AgentResources.Get("AddWorkspaceDialogTitle"),
            PrimaryButtonText = AgentResources.Get("Add"),
            CloseButtonText = AgentResources.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        // Prefilled with the folder name and limited to 128 characters.
        var nameBox = new TextBox
        {
            Header = AgentResources.Get("WorkspaceName"),
            Text = folderName,
            MaxLength = 128
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock
        {
            Text = folder.Path,
            Foreground = (Brush)Application.Current.Resources["Muted"],
            TextWrapping = TextWrapping.Wrap
        });
        // When workspaces already exist, the dialog adds the reconnect notice and makes Cancel the
        // default button, so pressing Enter does not add the folder.
        if (WorkspaceList.ItemsSource is IReadOnlyList<AgentWorkspaceView> existing && existing.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = AgentResources.Get("WorkspaceReconnectNotice"), TextWrapping = TextWrapping.Wrap });
            dialog.DefaultButton = ContentDialogButton.Close;
        }
        dialog.Content = panel;
        // Cancel or a blank name returns silently; otherwise the name is trimmed before it is
        // sent.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(nameBox.Text)) return;
        await RunAsync(token => viewModel.AddWorkspaceAsync(folder.Path, nameBox.Text.Trim(), token));
    }

    private async void RemoveWorkspace_Click(object sender, RoutedEventArgs args)
    {
        // The workspace id comes from the button's Tag; a sender without a string Tag does
        // nothing.
        if (sender is not FrameworkElement { Tag: string workspaceId }) return;
        var dialog = new ContentDialog
        {
            XamlRoot = (Content as FrameworkElement)?.XamlRoot,
            Title = AgentResources.Get("RemoveWorkspaceDialogTitle"),
            Content = AgentResources.Get("RemoveWorkspaceDialogBody") + "\n\n" + AgentResources.Get("WorkspaceReconnectNotice"),
            PrimaryButtonText = AgentResources.Get("Remove"),
            CloseButtonText = AgentResources.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        // Close is the default button here, so only an explicit Remove reaches the service.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await RunAsync(token => viewModel.RemoveWorkspaceAsync(workspaceId, token));
    }

    /// <summary>
    /// Expanding the connector section fetches fresh connector state through the same action path
    /// as the buttons.
    /// </summary>
    private async void Connector_Expanding(Expander sender, ExpanderExpandingEventArgs args) => await RunAsync(viewModel.RefreshConnectorAsync);
    private async void RefreshConnector_Click(object sender, RoutedEventArgs args) => await RunAsync(viewModel.RefreshConnectorAsync);
    private async void DisableConnector_Click(object sender, RoutedEventArgs args) => await RunAsync(viewModel.DisableConnectorAsync);

    private async void EnableConnector_Click(object sender, RoutedEventArgs args)
    {
        // Take the secret out of the PasswordBox immediately so it does not
        // linger in the control.
        var key = TunnelKey.Password;
        // The box is cleared before the await, so it is already empty while the request runs and
        // even if it fails.
        TunnelKey.Password = string.Empty;
        // The tunnel id is passed exactly as typed, without trimming.
        await RunAsync(token => viewModel.EnableConnectorAsync(TunnelId.Text, key, token));
    }

    private void LanguagePicker_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // The "system" Tag compares against the saved value like any other; nothing is saved when
        // the choice already matches.
        if (!languageInitialized || LanguagePicker.SelectedItem is not ComboBoxItem { Tag: string language }) return;
        // An ordinal comparison with the saved value; a change is saved only when it differs.
        if (string.Equals(language, LocalPreference.LoadLanguage(), StringComparison.Ordinal)) return;
        LocalPreference.SaveLanguage(language);
        // The choice is only saved and the restart banner opened; text already on screen stays as
        // it is.
        LanguageRestart.IsOpen = true;
    }

    /// <summary>
    /// Runs one user action with the lifetime token, renders the result, and turns the listed
    /// failure types into the error banner; any other exception type propagates to the async void
    /// caller.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // Incremented before the first await, so a status poll that fires during the action
        // returns early.
        actionsRunning += 1;
        try
        {
            // A previous error is cleared before the new action starts.
            ErrorBar.IsOpen = false;
            await action(lifetime.Token);
            // On success, Render also shows any error text that the view model recorded.
            Render();
        }
        catch (Exception exception) when (
            exception is LocalControlException or IOException or InvalidDataException or InvalidOperationException or TimeoutException or OperationCanceledException or Win32Exception)
        {
            // Failures after the window has closed, such as the cancellation itself, are
            // swallowed.
            if (!lifetime.IsCancellationRequested)
            {
                Render();
                // InvalidOperationException can come from WinUI as well as the
                // control protocol. Only mask errors while state is unavailable.
                var message = viewModel.State is null
                    ? AgentResources.Get("ServiceUnavailableLong")
                    : (exception as LocalControlException)?.Error.Message ?? AgentResources.Get("ActionFailed");
                ShowError(message);
            }
        }
        finally { actionsRunning -= 1; }
    }

    /// <summary>
    /// Unlike RenderState, it also syncs the error banner with viewModel.Error, closing it when
    /// that text is null or empty.
    /// </summary>
    private void Render()
    {
        ErrorBar.IsOpen = !string.IsNullOrEmpty(viewModel.Error);
        ErrorBar.Message = viewModel.Error ?? string.Empty;
        RenderState();
    }

    private void RenderState()
    {
        // The first render after the service wait hides both the loading and the waiting panels.
        Loading.Visibility = Visibility.Collapsed;
        ServiceWaiting.Visibility = Visibility.Collapsed;
        var state = viewModel.State;
        // The unpaired, paired and retry controls each depend on the account view that
        // AgentStatusView derives from the current state.
        var paired = AgentStatusView.Account(state) == AgentAccountView.Paired;
        RetryStatusButton.Visibility = AgentStatusView.Account(state) == AgentAccountView.ServiceUnavailable ? Visibility.Visible : Visibility.Collapsed;
        ReconnectButton.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;
        Unpaired.Visibility = AgentStatusView.Account(state) == AgentAccountView.Unpaired ? Visibility.Visible : Visibility.Collapsed;
        Connected.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;
        BrowserConnector.Visibility = paired && viewModel.BrowserConnectorSupported ? Visibility.Visible : Visibility.Collapsed;
        // Any connector state not listed, null included, shows the failed text.
        ConnectorStatusText.Text = viewModel.ConnectorState switch
        {
            "disabled" => AgentResources.Get("ConnectorDisabled"),
            "starting" => AgentResources.Get("ConnectorStarting"),
            "association_failed" => AgentResources.Get("ConnectorAssociationFailed"),
            "running" => AgentResources.Get("ConnectorRunning"),
            _ => AgentResources.Get("ConnectorFailed")
        };
        // Falls back to the local machine name when the state carries no display name.
        ComputerName.Text = state?.DeviceDisplayName ?? Environment.MachineName;
        // A null state renders as an empty workspace list.
        var workspaces = state?.Workspaces ?? [];
        RenderConnectionLine();
        // The poll runs every few seconds. Replacing the ItemsSource wholesale
        // resets the list's realized containers and scroll position, so only
        // change the source when the workspace set actually changed.
        if (!SameWorkspaces(WorkspaceList.ItemsSource as IReadOnlyList<AgentWorkspaceView>, workspaces))
            WorkspaceList.ItemsSource = workspaces;
        EmptyWorkspaces.Visibility = workspaces.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The journal is shown only when the agent is paired and the view model supports it;
        // RenderJournal starts or stops its timer to match.
        RenderJournal(paired && viewModel.JournalSupported);
        var diagnostics = viewModel.Diagnostics;
        // Without diagnostics, the text shows DiagnosticsUnavailable instead of the formatted
        // fields.
        DiagnosticsText.Text = diagnostics is null
            ? AgentResources.Get("DiagnosticsUnavailable")
            : AgentResources.Format("DiagnosticsFormat",
                FriendlyConnection(diagnostics.ConnectionState), diagnostics.ProtocolVersion,
                diagnostics.E2EEState,
                AgentViewModel.GUIArchitecture, diagnostics.RuntimeArchitecture,
                diagnostics.AgentArchitecture, viewModel.InstallationStatus);
    }

    private void RenderConnectionLine()
    {
        // Status line and retry countdown, refreshed every second by the
        // countdown timer.
        var state = viewModel.State;
        var view = AgentStatusView.Connection(state);
        // Uses the current time on every call, so the countdown shrinks each second while the
        // state snapshot stays the same.
        var secondsUntilRetry = AgentStatusView.SecondsUntilRetry(state, DateTimeOffset.UtcNow);
        ConnectionText.Text = view switch
        {
            AgentConnectionView.Connected => AgentResources.Get("ConnectedReady"),
            AgentConnectionView.Connecting => AgentResources.Get("Connecting"),
            AgentConnectionView.Reconnecting => AgentResources.Get("Reconnecting"),
            AgentConnectionView.NoNetwork => AgentResources.Get("NoNetwork"),
            AgentConnectionView.ServerUnreachable => secondsUntilRetry is { } seconds ? AgentResources.Format("ServerRetryIn", seconds) : AgentResources.Get("ServerRetrying"),
            AgentConnectionView.NeedsWorkspace => AgentResources.Get("NeedsWorkspace"),
            AgentConnectionView.Offline => AgentResources.Get("OfflineAction"),
            AgentConnectionView.Unpaired => AgentResources.Get("AccountDisconnected"),
            _ => AgentResources.Get("ServiceUnavailable"),
        };
        ConnectionIcon.Glyph = view switch
        {
            AgentConnectionView.Connecting or AgentConnectionView.Reconnecting => "\uE895",
            AgentConnectionView.Connected => "\uE73E",
            _ => "\uE7BA",
        };
        // Brushes come from application resources by key: muted while connecting, success when
        // connected, caution otherwise.
        ConnectionIcon.Foreground = (Brush)Application.Current.Resources[
            view is AgentConnectionView.Connecting or AgentConnectionView.Reconnecting ? "Muted"
            : view is AgentConnectionView.Connected ? "SystemFillColorSuccessBrush"
            : "SystemFillColorCautionBrush"];
        // The button reads RetryNow when the server is unreachable or a workspace is needed, and
        // the reconnect label otherwise.
        ReconnectButton.Content = AgentResources.Get(view is AgentConnectionView.ServerUnreachable or AgentConnectionView.NeedsWorkspace
            ? "RetryNow" : "ReconnectButton.Content");
    }

    private void RenderJournal(bool available)
    {
        JournalSection.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        // When the section is hidden, the timer stops, so no journal polls run for it.
        if (!available)
        {
            journalTimer.Stop();
            return;
        }
        // On the first render that shows the journal, it polls at once instead of waiting a full
        // second for the first tick.
        if (!journalTimer.IsRunning)
        {
            journalTimer.Start();
            PollJournalAsync();
        }
        RenderJournalStatus();
    }

    private async Task PollJournalAsync()
    {
        // Skips a tick while the previous poll is still running or after the window has closed.
        if (journalPolling || lifetime.IsCancellationRequested) return;
        // Support is re-checked on each tick; when it is lost, the timer stops until RenderJournal
        // starts it again.
        if (!viewModel.JournalSupported)
        {
            journalTimer.Stop();
            return;
        }
        journalPolling = true;
        try { ApplyJournal(await viewModel.PollJournalAsync(journalLanguage, lifetime.Token)); }
        catch (LocalControlException) { }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // The other listed failures stop the timer; because IsRunning is then false, the next
            // RenderJournal call, made on each status render, restarts it and polls at once.
            journalTimer.Stop();
        }
        finally { journalPolling = false; }
    }

    /// <summary>
    /// Applies the changes in the order received, then auto-scrolls only when something was
    /// appended and the user is following the end.
    /// </summary>
    private void ApplyJournal(IReadOnlyList<JournalChange> changes)
    {
        var appended = false;
        foreach (var change in changes)
            switch (change.Kind)
            {
                case JournalChangeKind.Append:
                    // Append and Replace changes are expected to carry an Entry.
                    journalItems.Add(new JournalItemView(change.Entry!, journalLanguage));
                    appended = true;
                    break;
                case JournalChangeKind.Replace:
                    // A Replace whose index is beyond the current list is ignored.
                    if (change.Index < journalItems.Count)
                        journalItems[change.Index] = new JournalItemView(change.Entry!, journalLanguage);
                    break;
                case JournalChangeKind.RemoveFirst:
                    // Stops early when the list runs out: a Count of 5 against 3 items removes 3.
                    for (var i = 0; i < change.Count && journalItems.Count > 0; i++) journalItems.RemoveAt(0);
                    break;
                case JournalChangeKind.Clear:
                    journalItems.Clear();
                    break;
            }
        if (appended && journalFollow && journalItems.Count > 0)
            JournalList.ScrollIntoView(journalItems[^1]);
        RenderJournalStatus();
    }

    private void RenderJournalStatus()
    {
        var journal = viewModel.Journal;
        // Both status labels follow the in-memory list and the follow flag, not the service's
        // totals.
        JournalEmpty.Visibility = journalItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        JournalPaused.Visibility = journalFollow ? Visibility.Collapsed : Visibility.Visible;
        JournalFolderText.Text = AgentResources.Format("JournalFolderFormat", JournalFolder());
        // At most three warnings can be added: skipped, dropped and one file warning.
        var warnings = new List<string>(4);
        if (journal.SkippedTotal > 0) warnings.Add(AgentResources.Format("JournalSkippedFormat", journal.SkippedTotal));
        if (journal.Dropped > 0) warnings.Add(AgentResources.Format("JournalDroppedFormat", journal.Dropped));
        // Two known file error codes get their own text, any other non-null code gets the generic
        // file error, and null adds nothing.
        var fileWarning = journal.FileError switch
        {
            "LOG_DAILY_LIMIT" => "JournalDailyLimit",
            "LOG_DIRECTORY_UNAVAILABLE" => "JournalFolderUnavailable",
            not null => "JournalFileError",
            _ => null
        };
        if (fileWarning is not null) warnings.Add(AgentResources.Get(fileWarning));
        // Warnings are joined with single spaces into one line.
        JournalWarningText.Text = string.Join(" ", warnings);
        JournalWarningText.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private string JournalFolder()
    {
        // Only a trusted log directory may reach the shell; anything else falls
        // back to this user's expected log path.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var directory = viewModel.Journal.LogDirectory;
        // The log label and the Open Logs button both use this result, so they always show the
        // same folder.
        return JournalFormatting.IsTrustedLogDirectory(directory, local) ? directory : Path.Combine(local, "Obritra", "Agent", "Logs");
    }

    private void JournalList_Loaded(object sender, RoutedEventArgs args)
    {
        // Loaded can fire more than once, so the scroll handler is attached only once.
        if (journalScroll is not null) return;
        // If the list's template has not produced a ScrollViewer yet, the field stays null and a
        // later Loaded event tries again.
        journalScroll = FindScrollViewer(JournalList);
        if (journalScroll is null) return;
        journalScroll.ViewChanged += (_, changed) =>
        {
            if (changed.IsIntermediate || journalScroll is null) return;
            // For example, with ScrollableHeight 500, an offset of 493 still counts as following,
            // while 491 pauses auto-scroll.
            var following = journalScroll.VerticalOffset >= journalScroll.ScrollableHeight - 8;
            // Intermediate scroll steps and unchanged states leave the flag and the paused label
            // alone.
            if (following == journalFollow) return;
            journalFollow = following;
            JournalPaused.Visibility = following ? Visibility.Collapsed : Visibility.Visible;
        };
    }

    private void JumpToLatest_Click(object sender, RoutedEventArgs args)
    {
        // Following resumes immediately, even if the list is empty and nothing is scrolled.
        journalFollow = true;
        JournalPaused.Visibility = Visibility.Collapsed;
        if (journalItems.Count > 0) JournalList.ScrollIntoView(journalItems[^1]);
    }

    private void ClearJournal_Click(object sender, RoutedEventArgs args)
    {
        journalFollow = true;
        // Journal.Clear returns a change that goes through ApplyJournal like polled changes, which
        // also refreshes the status labels.
        ApplyJournal([viewModel.Journal.Clear()]);
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs args)
    {
        var folder = JournalFolder();
        try
        {
            // Start Explorer by its full path so PATH cannot redirect it.
            Directory.CreateDirectory(folder);
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                // Pass the target as an argument, never shell-quoted.
                UseShellExecute = false,
                ArgumentList = { folder }
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            ShowError(AgentResources.Get("JournalFolderUnavailable"));
        }
    }

    /// <summary>
    /// A depth-first search that returns the first ScrollViewer found, the root included, or null
    /// when there is none.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer viewer) return viewer;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// A null current source, as on the first render, counts as different; otherwise the lists are
    /// compared element by element with the elements' Equals.
    /// </summary>
    private static bool SameWorkspaces(
        IReadOnlyList<AgentWorkspaceView>? current, IReadOnlyList<AgentWorkspaceView> next)
        => current is not null && current.SequenceEqual(next);

    private void ShowError(string message)
    {
        // The message is set before the banner opens, so it never appears with the old text.
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }

    /// <summary>
    /// Any other connection state maps to the generic Offline text.
    /// </summary>
    private static string FriendlyConnection(string state) => state switch
    {
        "connected" => AgentResources.Get("ConnectedReady"),
        "connecting" => AgentResources.Get("Connecting"),
        "reconnecting" => AgentResources.Get("Reconnecting"),
        _ => AgentResources.Get("Offline"),
    };
}
