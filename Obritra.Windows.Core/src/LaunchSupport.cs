using System.Globalization;

namespace Obritra.Windows.Core;

public static class UiLanguage
{
    /// <summary>
    /// Returns the value for ApplicationLanguages.PrimaryLanguageOverride: "en" and "ru" give their
    /// tag and make it the UI culture; "system" or anything else gives "", the system's language.
    /// </summary>
    public static string Apply(string language)
    {
        if (language is not ("en" or "ru")) return string.Empty;
        var culture = CultureInfo.GetCultureInfo(language);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        return language;
    }
}

public static class ProtocolLaunchArgument
{
    /// <summary>
    /// Finds a link of the scheme in a plain launch's arguments: one absolute URI, quoted or not.
    /// An unpackaged app's arguments start with its own path, which may stand before the link.
    /// </summary>
    public static Uri? Read(string? arguments, string scheme)
    {
        var tokens = Split(arguments ?? string.Empty);
        if (tokens is null || tokens.Count is 0 or > 2) return null;
        if (tokens.Count == 2 && !Path.IsPathFullyQualified(tokens[0])) return null;
        return Uri.TryCreate(tokens[^1], UriKind.Absolute, out var uri) &&
            uri.Scheme.Equals(scheme, StringComparison.OrdinalIgnoreCase)
            ? uri
            : null;
    }

    /// <summary>
    /// Splits on white space, keeping a double-quoted token whole; a stray quote gives null.
    /// </summary>
    private static List<string>? Split(string text)
    {
        var tokens = new List<string>();
        var index = 0;
        while (true)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            if (index == text.Length) return tokens;
            int end;
            if (text[index] == '"')
            {
                end = text.IndexOf('"', index + 1);
                if (end < 0 || (end + 1 < text.Length && !char.IsWhiteSpace(text[end + 1]))) return null;
                tokens.Add(text[(index + 1)..end]);
                index = end + 1;
                continue;
            }
            end = index;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            if (text.AsSpan(index, end - index).Contains('"')) return null;
            tokens.Add(text[index..end]);
            index = end;
        }
    }
}
