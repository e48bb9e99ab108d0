using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Obritra.Windows.Core;

namespace Obritra.Desktop;

/// <summary>
/// The notification-area icon. Its menu opens the window, opens Settings and exits, and offers
/// each workspace's tray targets. Menu actions run on the UI thread through the dispatcher.
/// </summary>
internal sealed class TrayIconService : IDisposable
{
    private readonly DispatcherQueue dispatcher;
    private readonly Action showWindow;
    private readonly Action showSettings;
    private readonly Action exit;
    private readonly TrayIconWithContextMenu icon;
    private int disposed;

    public TrayIconService(DispatcherQueue dispatcher, Action showWindow, Action showSettings, Action exit)
    {
        this.dispatcher = dispatcher;
        this.showWindow = showWindow;
        this.showSettings = showSettings;
        this.exit = exit;
        icon = new TrayIconWithContextMenu("Obritra.Desktop")
        {
            Icon = ApplicationIcon.LoadSmall(),
            ToolTip = "Obritra",
            ContextMenu = BuildMenu([], null),
        };
        icon.Create();
    }

    public void Notify(string title, string message)
    {
        // After Dispose the icon is gone, so notifications are skipped.
        if (Volatile.Read(ref disposed) == 0) icon.ShowNotification(title, message);
    }

    /// <summary>
    /// Rebuilds the menu: one submenu a workspace, holding the targets that
    /// DesktopPresentationTargets.WorkspaceTray gives for its card.
    /// </summary>
    public void Update(IReadOnlyList<WorkspaceCard> workspaces, Func<string, string, Task> launch)
    {
        // Once disposed, the menu is no longer replaced.
        if (Volatile.Read(ref disposed) == 0) icon.ContextMenu = BuildMenu(workspaces, launch);
    }

    private PopupMenu BuildMenu(IReadOnlyList<WorkspaceCard> workspaces, Func<string, string, Task>? launch)
    {
        var menu = new PopupMenu();
        foreach (var card in workspaces)
        {
            var workspace = new PopupMenuItem { Text = card.Name };
            foreach (var target in DesktopPresentationTargets.WorkspaceTray(card.VisibleIDEs, card.ShowChatGPTInMenu))
                workspace.SubMenu.Items.Add(new PopupMenuItem(TargetName(target),
                    (_, _) => OnUiThread(() => _ = launch!(card.WorkspaceId, target))));
            menu.Items.Add(workspace);
        }
        // The separator is added only when workspace submenus exist, so the menu never starts with
        // one.
        if (workspaces.Count > 0) menu.Items.Add(new PopupMenuSeparator());
        menu.Items.Add(new PopupMenuItem(DesktopResources.Get("TrayOpen"), (_, _) => OnUiThread(showWindow)));
        menu.Items.Add(new PopupMenuItem(DesktopResources.Get("TraySettings"), (_, _) => OnUiThread(showSettings)));
        menu.Items.Add(new PopupMenuSeparator());
        menu.Items.Add(new PopupMenuItem(DesktopResources.Get("TrayExit"), (_, _) => OnUiThread(exit)));
        return menu;
    }

    /// <summary>
    /// Any unrecognised target id is labelled as the terminal entry.
    /// </summary>
    private static string TargetName(string target) => target switch
    {
        "chatgpt_desktop" => "ChatGPT Desktop (Codex)",
        "claude_code_gui" => DesktopResources.Get("ClaudeAppName"),
        "codex" => "Codex",
        "claude" => "Claude",
        _ => DesktopResources.Get("TrayTerminal"),
    };

    /// <summary>
    /// If TryEnqueue returns false, the action is dropped and the menu click does nothing.
    /// </summary>
    private void OnUiThread(Action action) => dispatcher.TryEnqueue(() => action());

    public void Dispose()
    {
        // The exchange makes sure the icon is disposed only once, even with concurrent calls.
        if (Interlocked.Exchange(ref disposed, 1) == 0) icon.Dispose();
    }
}
