/*
 * Holds the method names used on the local control protocol and the capability strings sent during
 * the host's start handshake.
 */
namespace Obritra.Windows.Core;

public static class DesktopMethods
{
    public const string StateGet = "State.Get";
    public const string AuthBegin = "Auth.Begin";
    public const string AuthComplete = "Auth.Complete";
    public const string AuthLogout = "Auth.Logout";
    public const string OrganizationSelect = "Organization.Select";
    public const string WorkspaceOpen = "Workspace.Open";
    public const string WorkspaceIntegration = "Workspace.Integration";
    public const string WorkspaceMCPConfig = "Workspace.MCPConfig";

    /// <summary>
    /// DesktopHostProcess passes this array to LocalControlClient.StartAsync when it starts the
    /// host.
    /// </summary>
    public static readonly string[] Capabilities =
    [
        "state.read","auth.browser_pkce","organization.select","workspace.open.codex",
        "workspace.open.chatgpt_desktop",
        "workspace.open.claude","workspace.open.claude_code_gui","workspace.open.terminal",
        "workspace.open.cursor","workspace.open.vscode","workspace.open.windsurf",
        "workspace.open.jetbrains","workspace.open.zed","workspace.mcp.generic_config","workspace.integration.chatgpt_desktop.manage"
    ];
}
