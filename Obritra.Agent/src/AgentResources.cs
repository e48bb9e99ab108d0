/*
 * Loads localized strings through one ResourceLoader, built when the class is first used, with
 * startup stages recorded around its creation. Dotted keys become resource paths, for example
 * "Tray.Status" becomes "Tray/Status".
 */
using System.Globalization;
using MicrosoftResources = Microsoft.Windows.ApplicationModel.Resources;

namespace Obritra.Agent;

internal static class AgentResources
{
    private static readonly MicrosoftResources.ResourceLoader Loader;

    static AgentResources()
    {
        StartupDiagnostics.Record(StartupStage.ResourcesLoading);
        Loader = new MicrosoftResources.ResourceLoader();
        StartupDiagnostics.Record(StartupStage.ResourcesReady);
    }

    internal static string Get(string key)
    {
        var resourceMapId = key.Replace('.', '/');
        var localized = Loader.GetString(resourceMapId);
        // A missing or empty resource falls back to the original key.
        return string.IsNullOrEmpty(localized) ? key : localized;
    }

    internal static string Format(string key, params object?[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
}
