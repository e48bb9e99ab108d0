/*
 * Holds constants naming a journal read method and capability, plus a 200-entry page limit.
 */
using System.Text.Json.Serialization;

namespace Obritra.Windows.Core;

public static class AgentJournal
{
    public const string MethodRead = "Journal.Read";
    public const string Capability = "operations.journal";
    public const int MaximumPageEntries = 200;
}
