/*
 * Enumerates six update states, from unavailable and current to downloaded or error.
 */
namespace Obritra.Windows.Core
{
    public enum UpdateStatus
    {
        Unavailable,
        Available,
        Current,
        Development,
        Error,
        Downloaded,
    }
}
