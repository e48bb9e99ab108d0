/*
 * Reads localized strings through one shared resource loader and formats them with the current
 * culture.
 */
using Microsoft.Windows.ApplicationModel.Resources;
using System.Globalization;

namespace Obritra.Desktop;

internal static class DesktopResources
{
    private static readonly ResourceLoader Loader = new();

    internal static string Get(string key)
    {
        var value = Loader.GetString(key);
        // A missing or empty resource falls back to the key itself, so absent text shows up as its
        // key.
        return string.IsNullOrEmpty(value) ? key : value;
    }

    internal static string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
}
