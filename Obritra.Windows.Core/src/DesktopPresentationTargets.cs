/*
 * Chooses which applications get workspace buttons and builds the tray list in a fixed order. Only
 * applications that integrations report as installed can become buttons.
 */
namespace Obritra.Windows.Core;

public static class DesktopPresentationTargets
{
    public static IReadOnlySet<string> WorkspaceButtons(DesktopPreferenceState preferences,IReadOnlyList<IntegrationState> integrations)
    {
        var installed=integrations.Where(item=>item.Installed).Select(item=>item.Application).ToHashSet(StringComparer.Ordinal);
        // Keeps only pinned IDEs that are installed, ranks the preferred IDE first, and takes at
        // most three.
        var preferred=preferences.PinnedIDEs.Where(installed.Contains).OrderBy(item=>item==preferences.PreferredIDE?0:1).Take(3)
            .ToHashSet(StringComparer.Ordinal);
        // When nothing pinned is installed, falls back to the first three installed integrations
        // in list order.
        if(preferred.Count==0)preferred.UnionWith(integrations.Where(item=>item.Installed).Select(item=>item.Application).Take(3));
        // Added after the cap, so the set can hold four entries.
        if(installed.Contains("claude_code_gui"))preferred.Add("claude_code_gui");
        return preferred;
    }

    public static bool ChatGPTInMenu(IReadOnlySet<string> visibleApplications,bool installed)=>
        installed&&!visibleApplications.Contains("chatgpt_desktop");

    public static IReadOnlyList<string> WorkspaceTray(IReadOnlySet<string> visibleApplications,bool chatGPTInMenu=false)
    {
        ArgumentNullException.ThrowIfNull(visibleApplications);var values=new List<string>(5);
        if(chatGPTInMenu||visibleApplications.Contains("chatgpt_desktop"))values.Add("chatgpt_desktop");
        if(visibleApplications.Contains("claude_code_gui"))values.Add("claude_code_gui");
        // For example, visible {"claude_code_gui"} without ChatGPT in the menu gives
        // claude_code_gui, codex, claude, terminal.
        values.Add("codex");values.Add("claude");values.Add("terminal");return values;
    }
}
