/*
 * Holds the user's desktop preferences as an immutable record mapped to snake_case JSON keys,
 * which DesktopPreferenceStore reads, validates and writes.
 */
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

public sealed record DesktopPreferenceState(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("theme")] string Theme,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("favorite_workspace_ids")] IReadOnlyList<string> FavoriteWorkspaceIds,
    [property: JsonPropertyName("recent_workspace_ids")] IReadOnlyList<string> RecentWorkspaceIds,
    [property: JsonPropertyName("preferred_ide")] string PreferredIDE,
    [property: JsonPropertyName("pinned_ides")] IReadOnlyList<string> PinnedIDEs)
{
    /// <summary>
    /// Used whenever stored preferences are missing or unusable. Schema 2 matches the version
    /// Normalize writes, and the pinned list begins with the preferred IDE.
    /// </summary>
    public static DesktopPreferenceState Default { get; } = new(
        Schema: 2,
        Theme: "system",
        Language: "system",
        FavoriteWorkspaceIds: Array.Empty<string>(),
        RecentWorkspaceIds: Array.Empty<string>(),
        PreferredIDE: "cursor",
        PinnedIDEs: ["cursor", "chatgpt_desktop", "claude"]);
}
