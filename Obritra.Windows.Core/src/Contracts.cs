/*
 * Immutable request and result payload records whose properties map to fixed snake_case JSON names
 * through System.Text.Json attributes, so the serialized field names don't follow the C# property
 * names.
 */
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

/// <summary>
/// Has no properties, so it serializes to an empty JSON object.
/// </summary>
public sealed record EmptyRequest;

/// <summary>
/// The C# property is OK, but the attribute writes and reads it as lowercase ok.
/// </summary>
public sealed record OkResult([property: JsonPropertyName("ok")] bool OK);

public sealed record BeginAuthenticationResult(
    [property: JsonPropertyName("authorization_url")] string AuthorizationUrl);

public sealed record CompleteAuthenticationRequest(
    [property: JsonPropertyName("callback_uri")] string CallbackUri);

public sealed record SelectOrganizationRequest(
    [property: JsonPropertyName("organization_id")] string OrganizationId);

public sealed record OpenWorkspaceRequest(
    [property: JsonPropertyName("workspace_id")] string WorkspaceId,
    [property: JsonPropertyName("target")] string Target);

public sealed record WorkspaceMCPConfigurationRequest(
    [property: JsonPropertyName("workspace_id")] string WorkspaceId);

public sealed record WorkspaceMCPConfigurationResult(
    [property: JsonPropertyName("configuration")] string Configuration);

public sealed record WorkspaceIntegrationRequest(
    [property: JsonPropertyName("workspace_id")] string WorkspaceId,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("action")] string Action);
