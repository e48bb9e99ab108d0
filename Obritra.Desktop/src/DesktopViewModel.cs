/*
 * Backs the desktop window by starting the local runtime host, fetching application state from it
 * and turning that state, together with stored preferences, into sorted workspace and device
 * cards. InitializeAsync must run first, because every request goes through the host's client and
 * fails with NotConnected before it and after disposal. Actions that change runtime-side state,
 * such as sign-in, organization choice and sign-out, end with a refresh. Actions that change only
 * preferences save them and rebuild the cards from the last fetched state. After each call the
 * view reads the screen state, status text and error text from the properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Obritra.Windows.Core;

namespace Obritra.Desktop;

internal sealed class DesktopViewModel : IAsyncDisposable
{
    private readonly DesktopPreferenceStore preferenceStore = DesktopPreferenceStore.CreateDefault();
    /// <summary>
    /// Null until InitializeAsync starts the runtime, and null again after DisposeAsync;
    /// RequireClient depends on it.
    /// </summary>
    private DesktopHostProcess? host;
    /// <summary>
    /// Holds the last state fetched without error; it stays null until the first refresh succeeds
    /// and keeps its previous value when a refresh fails.
    /// </summary>
    private DesktopApplicationState? state;
    /// <summary>
    /// Holds the Default value until InitializeAsync loads the stored preferences.
    /// </summary>
    private DesktopPreferenceState preferences = DesktopPreferenceState.Default;

    public DesktopScreenState ScreenState { get; private set; }
    public string StatusMessage { get; private set; } = DesktopResources.Get("ConnectingObritra");
    public string? ErrorMessage { get; private set; }
    public IReadOnlyList<WorkspaceCard> Workspaces { get; private set; } = [];
    public IReadOnlyList<DeviceCard> Devices { get; private set; } = [];
    /// <summary>
    /// These read straight from the last fetched state and are null or empty before the first
    /// successful refresh.
    /// </summary>
    public IReadOnlyList<OrganizationView> Organizations => state?.Organizations ?? [];
    public IntegrationState? Codex => state?.Codex;
    public IntegrationState? ChatGPTDesktop => state?.ChatGPTDesktop;
    public IntegrationState? Claude => state?.Claude;
    /// <summary>
    /// When the state has no Integrations list, a list is built from the Codex and Claude entries
    /// with nulls dropped; with no state at all the result is empty.
    /// </summary>
    public IReadOnlyList<IntegrationState> Integrations => (state?.Integrations ?? new IntegrationState?[] { state?.Codex, state?.Claude }
        .Where(item => item is not null)
        .Select(item => item!)
        .ToArray())!;
    public string PreferredIDE => preferences.PreferredIDE;
    public IReadOnlyList<string> PinnedIDEs => preferences.PinnedIDEs;
    public DiagnosticView? Diagnostics => state?.Diagnostics;
    /// <summary>
    /// Holds the architecture read from the rdev.exe PE header during InitializeAsync; it stays
    /// "unknown" if initialization fails before that read completes.
    /// </summary>
    public string RuntimeArchitecture { get; private set; } = "unknown";
    public static string GUIArchitecture => ArchitectureIdentity.Current;
    /// <summary>
    /// Changes only to INSTALLATION_INVALID, when initialization hits InvalidDataException; nothing
    /// resets it.
    /// </summary>
    public string? InstallationStatus { get; private set; } = "valid";
    /// <summary>
    /// The newest entry comes first; AddActivity caps the list at 100 and sign-out clears it.
    /// </summary>
    public ObservableCollection<ActivityItem> Activity { get; } = [];
    public string AccountText => state?.User?.PrimaryEmail ?? DesktopResources.Get("NotSignedIn");
    public string Language => preferences.Language;

    /// <summary>
    /// Runs startup in a fixed order: preferences first, so the first BuildCards sees them; then
    /// the runtime path beside the executable, its architecture, the host start and the first
    /// refresh. Each of the three caught exception types leaves the screen Unavailable, and any
    /// other exception propagates to the caller.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        ScreenState = DesktopScreenState.Loading;
        ErrorMessage = null;
        try
        {
            preferences = await preferenceStore.LoadAsync(cancellationToken);
            var runtime = Path.Combine(AppContext.BaseDirectory, "rdev.exe");
            RuntimeArchitecture = ArchitectureIdentity.ReadNativePE(runtime);
            host = await DesktopHostProcess.StartAsync(runtime, cancellationToken);
            await RefreshAsync(cancellationToken);
        }
        catch (LocalControlException error)
        {
            ScreenState = DesktopScreenState.Unavailable;
            StatusMessage = DesktopResources.Get("RuntimeUnavailable");
            ErrorMessage = error.Error.Message;
        }
        catch (InvalidDataException)
        {
            ScreenState = DesktopScreenState.Unavailable;
            // Only this branch marks the installation invalid; IOException shows the same repair
            // text without changing InstallationStatus.
            InstallationStatus = "INSTALLATION_INVALID";
            StatusMessage = DesktopResources.Get("RuntimeUnavailable");
            ErrorMessage = DesktopResources.Get("RepairReinstall");
        }
        catch (IOException)
        {
            ScreenState = DesktopScreenState.Unavailable;
            StatusMessage = DesktopResources.Get("RuntimeUnavailable");
            ErrorMessage = DesktopResources.Get("RepairReinstall");
        }
    }

    /// <summary>
    /// Fetches the full application state with a 30-second timeout and derives the screen from it.
    /// Signed-out takes precedence over organization choice, and both are checked only when the
    /// state includes Authentication; otherwise the card count picks NoWorkspaces or Ready. A
    /// missing client throws before the try block, so no screen is set for it.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var client = RequireClient();
        try
        {
            state = await client.RequestAsync<EmptyRequest, DesktopApplicationState>(
                DesktopMethods.StateGet,
                new EmptyRequest(),
                TimeSpan.FromSeconds(30),
                cancellationToken);
            // Cards are rebuilt before the screen checks because ScreenState and StatusMessage
            // below read Workspaces.
            BuildCards(state);
            ErrorMessage = null;
            if (state.Authentication is { } authentication)
            {
                if (!authentication.SignedIn)
                {
                    ScreenState = DesktopScreenState.SignedOut;
                    StatusMessage = DesktopResources.Get("SignInContinue");
                    return;
                }
                if (!authentication.OrganizationSelected)
                {
                    ScreenState = DesktopScreenState.SelectOrganization;
                    StatusMessage = DesktopResources.Get("ChooseOrganizationStatus");
                    return;
                }
            }
            ScreenState = Workspaces.Count == 0
                ? DesktopScreenState.NoWorkspaces
                : DesktopScreenState.Ready;
            // Shows Connected when at least one workspace is available; an empty list gives
            // Offline.
            StatusMessage = Workspaces.Any(workspace => workspace.Available)
                ? DesktopResources.Get("Connected")
                : DesktopResources.Get("Offline");
        }
        catch (LocalControlException error)
        {
            // A failure keeps the previous state and cards. SESSION_EXPIRED gives SignedOut, the
            // sign-in prompt and no error text; SERVICE_UNAVAILABLE gives Unavailable, the generic
            // service status and a localized refresh hint; UPDATE_REQUIRED gives Unavailable, the
            // update status and the server's message; any other code gives the generic status and
            // the server's message.
            ScreenState = error.Error.Code == "SESSION_EXPIRED"
                ? DesktopScreenState.SignedOut
                : DesktopScreenState.Unavailable;
            StatusMessage = DesktopResources.Get(error.Error.Code switch
            {
                "UPDATE_REQUIRED" => "UpdateRequired",
                "SESSION_EXPIRED" => "SignInContinue",
                _ => "ServiceUnavailable"
            });
            ErrorMessage = error.Error.Code switch
            {
                "SERVICE_UNAVAILABLE" => DesktopResources.Get("RefreshUnavailable"),
                "SESSION_EXPIRED" => null,
                _ => error.Error.Message
            };
        }
    }

    /// <summary>
    /// Asks the runtime for an authorization address and opens it in the default browser. Only an
    /// absolute https address is accepted; anything else throws InvalidDataException before any
    /// process starts. The flow finishes later through CompleteSignInAsync.
    /// </summary>
    public async Task BeginSignInAsync(CancellationToken cancellationToken)
    {
        var started = await RequireClient().RequestAsync<EmptyRequest, BeginAuthenticationResult>(
            DesktopMethods.AuthBegin,
            new EmptyRequest(),
            TimeSpan.FromSeconds(15),
            cancellationToken);
        if (!Uri.TryCreate(started.AuthorizationUrl, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException(DesktopResources.Get("InvalidSignInAddress"));
        }
        Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        StatusMessage = DesktopResources.Get("FinishBrowserSignIn");
    }

    /// <summary>
    /// Hands the full callback URI to the runtime; the activity entry and the refresh happen only
    /// if that request succeeds, and the refresh then recomputes the screen.
    /// </summary>
    public async Task CompleteSignInAsync(Uri callback, CancellationToken cancellationToken)
    {
        await RequireClient().RequestAsync<CompleteAuthenticationRequest, OkResult>(
            DesktopMethods.AuthComplete,
            new CompleteAuthenticationRequest(callback.AbsoluteUri),
            TimeSpan.FromSeconds(30),
            cancellationToken);
        AddActivity(DesktopResources.Get("Account"), DesktopResources.Get("SecureSignIn"), DesktopResources.Get("Success"));
        await RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// The runtime applies the selection, and the refresh then leaves SelectOrganization if the new
    /// state reports an organization selected.
    /// </summary>
    public async Task SelectOrganizationAsync(string organizationId, CancellationToken cancellationToken)
    {
        await RequireClient().RequestAsync<SelectOrganizationRequest, OkResult>(
            DesktopMethods.OrganizationSelect,
            new SelectOrganizationRequest(organizationId),
            TimeSpan.FromSeconds(30),
            cancellationToken);
        await RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Checks the request against the current cards, not the server: the workspace must be listed
    /// and the target must be one of the known application keys. claude_code_gui is allowed only on
    /// workspaces whose card shows it, while the other known targets pass even when hidden. The
    /// open request allows two minutes.
    /// </summary>
    public async Task OpenWorkspaceAsync(
        string workspaceId,
        string target,
        CancellationToken cancellationToken)
    {
        var workspace = Workspaces.FirstOrDefault(item => item.WorkspaceId == workspaceId);
        if (workspace is null ||
            target is not ("chatgpt_desktop" or "codex" or "claude" or "claude_code_gui" or "cursor" or "vscode" or "windsurf" or "terminal" or "jetbrains" or "zed") ||
            (target == "claude_code_gui" && !workspace.VisibleIDEs.Contains(target)))
        {
            throw new InvalidOperationException(DesktopResources.Get("WorkspaceActionUnavailable"));
        }
        await RequireClient().RequestAsync<OpenWorkspaceRequest, OkResult>(
            DesktopMethods.WorkspaceOpen,
            new OpenWorkspaceRequest(workspaceId, target),
            TimeSpan.FromMinutes(2),
            cancellationToken);
        // This runs only after the runtime accepts the open. Recording the workspace as recent and
        // rebuilding the cards moves it up the sort order.
        preferences = DesktopPreferenceStore.RecordRecent(preferences, workspaceId);
        await preferenceStore.SaveAsync(preferences, cancellationToken);
        if (state is not null) BuildCards(state);
        // For example, target "cursor" matches none of the four named cases, so the message is
        // IDEStarted formatted with "Cursor".
        AddActivity(
            workspace.Name,
            target switch
            {
                "chatgpt_desktop" => DesktopResources.Get("ChatGPTDesktopStarted"),
                "codex" => DesktopResources.Get("CodexStarted"),
                "claude" => DesktopResources.Get("ClaudeStarted"),
                "terminal" => DesktopResources.Get("TerminalOpened"),
                _ => DesktopResources.Format("IDEStarted", IntegrationDisplayName(target))
            },
            DesktopResources.Get("Success"));
    }

    /// <summary>
    /// Only workspaces present in the current cards can be toggled. The change stays in local
    /// preferences and re-sorts the cards, because favorites sort first.
    /// </summary>
    public async Task ToggleFavoriteAsync(string workspaceId, CancellationToken cancellationToken)
    {
        if (!Workspaces.Any(workspace => workspace.WorkspaceId == workspaceId))
        {
            throw new InvalidOperationException("The workspace is unavailable.");
        }
        preferences = DesktopPreferenceStore.ToggleFavorite(preferences, workspaceId);
        await preferenceStore.SaveAsync(preferences, cancellationToken);
        if (state is not null) BuildCards(state);
    }

    /// <summary>
    /// Activity is cleared only after the runtime confirms logout; the refresh then shows the
    /// signed-out state.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        await RequireClient().RequestAsync<EmptyRequest, OkResult>(
            DesktopMethods.AuthLogout,
            new EmptyRequest(),
            TimeSpan.FromSeconds(30),
            cancellationToken);
        Activity.Clear();
        await RefreshAsync(cancellationToken);
    }

    public async Task SetLanguageAsync(string language, CancellationToken cancellationToken)
    {
        // Accepts only system, en or ru, and stores the choice without rebuilding the cards.
        if (language is not ("system" or "en" or "ru"))
        {
            throw new ArgumentException("Language is invalid.", nameof(language));
        }
        preferences = preferences with { Language = language };
        await preferenceStore.SaveAsync(preferences, cancellationToken);
    }

    /// <summary>
    /// The cards must be rebuilt because their IDE buttons come from preferences through
    /// WorkspaceButtons.
    /// </summary>
    public async Task SetPreferredIDEAsync(string application, CancellationToken cancellationToken)
    {
        preferences = DesktopPreferenceStore.SetPreferredIDE(preferences, application);
        await preferenceStore.SaveAsync(preferences, cancellationToken);
        if (state is not null) BuildCards(state);
    }

    /// <summary>
    /// Pinning changes the button set computed in BuildCards, so the cards are rebuilt as in
    /// SetPreferredIDEAsync.
    /// </summary>
    public async Task SetPinnedIDEAsync(string application, bool pinned, CancellationToken cancellationToken)
    {
        preferences = DesktopPreferenceStore.SetPinnedIDE(preferences, application, pinned);
        await preferenceStore.SaveAsync(preferences, cancellationToken);
        if (state is not null) BuildCards(state);
    }

    /// <summary>
    /// Returns the runtime's configuration text for one workspace without changing any state; the
    /// workspace must be in the current cards.
    /// </summary>
    public async Task<string> GenericMCPConfigurationAsync(
        string workspaceId,
        CancellationToken cancellationToken)
    {
        var workspace = Workspaces.FirstOrDefault(item => item.WorkspaceId == workspaceId);
        if (workspace is null)
        {
            throw new InvalidOperationException(DesktopResources.Get("WorkspaceActionUnavailable"));
        }
        var result = await RequireClient().RequestAsync<WorkspaceMCPConfigurationRequest, WorkspaceMCPConfigurationResult>(
            DesktopMethods.WorkspaceMCPConfig,
            new WorkspaceMCPConfigurationRequest(workspaceId),
            TimeSpan.FromSeconds(30),
            cancellationToken);
        return result.Configuration;
    }

    /// <summary>
    /// Clearing host after disposal makes repeated calls do nothing and makes later requests fail
    /// with NotConnected.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (host is not null)
        {
            await host.DisposeAsync().ConfigureAwait(false);
            host = null;
        }
    }

    /// <summary>
    /// Every runtime request passes through this guard.
    /// </summary>
    private LocalControlClient RequireClient()
        => host?.Client ?? throw new InvalidOperationException(DesktopResources.Get("NotConnected"));

    /// <summary>
    /// Joins workspaces to their owning devices and to local preferences, then sorts them. Null
    /// lists in the state count as empty. Device IDs and recent IDs must be unique, since
    /// ToDictionary throws on a repeated key.
    /// </summary>
    private void BuildCards(DesktopApplicationState applicationState)
    {
        var devices = applicationState.Devices ?? [];
        var workspaceSource = applicationState.Workspaces ?? [];
        var deviceById = devices.ToDictionary(device => device.DeviceId, StringComparer.Ordinal);
        var favorites = preferences.FavoriteWorkspaceIds.ToHashSet(StringComparer.Ordinal);
        // A workspace's position in the recent list becomes its rank, and lower ranks sort first.
        // Workspaces not in the list get int.MaxValue, so they follow every recent one.
        var recent = preferences.RecentWorkspaceIds
            .Select((id, index) => (id, index))
            .ToDictionary(item => item.id, item => item.index, StringComparer.Ordinal);
        // All cards share the same button list and ChatGPT menu flag.
        var visibleIDEs = DesktopPresentationTargets.WorkspaceButtons(preferences, applicationState.Integrations ?? []);
        var showChatGPTInMenu = DesktopPresentationTargets.ChatGPTInMenu(
            visibleIDEs,
            applicationState.ChatGPTDesktop?.Installed == true);
        // Sort example: with no favorites and the recent list [b, a], b (rank 0) comes before a
        // (rank 1), and an unlisted c follows both. Among unlisted workspaces, available ones come
        // first, then they sort by name ignoring case. A workspace whose device is unknown shows
        // the generic computer name.
        Workspaces = workspaceSource
            .Select(workspace => new WorkspaceCard(
                workspace.WorkspaceId,
                workspace.DisplayName,
                deviceById.TryGetValue(workspace.DeviceId, out var owner) ? owner.DisplayName : DesktopResources.Get("DevelopmentComputer"),
                workspace.Available,
                favorites.Contains(workspace.WorkspaceId),
                recent.TryGetValue(workspace.WorkspaceId, out var rank) ? rank : int.MaxValue,
                visibleIDEs,
                showChatGPTInMenu))
            .OrderByDescending(workspace => workspace.IsFavorite)
            .ThenBy(workspace => workspace.RecentRank)
            .ThenByDescending(workspace => workspace.Available)
            .ThenBy(workspace => workspace.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // Online devices come first; each card counts the workspaces whose DeviceId matches,
        // unavailable ones included.
        Devices = devices
            .Select(device => new DeviceCard(
                device.DisplayName,
                device.Online,
                workspaceSource.Count(workspace => workspace.DeviceId == device.DeviceId)))
            .OrderByDescending(device => device.Online)
            .ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Gives display names for IDE-style targets; unknown keys are shown as given.
    /// </summary>
    private static string IntegrationDisplayName(string application) => application switch
    {
        "claude_code_gui" => DesktopResources.Get("ClaudeAppName"),
        "chatgpt_desktop" => "ChatGPT Desktop (Codex)",
        "cursor" => "Cursor",
        "vscode" => "Visual Studio Code",
        "windsurf" => "Windsurf",
        "jetbrains" => "JetBrains",
        "zed" => "Zed",
        _ => application
    };

    /// <summary>
    /// Inserts at the front so the newest entry comes first, then trims from the end so the oldest
    /// entries go once the count passes 100. The time is stored in UTC and converted by
    /// ActivityItem.TimeText.
    /// </summary>
    private void AddActivity(string workspace, string operation, string result)
    {
        Activity.Insert(0, new ActivityItem(DateTimeOffset.UtcNow, workspace, operation, result));
        while (Activity.Count > 100) Activity.RemoveAt(Activity.Count - 1);
    }
}
