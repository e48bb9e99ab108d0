/*
 * Declares immutable records whose properties map to snake_case JSON keys through
 * JsonPropertyName, so System.Text.Json reads and writes them under those names whatever naming
 * policy is set. It also declares a static class that holds the agent method name strings and a
 * list of capability strings.
 */
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

/// <summary>
/// Each positional parameter becomes an init-only property whose JSON key comes from its attribute;
/// for example, WorkspaceId is written as "workspace_id".
/// </summary>
public sealed record WorkspaceView(
    [property: JsonPropertyName("workspace_id")] string WorkspaceId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("available")] bool Available);

public sealed record IntegrationState(
    [property: JsonPropertyName("application")] string Application,
    [property: JsonPropertyName("installed")] bool Installed,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("version")] string Version);

/// <summary>
/// The counts are plain ints and the protocol and crypto fields are strings, so this record does no
/// range or format checks of its own.
/// </summary>
public sealed record DiagnosticView(
    [property: JsonPropertyName("service_reachable")] bool ServiceReachable,
    [property: JsonPropertyName("active_devices")] int ActiveDevices,
    [property: JsonPropertyName("online_devices")] int OnlineDevices,
    [property: JsonPropertyName("active_workspaces")] int ActiveWorkspaces,
    [property: JsonPropertyName("available_workspaces")] int AvailableWorkspaces,
    [property: JsonPropertyName("active_remote_sessions")] int ActiveRemoteSessions,
    [property: JsonPropertyName("protocol_version")] string ProtocolVersion,
    [property: JsonPropertyName("crypto_suite")] string CryptoSuite,
    [property: JsonPropertyName("e2ee_required")] bool E2EERequired);

/// <summary>
/// JSON method names and capabilities of the agent interface.
/// </summary>
public static class AgentMethods
{
    public const string StateGet = "State.Get";
    public const string PairingBegin = "Pairing.Begin";
    public const string PairingStatus = "Pairing.Status";
    /// <summary>
    /// The constant's name is shorter than its value; code that uses it gets
    /// "Pairing.AcceptBrowserApproval", not the field name.
    /// </summary>
    public const string PairingAccept = "Pairing.AcceptBrowserApproval";
    public const string PairingCancel = "Pairing.Cancel";
    public const string WorkspaceAdd = "Workspace.Add";
    public const string WorkspaceRemove = "Workspace.Remove";
    public const string ConnectionReconnect = "Connection.Reconnect";
    public const string AccountDisconnect = "Account.Disconnect";
    public const string DiagnosticsGet = "Diagnostics.Get";

    /// <summary>
    /// Being static readonly fixes which array the field refers to; the nine entries keep their
    /// declaration order.
    /// </summary>
    public static readonly string[] Capabilities =
    [
        "state.read",
        "pairing.browser",
        "workspace.add.folder_picker",
        "workspace.remove_registration",
        "connection.reconnect",
        "account.disconnect",
        "diagnostics.safe",
        "browser.chatgpt.files",
        "operations.journal"
    ];
}
