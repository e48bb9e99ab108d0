/*
 * Holds one activity-log entry, with its UTC time shown as local hours and minutes in the current
 * culture.
 */
namespace Obritra.Desktop;

internal sealed record ActivityItem(
    DateTimeOffset Time,
    string Workspace,
    string Operation,
    string Result)
{
    public string TimeText => Time.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
}
