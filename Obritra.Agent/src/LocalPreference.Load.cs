using System.Text.Json;

namespace Obritra.Agent;

internal static partial class LocalPreference
{
    /// <summary>
    /// Reads what SaveLanguage writes. A missing, oversized or unreadable file, or a value other
    /// than "system", "en" or "ru", gives "system".
    /// </summary>
    internal static string LoadLanguage()
    {
        try
        {
            using var stream = new FileStream(PreferencePath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > MaximumBytes) return "system";
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("Language", out var value) &&
                value.ValueKind == JsonValueKind.String &&
                value.GetString() is ("system" or "en" or "ru") and var language
                ? language
                : "system";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException)
        {
            return "system";
        }
    }
}
