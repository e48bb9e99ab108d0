/*
 * Defines the single record that carries the desktop app's whole state snapshot, serialized with
 * System.Text.Json under the snake_case key given on each positional property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

/// <summary>
/// User is the only nullable member; the three named integrations each have their own field and
/// JSON key, next to the general Integrations list.
/// </summary>
public sealed record DesktopApplicationState(
    [property: JsonPropertyName("authentication")] NativeSessionStatus Authentication,
    [property: JsonPropertyName("user")] UserView? User,
    [property: JsonPropertyName("organizations")] IReadOnlyList<OrganizationView> Organizations,
    [property: JsonPropertyName("devices")] IReadOnlyList<DeviceView> Devices,
    [property: JsonPropertyName("workspaces")] IReadOnlyList<WorkspaceView> Workspaces,
    [property: JsonPropertyName("codex")] IntegrationState Codex,
    [property: JsonPropertyName("chatgpt_desktop")] IntegrationState ChatGPTDesktop,
    [property: JsonPropertyName("claude")] IntegrationState Claude,
    [property: JsonPropertyName("integrations")] IReadOnlyList<IntegrationState> Integrations,
    [property: JsonPropertyName("diagnostics")] DiagnosticView Diagnostics);
