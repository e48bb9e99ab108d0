/*
 * Declares the immutable records for the session, user, organization and device parts of the
 * application state, each mapped to snake_case JSON keys through property attributes.
 */
using System;
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

/// <summary>
/// OrganizationId and AccessExpiresAt are nullable, so a JSON null for either yields null rather
/// than failing deserialization.
/// </summary>
public sealed record NativeSessionStatus(
    [property: JsonPropertyName("signed_in")] bool SignedIn,
    [property: JsonPropertyName("organization_selected")] bool OrganizationSelected,
    [property: JsonPropertyName("organization_id")] string? OrganizationId,
    [property: JsonPropertyName("access_expires_at")] DateTimeOffset? AccessExpiresAt);

/// <summary>
/// Status is kept as a raw string rather than an enum.
/// </summary>
public sealed record UserView(
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("primary_email")] string? PrimaryEmail,
    [property: JsonPropertyName("status")] string Status);

public sealed record OrganizationView(
    [property: JsonPropertyName("organization_id")] string OrganizationId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// Online is a separate flag from the Status string.
/// </summary>
public sealed record DeviceView(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("online")] bool Online);
