/*
 * Defines an immutable diagnostics snapshot of an agent. System.Text.Json serializes its
 * properties under the snake_case names given in their attributes.
 */
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

/// <summary>
/// Architectures, states and the installation status are plain strings, so any value passes through
/// serialization unchecked.
/// </summary>
public sealed record AgentDiagnostics(
    [property: JsonPropertyName("agent_version")] string AgentVersion,
    [property: JsonPropertyName("connection_state")] string ConnectionState,
    [property: JsonPropertyName("service_reachable")] bool ServiceReachable,
    [property: JsonPropertyName("protocol_version")] string ProtocolVersion,
    [property: JsonPropertyName("e2ee_state")] string E2EEState,
    [property: JsonPropertyName("workspace_count")] int WorkspaceCount,
    [property: JsonPropertyName("runtime_architecture")] string RuntimeArchitecture,
    [property: JsonPropertyName("agent_architecture")] string AgentArchitecture,
    [property: JsonPropertyName("installation_status")] string InstallationStatus);
