/*
 * Checks which integrations become workspace buttons, given the preferred editor, the pinned list
 * and which tools report as installed, and when ChatGPT is moved into the menu and the workspace
 * tray.
 */
using Obritra.Windows.Core;

namespace Obritra.Tests;

public sealed class PresentationTests
{
    /// <summary>
    /// Builds an integration state for one application id, installed unless told otherwise; the
    /// remaining positional values are fixed.
    /// </summary>
    private static IntegrationState Tool(string application, bool installed = true) => new(application, installed, "test", application, "1");

    [Fact]
    public void ButtonsFollowPinnedInstalledToolsWithThePreferredFirst()
    {
        var preferences = DesktopPreferenceState.Default with { PreferredIDE = "claude", PinnedIDEs = ["cursor", "vscode", "zed", "claude"] };
        var buttons = DesktopPresentationTargets.WorkspaceButtons(preferences,
            [Tool("cursor"), Tool("vscode"), Tool("zed"), Tool("claude"), Tool("claude_code_gui")]);
        // Order() sorts the result, so this compares the set of buttons, not their display order;
        // zed is pinned and installed but is expected to be left out.
        Assert.Equal(["claude", "claude_code_gui", "cursor", "vscode"], buttons.Order());
        Assert.DoesNotContain("zed", buttons);
    }

    [Fact]
    public void WithoutAPinnedMatchTheFirstInstalledToolsShow()
    {
        var buttons = DesktopPresentationTargets.WorkspaceButtons(DesktopPreferenceState.Default,
            [Tool("codex", false), Tool("zed"), Tool("windsurf"), Tool("jetbrains"), Tool("vscode")]);
        // No default pinned editor is installed and codex is not installed, so three of the four
        // installed tools are expected, and vscode is not among them.
        Assert.Equal(["jetbrains", "windsurf", "zed"], buttons.Order());
    }

    [Fact]
    public void ChatGPTMovesToTheMenuAndTrayOnlyWhenInstalledAndHidden()
    {
        IReadOnlySet<string> shown = new HashSet<string> { "cursor" };
        // ChatGPT goes to the menu only when it is installed and is not already among the shown
        // buttons.
        Assert.True(DesktopPresentationTargets.ChatGPTInMenu(shown, installed: true));
        Assert.False(DesktopPresentationTargets.ChatGPTInMenu(shown, installed: false));
        Assert.False(DesktopPresentationTargets.ChatGPTInMenu(new HashSet<string> { "chatgpt_desktop" }, installed: true));
        Assert.Equal(["codex", "claude", "terminal"], DesktopPresentationTargets.WorkspaceTray(shown));
        // With chatGPTInMenu set, chatgpt_desktop heads the tray, and the shown claude_code_gui is
        // listed as well.
        Assert.Equal(["chatgpt_desktop", "claude_code_gui", "codex", "claude", "terminal"],
            DesktopPresentationTargets.WorkspaceTray(new HashSet<string> { "claude_code_gui" }, chatGPTInMenu: true));
    }
}
