/*
 * Defines three outcomes for launching an installer: started, cancelled or failed.
 */
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core
{
    public enum InstallerLaunchResult
    {
        Started,
        Cancelled,
        Failed,
    }
}
