using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Obritra.Windows.Core;

public static class JournalFormatting
{
    /// <summary>
    /// Durations for journal rows, in "en" or "ru" (anything else is "en"): under a second in
    /// milliseconds, under a minute in seconds with one decimal, then minutes and seconds, then
    /// hours and minutes. For example 1250 gives "1.2 s" in English and "1,2 с" in Russian.
    /// </summary>
    public static string Duration(long milliseconds, string language)
    {
        var russian = language == "ru";
        var culture = CultureInfo.GetCultureInfo(russian ? "ru-RU" : "en-US");
        var value = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        var (ms, s, min, h) = russian ? ("мс", "с", "мин", "ч") : ("ms", "s", "min", "h");
        if (value.TotalSeconds < 1) return string.Format(culture, "{0} {1}", (long)value.TotalMilliseconds, ms);
        if (value.TotalMinutes < 1) return string.Format(culture, "{0:0.0} {1}", Math.Floor(value.TotalSeconds * 10) / 10, s);
        if (value.TotalHours < 1) return string.Format(culture, "{0} {1} {2} {3}", value.Minutes, min, value.Seconds, s);
        return string.Format(culture, "{0} {1} {2} {3}", (long)value.TotalHours, h, value.Minutes, min);
    }

    /// <summary>
    /// True only for a fully qualified directory at or under &lt;localAppData&gt;\Obritra\Agent\Logs
    /// once both are normalized, so ".." segments cannot climb out of it.
    /// </summary>
    public static bool IsTrustedLogDirectory([NotNullWhen(true)] string? directory, string localAppData)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory) ||
            string.IsNullOrWhiteSpace(localAppData) || !Path.IsPathFullyQualified(localAppData))
            return false;
        var root = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(Path.Combine(localAppData, "Obritra", "Agent", "Logs")));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        return full.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
