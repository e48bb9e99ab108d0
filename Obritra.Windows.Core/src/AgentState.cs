namespace Obritra.Windows.Core;

using System.Text.Json.Serialization;

/// <summary>Native connection lifecycle state.</summary>
public sealed record AgentLocalState(
    [property: JsonPropertyName("connected_account")] bool ConnectedAccount,
    [property: JsonPropertyName("device_display_name")] string DeviceDisplayName,
    [property: JsonPropertyName("connection_state")] string ConnectionState,
    [property: JsonPropertyName("agent_version")] string AgentVersion,
    [property: JsonPropertyName("workspaces")] IReadOnlyList<AgentWorkspaceView> Workspaces,
    [property: JsonPropertyName("connection_issue")] string? ConnectionIssue = null,
    [property: JsonPropertyName("next_attempt_at")] DateTimeOffset? NextAttemptAt = null);

/// <summary>Agent-local workspace presentation.</summary>
public sealed record AgentWorkspaceView(
    [property: JsonPropertyName("workspace_id")] string WorkspaceId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("root_display_path")] string RootDisplayPath);

/// <summary>Account pairing request body.</summary>
public sealed record BeginPairingRequest([property: JsonPropertyName("display_name")] string DisplayName);

/// <summary>Browser pairing state.</summary>
public sealed record AgentPairingState(
    [property: JsonPropertyName("pairing")] DevicePairing Pairing,
    [property: JsonPropertyName("verification_uri")] string VerificationUri);

/// <summary>Pairing session.</summary>
public sealed record DevicePairing(
    [property: JsonPropertyName("pairing_id")] string PairingId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>Accepted native pairing challenge.</summary>
public sealed record AcceptPairingRequest(
    [property: JsonPropertyName("pairing_id")] string PairingId,
    [property: JsonPropertyName("receipt")] string Receipt);

/// <summary>Adds an agent-local workspace.</summary>
public sealed record AddAgentWorkspaceRequest(
    [property: JsonPropertyName("selected_path")] string SelectedPath,
    [property: JsonPropertyName("display_name")] string DisplayName);

/// <summary>Removes an agent-local workspace.</summary>
public sealed record RemoveAgentWorkspaceRequest([property: JsonPropertyName("workspace_id")] string WorkspaceId);
