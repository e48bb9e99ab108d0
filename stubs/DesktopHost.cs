// Stand-in, not the real program: the runtime's `rdev.exe desktop-host`, talking to the Desktop
// over stdin/stdout. Sign-in is simulated: Auth.Begin puts a fresh state into an https address,
// and Auth.Complete accepts only a callback carrying that state. After sign-in and the choice of
// organization it reports a few computers and workspaces, kept in memory.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using Obritra.Windows.Core;

namespace Obritra.Stubs;

internal sealed class DesktopHost
{
    private static readonly OrganizationView[] Organizations =
    [
        new("org-personal", "Personal", "active"),
        new("org-team", "Team", "active"),
    ];
    private static readonly DeviceView[] Devices =
    [
        new("dev-workstation", "Workstation", "active", true),
        new("dev-laptop", "Laptop", "active", false),
    ];
    private static readonly WorkspaceView[] Workspaces =
    [
        new("3f2b8c4e-1d6a-4e7b-9c3d-5a8f0b1e2d47", "dev-workstation", "api-server", true),
        new("8a1d5e9c-7b3f-4c2a-8e6d-0f4b9a3c7e15", "dev-workstation", "web-client", true),
        new("c6e0a7b2-4f9d-4a1e-b5c8-2d7f3e9a6b04", "dev-laptop", "notes", false),
    ];
    private static readonly string[] Targets =
        ["chatgpt_desktop", "codex", "claude", "claude_code_gui", "cursor", "vscode", "windsurf", "terminal", "jetbrains", "zed"];

    private string? pendingState;
    private UserView? user;
    private string? organizationId;
    private readonly List<(string Workspace, string Target)> opened = [];

    public static async Task<int> RunAsync()
    {
        var host = new DesktopHost();
        await LocalServer.ServeAsync(Console.OpenStandardInput(), Console.OpenStandardOutput(), "rdev-stub",
            DesktopMethods.Capabilities.Where(capability => capability != "workspace.integration.chatgpt_desktop.manage").ToArray(),
            host.Handle, CancellationToken.None);
        return 0;
    }

    private object Handle(string method, JsonElement payload) => method switch
    {
        DesktopMethods.StateGet => State(),
        DesktopMethods.AuthBegin => BeginAuthentication(),
        DesktopMethods.AuthComplete => CompleteAuthentication(LocalServer.Read<CompleteAuthenticationRequest>(payload)),
        DesktopMethods.AuthLogout => Logout(),
        DesktopMethods.OrganizationSelect => SelectOrganization(LocalServer.Read<SelectOrganizationRequest>(payload)),
        DesktopMethods.WorkspaceOpen => Open(LocalServer.Read<OpenWorkspaceRequest>(payload)),
        DesktopMethods.WorkspaceMCPConfig => Configuration(LocalServer.Read<WorkspaceMCPConfigurationRequest>(payload)),
        _ => throw LocalServer.UnknownMethod(method),
    };

    private DesktopApplicationState State()
    {
        var ready = user is not null && organizationId is not null;
        var devices = ready ? Devices : [];
        var workspaces = ready ? Workspaces : [];
        IntegrationState[] integrations =
        [
            new("codex", true, "stub", "Codex", "1.0"),
            new("chatgpt_desktop", true, "stub", "ChatGPT Desktop", "1.0"),
            new("claude", true, "stub", "Claude", "1.0"),
            new("cursor", true, "stub", "Cursor", "1.0"),
            new("vscode", true, "stub", "Visual Studio Code", "1.0"),
            new("jetbrains", false, "stub", "JetBrains", ""),
        ];
        return new DesktopApplicationState(
            new NativeSessionStatus(user is not null, organizationId is not null, organizationId,
                user is null ? null : DateTimeOffset.UtcNow.AddHours(1)),
            user,
            user is null ? [] : Organizations,
            devices,
            workspaces,
            integrations[0], integrations[1], integrations[2],
            integrations,
            new DiagnosticView(true, devices.Length, devices.Count(device => device.Online), workspaces.Length,
                workspaces.Count(workspace => workspace.Available), opened.Count, "1.0", "stub-e2ee", true));
    }

    private BeginAuthenticationResult BeginAuthentication()
    {
        pendingState = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        return new BeginAuthenticationResult(
            "https://app.example/oauth/authorize?client_id=obritra-desktop" +
            "&redirect_uri=" + Uri.EscapeDataString("obritra://auth/callback") + "&state=" + pendingState);
    }

    private OkResult CompleteAuthentication(CompleteAuthenticationRequest request)
    {
        if (!ObritraActivation.TryParse(new Uri(request.CallbackUri), out var activation) ||
            activation is not ObritraActivation.AuthenticationCallback callback)
            throw new StubError("NOT_SUPPORTED", "The sign-in callback is not valid.");
        var query = HttpUtility.ParseQueryString(callback.Uri.Query);
        if (pendingState is null || query["state"] != pendingState)
            throw new StubError("PERMISSION_DENIED", "The sign-in callback does not match the sign-in that was started.", "sign_in");
        pendingState = null;
        user = new UserView("user-" + query["code"], "developer@app.example", "active");
        return new OkResult(true);
    }

    private OkResult Logout()
    {
        (pendingState, user, organizationId) = (null, null, null);
        opened.Clear();
        return new OkResult(true);
    }

    private OkResult SelectOrganization(SelectOrganizationRequest request)
    {
        RequireSignIn();
        organizationId = Organizations.Any(organization => organization.OrganizationId == request.OrganizationId)
            ? request.OrganizationId
            : throw new StubError("PERMISSION_DENIED", "You are not a member of this organization.");
        return new OkResult(true);
    }

    private OkResult Open(OpenWorkspaceRequest request)
    {
        var workspace = RequireWorkspace(request.WorkspaceId);
        if (!Targets.Contains(request.Target))
            throw new StubError("NOT_SUPPORTED", $"The tool '{request.Target}' is not supported.", "update");
        if (!workspace.Available)
            throw new StubError("DEVICE_OFFLINE", "The computer with this workspace is offline.");
        opened.Add((workspace.WorkspaceId, request.Target));
        Console.Error.WriteLine($"rdev stub: opened {workspace.DisplayName} in {request.Target}");
        return new OkResult(true);
    }

    private WorkspaceMCPConfigurationResult Configuration(WorkspaceMCPConfigurationRequest request)
    {
        var workspace = RequireWorkspace(request.WorkspaceId);
        var configuration = new Dictionary<string, object>
        {
            ["mcpServers"] = new Dictionary<string, object>
            {
                ["obritra-" + workspace.DisplayName] = new
                {
                    command = "rdev.exe",
                    args = new[] { "mcp", "--workspace", workspace.WorkspaceId },
                },
            },
        };
        return new WorkspaceMCPConfigurationResult(JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void RequireSignIn()
    {
        if (user is null) throw new StubError("SESSION_EXPIRED", "Sign in to continue.", "sign_in");
    }

    private WorkspaceView RequireWorkspace(string workspaceId)
    {
        RequireSignIn();
        return (organizationId is null ? null : Workspaces.FirstOrDefault(workspace => workspace.WorkspaceId == workspaceId))
            ?? throw new StubError("WORKSPACE_UNAVAILABLE", "This workspace is unavailable.");
    }
}
