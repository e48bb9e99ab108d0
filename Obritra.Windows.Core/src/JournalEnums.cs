/*
 * Defines the statuses a journal entry can carry and the kinds of change a journal list can
 * undergo: append, replace, remove-first or clear.
 */
using System.Text.Json;

namespace Obritra.Windows.Core
{
    public enum JournalStatus
    {
        Unknown,
        Running,
        Succeeded,
        Failed,
        Denied,
    }

    public enum JournalChangeKind
    {
        Append,
        Replace,
        RemoveFirst,
        Clear,
    }
}
