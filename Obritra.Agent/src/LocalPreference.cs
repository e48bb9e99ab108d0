/*
 * Saves the user's language choice as a small JSON file under local application data.
 */
using System.Security.Principal;
using System.Text.Json;

namespace Obritra.Agent;

internal static partial class LocalPreference
{
    private const int MaximumBytes = 4096;

    internal static void SaveLanguage(string language)
    {
        // Only system, en and ru are written; any other value is ignored and leaves the existing
        // file unchanged.
        if (language is not ("system" or "en" or "ru"))
            return;
        var path = PreferencePath();
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, ".preferences-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaximumBytes, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, new { Language = language });
                stream.Flush(true);
            }
            // The JSON is written to a temporary file in the same folder and flushed to disk, then
            // moved over the target, so a partial write never lands at preferences.json.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists; the delete only matters
            // when writing or moving failed.
            try { File.Delete(temporary); } catch (IOException) { }
        }
    }

    private static string PreferencePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obritra", "Agent", "preferences.json");
    }
}
