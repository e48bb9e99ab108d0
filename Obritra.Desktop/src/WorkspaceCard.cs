/*
 * A workspace display record that turns its flags into localized labels, a favorite glyph and
 * per-application visibility values for bound UI.
 */
using Microsoft.UI.Xaml;

namespace Obritra.Desktop;

internal sealed record WorkspaceCard(
    string WorkspaceId,
    string Name,
    string DeviceName,
    bool Available,
    bool IsFavorite,
    int RecentRank,
    IReadOnlySet<string> VisibleIDEs,
    bool ShowChatGPTInMenu)
{
    /// <summary>
    /// An unavailable workspace shows the device-offline text rather than the plain offline text.
    /// </summary>
    public string StatusText => Available ? DesktopResources.Get("Online") : DesktopResources.Get("DeviceOffline");

    public string FavoriteGlyph => IsFavorite ? "\uE735" : "\uE734";

    public string FavoriteLabel =>
        IsFavorite ? DesktopResources.Get("RemoveFavorite") : DesktopResources.Get("AddFavorite");

    public Visibility CodexVisibility => VisibilityFor("codex");
    public Visibility ChatGPTDesktopVisibility => VisibilityFor("chatgpt_desktop");
    /// <summary>
    /// Driven by its own flag, not by VisibleIDEs, unlike the desktop entry above.
    /// </summary>
    public Visibility ChatGPTMenuVisibility => ShowChatGPTInMenu ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ClaudeVisibility => VisibilityFor("claude");
    public Visibility ClaudeCodeGuiVisibility => VisibilityFor("claude_code_gui");
    public Visibility CursorVisibility => VisibilityFor("cursor");
    public Visibility VSCodeVisibility => VisibilityFor("vscode");
    public Visibility WindsurfVisibility => VisibilityFor("windsurf");

    /// <summary>
    /// The lookup uses the comparer of whatever set the caller passed. A key missing from the set
    /// collapses the element.
    /// </summary>
    private Visibility VisibilityFor(string application) =>
        VisibleIDEs.Contains(application) ? Visibility.Visible : Visibility.Collapsed;
}
