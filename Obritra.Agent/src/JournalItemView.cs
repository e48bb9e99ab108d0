/*
 * Turns one journal entry into display values ready for binding: local time, a localized status
 * label, the source with its duration, a status brush and a combined accessibility name. All
 * values are computed once in the constructor, so a changed entry needs a new view.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Obritra.Windows.Core;

namespace Obritra.Agent;

public sealed class JournalItemView
{
    internal JournalItemView(JournalEntry entry, string language)
    {
        Entry = entry;
        var status = entry.ParsedStatus;
        Text = entry.Text ?? string.Empty;
        var time = entry.Time.ToLocalTime();
        // Converted to local time before formatting, so the 24-hour clock shows the user's own
        // time of day.
        TimeText = time.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        StatusText = AgentResources.Get(status switch
        {
            JournalStatus.Running => "JournalStatusRunning",
            JournalStatus.Succeeded => "JournalStatusSucceeded",
            JournalStatus.Failed => "JournalStatusFailed",
            JournalStatus.Denied => "JournalStatusDenied",
            _ => "JournalStatusUnknown"
        });
        var source = string.IsNullOrWhiteSpace(entry.SourceLabel) ? AgentResources.Get("JournalSourceUnknown") : entry.SourceLabel;
        // The duration is appended only when it is known and the entry is no longer running;
        // otherwise the line is just the source.
        MetaText = entry.DurationMilliseconds is { } duration && status != JournalStatus.Running
            ? $"{source} · {JournalFormatting.Duration(duration, language)}"
            : source;
        StatusBrush = Brush(status switch
        {
            JournalStatus.Running => "AccentFillColorDefaultBrush",
            JournalStatus.Succeeded => "SystemFillColorSuccessBrush",
            JournalStatus.Failed => "SystemFillColorCriticalBrush",
            JournalStatus.Denied => "SystemFillColorCautionBrush",
            _ => "Muted"
        });
        // Joins the four visible texts with commas, so a screen reader announces the same content
        // the row shows.
        AutomationName = string.Join(", ", TimeText, StatusText, Text, MetaText);
    }

    internal JournalEntry Entry { get; }
    public string Text { get; }
    public string TimeText { get; }
    public string StatusText { get; }
    public string MetaText { get; }
    public Brush StatusBrush { get; }
    public string AutomationName { get; }

    private static Brush Brush(string key)
    {
        // A missing key, or a resource that is not a Brush, falls back to the Muted brush; this
        // also covers the Muted key chosen for unknown statuses.
        return Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush
            ? brush
            : (Brush)Application.Current.Resources["Muted"];
    }
}
