/*
 * Hosts the desktop app's main window: it restores the saved language, creates the tray icon and a
 * dispatcher timer, then sets up the view model on the first real activation. Deep links that
 * arrive before that are held in pendingActivation and replayed afterwards. Button, picker and
 * tray actions run through RunActionAsync with the lifetime token, then call Render, which copies
 * view-model state into the controls and the tray and turns connection changes into tray
 * notifications. The timer checks for updates first after a short delay and then every few hours,
 * and the update bar can download and start an installer. Closing the window calls Dispose exactly
 * once; it cancels the lifetime token and tears down the tray and the view model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT;

namespace Obritra.Desktop
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window, IDisposable
    {
        /// <summary>
        /// The first timer tick comes this long after the first activation starts the timer;
        /// CheckForUpdateAsync then moves the timer to UpdateCheckInterval.
        /// </summary>
        private static readonly TimeSpan UpdateFirstCheckDelay = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// Lower bounds in AppWindow size units, applied by EnforceMinimumWindowSize whenever the
        /// user resizes.
        /// </summary>
        private const int MinimumWidth = 720;
        private const int MinimumHeight = 520;
        private readonly DesktopViewModel viewModel = new DesktopViewModel();
        private readonly Obritra.Windows.Core.DesktopChatLaunch desktopChatLaunch = new Obritra.Windows.Core.DesktopChatLaunch();
        private readonly TrayIconService tray;
        /// <summary>
        /// Passed to every view-model and update call and cancelled in Dispose; several methods
        /// test IsCancellationRequested after an await so they do not touch controls once the
        /// window is closing.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
        private readonly Obritra.Windows.Core.UpdateHelperClient updates =
            Obritra.Windows.Core.UpdateHelperClient.ForApplication("rdev.exe");
        /// <summary>
        /// A dispatcher-queue timer, so Tick and the update check it starts run on the UI thread
        /// next to the control updates.
        /// </summary>
        private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer updateTimer;
        /// <summary>
        /// Holds the last "update available" text so the bar can show it again after the user
        /// cancels the installer.
        /// </summary>
        private string updateMessage = string.Empty;
        /// <summary>
        /// Last version announced through the tray, so a tray notification appears once per new
        /// version even though the bar is reopened on every check.
        /// </summary>
        private string notifiedVersion;
        private bool updateChecking;
        private bool updateDownloading;
        private bool updateDismissed;
        /// <summary>
        /// A link that arrived before initialization; only the most recent one is kept, and
        /// MainWindow_Activated replays it.
        /// </summary>
        private Uri pendingActivation;
        /// <summary>
        /// Status text from the previous Render, compared with the current one to detect connection
        /// changes.
        /// </summary>
        private string lastConnectionState;
        private bool initialized;
        /// <summary>
        /// Stays false while the constructor sets LanguagePicker, so that change is not saved as a
        /// user choice.
        /// </summary>
        private bool languageInitialized;
        /// <summary>
        /// Cleared while Render sets the IDE controls from code, so their handlers do not write
        /// those values back.
        /// </summary>
        private bool idePreferencesInitialized;
        /// <summary>
        /// An int so Dispose can claim it with Interlocked.Exchange.
        /// </summary>
        private int disposed;

        public MainWindow()
        {
            try
            {
                // A failure here is recorded for startup diagnostics and then rethrown unchanged,
                // so window creation still fails.
                InitializeComponent();
            }
            catch (Exception error)
            {
                StartupDiagnostics.Record("MainWindow.InitializeComponent", error);
                throw;
            }
            Title = "Obritra";
            ExtendsContentIntoTitleBar = true;
            // AppTitleBar becomes the drag region, because content is extended into the title bar
            // area.
            SetTitleBar(AppTitleBar);
            SetWindowIcon();
            AppWindow.Resize(new SizeInt32(1080, 720));
            // Subscribed after the initial 1080x720 resize, so later resizes, including the
            // user's, are clamped to the minimum size.
            AppWindow.Changed += EnforceMinimumWindowSize;
            TrySetBackdrop();
            // Selecting the first item makes Navigation_SelectionChanged show its page at startup.
            Navigation.SelectedItem = Navigation.MenuItems[0];
            string language = Obritra.Windows.Core.DesktopPreferenceStore.LoadLanguagePreference();
            // Maps the stored preference to picker positions: "en" gives 1, "ru" gives 2, and
            // anything else, including null or empty, gives 0.
            LanguagePicker.SelectedIndex = language == "en" ? 1 : language == "ru" ? 2 : 0;
            // Set only after SelectedIndex, so the SelectionChanged raised by that assignment
            // returns early.
            languageInitialized = true;
            try
            {
                // The tray gets the dispatcher queue and three callbacks: show the window, show
                // settings, and close. Closing raises Closed, which runs Dispose.
                tray = new TrayIconService(
                    DispatcherQueue,
                    ShowWindow,
                    ShowSettings,
                    () =>
                    {
                        Close();
                    });
            }
            catch (Exception error)
            {
                StartupDiagnostics.Record("MainWindow.Tray", error);
                throw;
            }
            // Created here but started only in MainWindow_Activated, so no update check runs
            // before the window is first activated.
            updateTimer = DispatcherQueue.CreateTimer();
            updateTimer.Interval = UpdateFirstCheckDelay;
            updateTimer.Tick += (_, _) => CheckForUpdateAsync();
            Activated += MainWindow_Activated;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// When the loader returns a zero handle, the window keeps its default icon.
        /// </summary>
        private void SetWindowIcon()
        {
            IntPtr icon = Obritra.Windows.Core.ApplicationIcon.LoadLarge();
            if (icon == IntPtr.Zero)
            {
                return;
            }
            AppWindow.SetIcon(Microsoft.UI.Win32Interop.GetIconIdFromIcon(icon));
        }

        /// <summary>
        /// Example: a drag to 600x800 yields width max(600,720)=720 and height 800, so the window
        /// is resized to 720x800. The Changed event raised by that resize finds both values at or
        /// above the minimum and stops.
        /// </summary>
        private void EnforceMinimumWindowSize(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
        {
            if (!args.DidSizeChange)
            {
                return;
            }
            SizeInt32 size = sender.Size;
            int width = Math.Max(size.Width, MinimumWidth);
            int height = Math.Max(size.Height, MinimumHeight);
            if (width != size.Width || height != size.Height)
            {
                sender.Resize(new SizeInt32(width, height));
            }
        }

        /// <summary>
        /// The link is parsed first, so an unsupported link shows an error even before
        /// initialization. A valid link that arrives too early is stored and returns; after
        /// initialization the callback or workspace request runs and the screen is redrawn.
        /// </summary>
        public async Task HandleProtocolActivationAsync(Uri uri)
        {
            try
            {
                Obritra.Windows.Core.ObritraActivation activation;
                if (!Obritra.Windows.Core.ObritraActivation.TryParse(uri, out activation))
                {
                    ShowError(DesktopResources.Get("UnsupportedLink"));
                    return;
                }
                if (!initialized)
                {
                    pendingActivation = uri;
                    return;
                }
                if (activation is Obritra.Windows.Core.ObritraActivation.AuthenticationCallback authentication)
                {
                    // Completes sign-in from the callback URI carried by the link.
                    await viewModel.CompleteSignInAsync(authentication.Uri, lifetime.Token);
                }
                else if (activation is Obritra.Windows.Core.ObritraActivation.OpenWorkspace openWorkspace)
                {
                    // The workspace GUID is passed in "D" form (hyphen-separated digits), the same
                    // string form the buttons carry in their Tag.
                    await viewModel.OpenWorkspaceAsync(
                        openWorkspace.WorkspaceId.ToString("D"),
                        openWorkspace.Target,
                        lifetime.Token);
                }
                Render();
            }
            catch (Exception error) when (error is Obritra.Windows.Core.LocalControlException
                || error is InvalidDataException
                || error is InvalidOperationException
                || error is IOException
                || error is OperationCanceledException)
            {
                ShowError(UserMessage(error));
            }
        }

        /// <summary>
        /// Runs its work only once, on the first activation that is not a deactivation. initialized
        /// is set before the first await, so another Activated event during initialization returns
        /// at once.
        /// </summary>
        private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
        {
            if (initialized || args.WindowActivationState == WindowActivationState.Deactivated)
            {
                return;
            }
            initialized = true;
            // Starting the timer here places the first update check UpdateFirstCheckDelay after
            // this activation.
            updateTimer.Start();
            await viewModel.InitializeAsync(lifetime.Token).ConfigureAwait(true);
            Render();
            // Replayed only after InitializeAsync, so the stored link is handled with the view
            // model ready.
            Uri pending = pendingActivation;
            if (pending != null)
            {
                pendingActivation = null;
                await HandleProtocolActivationAsync(pending).ConfigureAwait(true);
            }
        }

        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            Dispose();
        }

        /// <summary>
        /// The first tick switches the interval and restarts the timer. Example: activation at T
        /// ticks at T+5s, then at T+5s+6h and every 6 hours after that. This happens before the
        /// skip test below, so the switch is made even when the check itself is skipped.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            if (updateTimer.Interval != UpdateCheckInterval)
            {
                updateTimer.Stop();
                updateTimer.Interval = UpdateCheckInterval;
                updateTimer.Start();
            }
            // Skips overlapping checks, checks during a download, checks after the bar was
            // dismissed with its close button, and checks after the window began closing.
            if (updateChecking || updateDownloading || updateDismissed || lifetime.IsCancellationRequested)
            {
                return;
            }
            updateChecking = true;
            try
            {
                Obritra.Windows.Core.UpdateHelperResult result = await updates.CheckAsync(lifetime.Token).ConfigureAwait(true);
                // Tested again after the await, because the window may have closed, or the user
                // may have dismissed the bar or started a download, while the check was running.
                if (lifetime.IsCancellationRequested || updateDismissed || updateDownloading)
                {
                    return;
                }
                switch (result.Status)
                {
                    case Obritra.Windows.Core.UpdateStatus.Available:
                        // The title shows the available version. The message shows the current
                        // version from the result, or this assembly's version when the result has
                        // none.
                        string title = DesktopResources.Format("UpdateTitleFormat", result.Available);
                        updateMessage = DesktopResources.Format("UpdateMessageFormat", result.Current ?? ApplicationVersion());
                        UpdateBar.Title = title;
                        UpdateBar.Message = updateMessage;
                        UpdateBar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                        UpdateBar.IsOpen = true;
                        if (notifiedVersion != result.Available)
                        {
                            notifiedVersion = result.Available;
                            tray.Notify(title, updateMessage);
                        }
                        break;
                    case Obritra.Windows.Core.UpdateStatus.Current:
                        HideUpdateBar();
                        break;
                    // Nothing changes, so a bar that is already showing stays as it is.
                    case Obritra.Windows.Core.UpdateStatus.Unavailable:
                        break;
                    case Obritra.Windows.Core.UpdateStatus.Error:
                        Trace.TraceWarning("Obritra Desktop update check failed: {0}", result.Message ?? "unknown");
                        break;
                }
            }
            finally
            {
                // Cleared in finally so the next tick can check again even if CheckAsync throws.
                updateChecking = false;
            }
        }

        /// <summary>
        /// Any close collapses the bar. Only the close button stops the timer and blocks later
        /// checks, which lasts for the rest of this window's life.
        /// </summary>
        private void UpdateBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
        {
            UpdateBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            if (args.Reason != InfoBarCloseReason.CloseButton)
            {
                return;
            }
            updateDismissed = true;
            updateTimer.Stop();
        }

        /// <summary>
        /// Used when the check reports the app is current, so a bar shown by an earlier check is
        /// removed.
        /// </summary>
        private void HideUpdateBar()
        {
            UpdateBar.IsOpen = false;
            UpdateBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Ignores repeat clicks while downloading. During the download the button is disabled and
        /// the bar cannot be closed.
        /// </summary>
        private async void Update_Click(object sender, RoutedEventArgs args)
        {
            if (updateDownloading)
            {
                return;
            }
            updateDownloading = true;
            UpdateButton.IsEnabled = false;
            UpdateBar.IsClosable = false;
            UpdateBar.Message = DesktopResources.Get("UpdateDownloading");
            bool exiting = false;
            try
            {
                Obritra.Windows.Core.UpdateHelperResult result = await updates.DownloadAsync(lifetime.Token).ConfigureAwait(true);
                // The window closed during the download, so no controls are touched; finally skips
                // its reset for the same reason.
                if (lifetime.IsCancellationRequested)
                {
                    return;
                }
                if (result.Status == Obritra.Windows.Core.UpdateStatus.Downloaded)
                {
                    switch (updates.StartInstaller(result.Installer))
                    {
                        case Obritra.Windows.Core.InstallerLaunchResult.Started:
                            // exiting is set before Close() so the finally block leaves the
                            // controls alone. Close() runs Dispose through the Closed handler, and
                            // the app then exits. Any launch result other than Started or
                            // Cancelled falls through to the failure message below.
                            exiting = true;
                            Close();
                            Application.Current.Exit();
                            return;
                        // The user declined the installer: the earlier update text comes back, and
                        // finally re-enables the controls.
                        case Obritra.Windows.Core.InstallerLaunchResult.Cancelled:
                            UpdateBar.Message = updateMessage;
                            return;
                    }
                }
                else
                {
                    // Download failed: a warning is traced, then the same failure message as an
                    // unknown launch result is shown.
                    Trace.TraceWarning("Obritra Desktop update download failed: {0}", result.Message ?? "unknown");
                }
                UpdateBar.Message = DesktopResources.Get("UpdateDownloadFailed");
            }
            finally
            {
                // The reset is skipped when the app is exiting for the installer or the window is
                // closing, so controls are not touched during teardown.
                if (!exiting && !lifetime.IsCancellationRequested)
                {
                    updateDownloading = false;
                    UpdateButton.IsEnabled = true;
                    UpdateBar.IsClosable = true;
                }
            }
        }

        /// <summary>
        /// Strips build metadata after '+', e.g. "1.4.0+abc123" becomes "1.4.0". Without the
        /// informational attribute it falls back to the assembly version, and without that to
        /// "unknown".
        /// </summary>
        private static string ApplicationVersion()
        {
            return (typeof(App).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion
                .Split('+')[0]) ?? typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
        }

        /// <summary>
        /// Interlocked.Exchange makes later calls return, so the Closed handler and any direct call
        /// dispose only once. The token is cancelled before the tray and view model are torn down,
        /// so pending awaits see cancellation. The token source is disposed last, after the view
        /// model's asynchronous disposal has been waited on.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            updateTimer.Stop();
            lifetime.Cancel();
            tray.Dispose();
            viewModel.DisposeAsync().AsTask().GetAwaiter().GetResult();
            lifetime.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The page comes from the container's string Tag; a missing container or a non-string tag
        /// counts as "workspaces". A tag matching none of the four names hides all pages.
        /// </summary>
        private void Navigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            string tag = (args.SelectedItemContainer as FrameworkElement)?.Tag as string ?? "workspaces";
            WorkspacesPage.Visibility = tag == "workspaces" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DevicesPage.Visibility = tag == "devices" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            ActivityPage.Visibility = tag == "activity" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            SettingsPage.Visibility = tag == "settings" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs args)
        {
            await RunActionAsync(viewModel.RefreshAsync).ConfigureAwait(true);
        }

        private async void SignIn_Click(object sender, RoutedEventArgs args)
        {
            await RunActionAsync(viewModel.BeginSignInAsync).ConfigureAwait(true);
        }

        /// <summary>
        /// Does nothing when no organization is selected in the picker.
        /// </summary>
        private async void SelectOrganization_Click(object sender, RoutedEventArgs args)
        {
            Obritra.Windows.Core.OrganizationView organization = OrganizationPicker.SelectedItem as Obritra.Windows.Core.OrganizationView;
            if (organization != null)
            {
                await RunActionAsync(token => viewModel.SelectOrganizationAsync(organization.OrganizationId, token)).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Opens the onboarding page in the default browser; UseShellExecute hands the URL to the
        /// shell instead of starting it as a program.
        /// </summary>
        private void AddComputer_Click(object sender, RoutedEventArgs args)
        {
            Process.Start(new ProcessStartInfo("https://app.workspace-hub.example/onboarding") { UseShellExecute = true });
        }

        /// <summary>
        /// Each open-button handler passes the clicked element and a fixed target string;
        /// OpenWorkspaceAsync reads the workspace id from that element's Tag.
        /// </summary>
        private async void OpenCodex_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "codex");
        }

        private async void OpenChatGPTDesktop_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "chatgpt_desktop").ConfigureAwait(true);
        }

        private async void OpenClaude_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "claude");
        }

        private async void OpenClaudeCodeGui_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "claude_code_gui").ConfigureAwait(true);
        }

        private async void OpenCursor_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "cursor");
        }

        private async void OpenVSCode_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "vscode");
        }

        private async void OpenWindsurf_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "windsurf");
        }

        private async void OpenJetBrains_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "jetbrains").ConfigureAwait(true);
        }

        private async void OpenZed_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "zed").ConfigureAwait(true);
        }

        /// <summary>
        /// The configuration text is fetched for the workspace in the element's Tag.
        /// Clipboard.Flush keeps the copied text available after the app exits. Failures appear
        /// through RunActionAsync.
        /// </summary>
        private async void CopyGenericMCP_Click(object sender, RoutedEventArgs args)
        {
            if (!(sender is FrameworkElement element) || !(element.Tag is string workspaceId))
            {
                return;
            }
            await RunActionAsync(async token =>
            {
                string configuration = await viewModel.GenericMCPConfigurationAsync(workspaceId, token).ConfigureAwait(true);
                DataPackage package = new DataPackage();
                package.SetText(configuration);
                Clipboard.SetContent(package);
                Clipboard.Flush();
            }).ConfigureAwait(true);
        }

        private async void OpenTerminal_Click(object sender, RoutedEventArgs args)
        {
            await OpenWorkspaceAsync(sender, "terminal");
        }

        private async void ToggleFavorite_Click(object sender, RoutedEventArgs args)
        {
            if (sender is FrameworkElement element && element.Tag is string workspaceId)
            {
                await RunActionAsync(token => viewModel.ToggleFavoriteAsync(workspaceId, token)).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// A sender without a string Tag is ignored silently.
        /// </summary>
        private async Task OpenWorkspaceAsync(object sender, string target)
        {
            if (sender is FrameworkElement element && element.Tag is string workspaceId)
            {
                await LaunchWorkspaceAsync(workspaceId, target).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// The two targets listed here go through desktopChatLaunch.RunAsync, which receives the
        /// open call as a callback. Every other target opens directly. The desktopChat flag lets
        /// RunActionAsync map a local control error to a launch-specific message. The tray menu
        /// uses this same path through Render.
        /// </summary>
        private Task LaunchWorkspaceAsync(string workspaceId, string target)
        {
            bool desktopChat = target == "chatgpt_desktop" || target == "claude_code_gui";
            return desktopChat
                ? desktopChatLaunch.RunAsync(
                    workspaceId,
                    target,
                    () => RunActionAsync(
                        token => viewModel.OpenWorkspaceAsync(workspaceId, target, token),
                        desktopChat))
                : RunActionAsync(
                    token => viewModel.OpenWorkspaceAsync(workspaceId, target, token),
                    desktopChat);
        }

        private async void SignOut_Click(object sender, RoutedEventArgs args)
        {
            await RunActionAsync(viewModel.SignOutAsync).ConfigureAwait(true);
        }

        /// <summary>
        /// Index 1 selects the light theme, 2 the dark theme, and any other index the system
        /// default. The theme is applied to the window's root content element.
        /// </summary>
        private void ThemePicker_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (Content is FrameworkElement root)
            {
                root.RequestedTheme = ThemePicker.SelectedIndex == 1
                    ? ElementTheme.Light
                    : ThemePicker.SelectedIndex == 2
                        ? ElementTheme.Dark
                        : ElementTheme.Default;
            }
        }

        /// <summary>
        /// Ignores the change made in the constructor, items without a string Tag, and a choice
        /// equal to the stored preference. After saving, the restart notice opens, because the new
        /// language takes effect only after a restart.
        /// </summary>
        private async void LanguagePicker_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (!languageInitialized ||
                !(LanguagePicker.SelectedItem is ComboBoxItem item) ||
                !(item.Tag is string language) ||
                language == Obritra.Windows.Core.DesktopPreferenceStore.LoadLanguagePreference())
            {
                return;
            }
            await RunActionAsync(token => viewModel.SetLanguageAsync(language, token)).ConfigureAwait(true);
            LanguageRestart.IsOpen = true;
        }

        /// <summary>
        /// Ignores selections made by Render while it syncs the picker, and a choice equal to the
        /// current preferred value.
        /// </summary>
        private async void PreferredIDEPicker_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (!idePreferencesInitialized ||
                !(PreferredIDEPicker.SelectedItem is ComboBoxItem item) ||
                !(item.Tag is string application) ||
                application == viewModel.PreferredIDE)
            {
                return;
            }
            await RunActionAsync(token => viewModel.SetPreferredIDEAsync(application, token)).ConfigureAwait(true);
        }

        /// <summary>
        /// An indeterminate checkbox (IsChecked null) is ignored; otherwise the checked state is
        /// saved as the pin value for the Tag's application.
        /// </summary>
        private async void PinnedIDE_Click(object sender, RoutedEventArgs args)
        {
            if (!idePreferencesInitialized ||
                !(sender is CheckBox checkBox) ||
                !(checkBox.Tag is string application) ||
                checkBox.IsChecked == null)
            {
                return;
            }
            bool pinned = checkBox.IsChecked.GetValueOrDefault();
            await RunActionAsync(token => viewModel.SetPinnedIDEAsync(application, pinned, token)).ConfigureAwait(true);
        }

        /// <summary>
        /// Closes any old error before running, and redraws only when the action succeeds.
        /// Cancellation caused by the window closing stays silent. Other cancellations show the
        /// cancelled message, and exception types outside the filter propagate to the async void
        /// handler.
        /// </summary>
        private async Task RunActionAsync(Func<System.Threading.CancellationToken, Task> action, bool desktopChat = false)
        {
            ErrorBar.IsOpen = false;
            try
            {
                await action(lifetime.Token).ConfigureAwait(true);
                Render();
            }
            catch (Exception error) when (error is Obritra.Windows.Core.LocalControlException
                || error is InvalidDataException
                || error is InvalidOperationException
                || error is IOException
                || error is OperationCanceledException)
            {
                if (!(error is OperationCanceledException) || !lifetime.IsCancellationRequested)
                {
                    // Desktop chat launches map the local error to a launch-specific resource.
                    // Every other action uses UserMessage.
                    string message = desktopChat && error is Obritra.Windows.Core.LocalControlException local
                        ? DesktopResources.Get(Obritra.Windows.Core.DesktopChatLaunch.FailureResource(local.Error))
                        : UserMessage(error);
                    ShowError(message);
                }
            }
        }

        /// <summary>
        /// Transitions are found by comparing localized status strings. Offline or
        /// ServiceUnavailable followed by Connected sends a reconnected notification; Connected
        /// followed by either failure state sends a needs-attention one. Offline to
        /// ServiceUnavailable sends nothing, and on the first render lastConnectionState is null,
        /// so no notification fires.
        /// </summary>
        private void Render()
        {
            string state = viewModel.StatusMessage;
            if ((lastConnectionState == DesktopResources.Get("Offline") ||
                 lastConnectionState == DesktopResources.Get("ServiceUnavailable")) &&
                state == DesktopResources.Get("Connected"))
            {
                tray.Notify("Obritra", DesktopResources.Get("ReconnectedNotification"));
            }
            else if (lastConnectionState == DesktopResources.Get("Connected") &&
                     (state == DesktopResources.Get("Offline") ||
                      state == DesktopResources.Get("ServiceUnavailable")))
            {
                tray.Notify(DesktopResources.Get("NeedsAttention"), DesktopResources.Get("OfflineNotification"));
            }
            lastConnectionState = state;
            ConnectionText.Text = viewModel.StatusMessage;
            // Each of the five panels matches one screen state, so at most one is visible.
            LoadingState.Visibility = viewModel.ScreenState == DesktopScreenState.Loading ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            SignedOutState.Visibility = viewModel.ScreenState == DesktopScreenState.SignedOut ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            OrganizationState.Visibility = viewModel.ScreenState == DesktopScreenState.SelectOrganization ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            EmptyState.Visibility = viewModel.ScreenState == DesktopScreenState.NoWorkspaces ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            WorkspaceList.Visibility = viewModel.ScreenState == DesktopScreenState.Ready ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            WorkspaceList.ItemsSource = viewModel.Workspaces;
            DeviceList.ItemsSource = viewModel.Devices;
            ActivityList.ItemsSource = viewModel.Activity;
            OrganizationPicker.ItemsSource = viewModel.Organizations;
            // The first organization is preselected when the picker has none selected, so the
            // select button has a value to use.
            if (OrganizationPicker.SelectedIndex < 0 && viewModel.Organizations.Count > 0)
            {
                OrganizationPicker.SelectedIndex = 0;
            }
            AccountText.Text = viewModel.AccountText;
            ChatGPTDesktopStatus.Text = DesktopResources.Get(viewModel.ChatGPTDesktop?.Installed == true
                ? "ChatGPTDesktopInstalled"
                : "ChatGPTDesktopMissing");
            CodexStatus.Text = DesktopResources.Get(viewModel.Codex?.Installed == true ? "CodexInstalled" : "CodexMissing");
            ClaudeStatus.Text = DesktopResources.Get(viewModel.Claude?.Installed == true ? "ClaudeInstalled" : "ClaudeMissing");
            // This status row appears only when the view model lists that integration.
            ClaudeCodeGuiStatus.Visibility = viewModel.Integrations.Any(item => item.Application == "claude_code_gui")
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
            ClaudeCodeGuiStatus.Text = IntegrationStatus("claude_code_gui", DesktopResources.Get("ClaudeAppName"));
            CursorStatus.Text = IntegrationStatus("cursor", "Cursor");
            VSCodeStatus.Text = IntegrationStatus("vscode", "Visual Studio Code");
            WindsurfStatus.Text = IntegrationStatus("windsurf", "Windsurf");
            JetBrainsStatus.Text = IntegrationStatus("jetbrains", viewModel.Integrations.FirstOrDefault(item => item.Application == "jetbrains")?.DisplayName ?? "JetBrains");
            ZedStatus.Text = IntegrationStatus("zed", "Zed");
            // Suppresses PreferredIDEPicker_SelectionChanged and PinnedIDE_Click while the
            // controls are set from the view model.
            idePreferencesInitialized = false;
            // The cast requires every picker item to be a ComboBoxItem. When no Tag matches, the
            // current selection is left unchanged.
            foreach (object item in PreferredIDEPicker.Items)
            {
                if (((ComboBoxItem)item).Tag as string == viewModel.PreferredIDE)
                {
                    PreferredIDEPicker.SelectedItem = item;
                    break;
                }
            }
            // Ordinal comparison, so a pinned id matches only with identical case.
            PinCursor.IsChecked = viewModel.PinnedIDEs.Contains("cursor", System.StringComparer.Ordinal);
            PinChatGPTDesktop.IsChecked = viewModel.PinnedIDEs.Contains("chatgpt_desktop", System.StringComparer.Ordinal);
            PinCodex.IsChecked = viewModel.PinnedIDEs.Contains("codex", System.StringComparer.Ordinal);
            PinClaude.IsChecked = viewModel.PinnedIDEs.Contains("claude", System.StringComparer.Ordinal);
            PinVSCode.IsChecked = viewModel.PinnedIDEs.Contains("vscode", System.StringComparer.Ordinal);
            PinWindsurf.IsChecked = viewModel.PinnedIDEs.Contains("windsurf", System.StringComparer.Ordinal);
            PinJetBrains.IsChecked = viewModel.PinnedIDEs.Contains("jetbrains", System.StringComparer.Ordinal);
            PinZed.IsChecked = viewModel.PinnedIDEs.Contains("zed", System.StringComparer.Ordinal);
            idePreferencesInitialized = true;
            // Shows the unavailable text when the view model has no diagnostics; otherwise device
            // counts, the encryption requirement, architectures and installation status are
            // formatted together.
            DiagnosticsText.Text = viewModel.Diagnostics == null
                ? DesktopResources.Get("DiagnosticsUnavailable")
                : DesktopResources.Format(
                    "DiagnosticsFormat",
                    viewModel.Diagnostics.OnlineDevices,
                    viewModel.Diagnostics.ActiveDevices,
                    DesktopResources.Get(viewModel.Diagnostics.E2EERequired ? "Required" : "NotRequired"),
                    DesktopViewModel.GUIArchitecture,
                    viewModel.RuntimeArchitecture,
                    viewModel.InstallationStatus);
            // A view-model error is shown again on every render while ErrorMessage stays
            // non-empty.
            if (!string.IsNullOrEmpty(viewModel.ErrorMessage))
            {
                ShowError(viewModel.ErrorMessage);
            }
            // The tray menu is rebuilt from the current workspaces, and its entries launch through
            // the same path as the window's buttons.
            tray.Update(
                viewModel.Workspaces,
                (workspace, target) => LaunchWorkspaceAsync(workspace, target));
        }

        /// <summary>
        /// Uses the first integration entry with that application; with no entry the status reads
        /// "Missing".
        /// </summary>
        private string IntegrationStatus(string application, string displayName)
        {
            var item = viewModel.Integrations.FirstOrDefault(entry => entry.Application == application);
            return DesktopResources.Format(
                "IntegrationStatusFormat",
                displayName,
                DesktopResources.Get(item?.Installed == true ? "Installed" : "Missing"));
        }

        private void ShowError(string message)
        {
            ErrorBar.Message = message;
            ErrorBar.IsOpen = true;
        }

        /// <summary>
        /// A local control error shows a plan-limit resource when DesktopChatLaunch provides one,
        /// and otherwise the error's own message. Cancellation and all other errors use fixed
        /// localized text.
        /// </summary>
        private static string UserMessage(Exception exception)
        {
            if (exception is Obritra.Windows.Core.LocalControlException local)
            {
                string planLimit = Obritra.Windows.Core.DesktopChatLaunch.PlanLimitResource(local.Error);
                return planLimit == null ? local.Error.Message : DesktopResources.Get(planLimit);
            }
            return exception is OperationCanceledException
                ? DesktopResources.Get("ActionCancelled")
                : DesktopResources.Get("ActionFailed");
        }

        /// <summary>
        /// Called from the tray. Activate also raises Activated, which triggers initialization if
        /// the window had not been activated before.
        /// </summary>
        private void ShowWindow()
        {
            AppWindow.Show();
            Activate();
        }

        /// <summary>
        /// Selecting the first footer item lets Navigation_SelectionChanged switch to that item's
        /// page.
        /// </summary>
        private void ShowSettings()
        {
            ShowWindow();
            Navigation.SelectedItem = Navigation.FooterMenuItems[0];
        }

        /// <summary>
        /// If creating the Mica backdrop throws, the window is left with no system backdrop instead
        /// of failing to open.
        /// </summary>
        private void TrySetBackdrop()
        {
            try
            {
                SystemBackdrop = new MicaBackdrop();
            }
            catch (Exception)
            {
                SystemBackdrop = null;
            }
        }
    }
}
