namespace Obritra.Desktop;

/// <summary>
/// Which part of the workspaces page MainWindow.Render shows.
/// </summary>
internal enum DesktopScreenState
{
    Loading,
    SignedOut,
    SelectOrganization,
    NoWorkspaces,
    Ready,
    Unavailable,
}
