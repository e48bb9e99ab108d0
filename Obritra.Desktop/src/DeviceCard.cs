/*
 * A device display record. A count of 1 uses the singular workspace string, and 0 or more than 1
 * use the plural one.
 */
namespace Obritra.Desktop;

internal sealed record DeviceCard(string Name, bool Online, int WorkspaceCount)
{
    public string StatusText => Online ? DesktopResources.Get("Online") : DesktopResources.Get("Offline");

    public string WorkspaceText => DesktopResources.Format(WorkspaceCount == 1 ? "WorkspaceCountOne" : "WorkspaceCountMany", WorkspaceCount);
}
