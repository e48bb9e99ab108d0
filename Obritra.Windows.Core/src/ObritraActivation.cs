/*
 * Parses obritra: URIs into one of two activation records: an authentication callback, or a
 * request to open a workspace with a named target. TryParse first checks the scheme and rejects
 * any user info or fragment, then matches host, path and query for each shape in turn. Both shapes
 * rely on TryParseQuery, which splits and unescapes the query into a dictionary and rejects
 * malformed, oversized or repeated pairs. The private constructor leaves the two nested records as
 * the only subtypes.
 */
using System;
using System.Collections.Generic;

namespace Obritra.Windows.Core;

public abstract record ObritraActivation
{
    private ObritraActivation()
    {
    }

    public sealed record OpenWorkspace(Guid WorkspaceId, string Target) : ObritraActivation;
    public sealed record AuthenticationCallback(Uri Uri) : ObritraActivation;

    public static bool TryParse(Uri? uri, out ObritraActivation? activation)
    {
        activation = null;
        if (uri is null || !uri.IsAbsoluteUri ||
            !uri.Scheme.Equals("obritra", StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            return false;

        // The callback keeps the whole URI, and its query must hold exactly two pairs, code and
        // state, each non-empty.
        if (uri.Host.Equals("auth", StringComparison.Ordinal) &&
            uri.AbsolutePath.Equals("/callback", StringComparison.Ordinal) &&
            HasExactAuthenticationQuery(uri.Query))
        {
            activation = new AuthenticationCallback(uri);
            return true;
        }

        const string workspacePrefix = "/workspace/";
        // Thirty-six is the length of a hyphenated GUID, so only /workspace/ followed by exactly
        // one such id passes this length check.
        if (!uri.Host.Equals("open", StringComparison.Ordinal) ||
            !uri.AbsolutePath.StartsWith(workspacePrefix, StringComparison.Ordinal) ||
            uri.AbsolutePath.Length != workspacePrefix.Length + 36)
            return false;
        string textId = uri.AbsolutePath[workspacePrefix.Length..];
        // Requiring lowercase text in the D format allows one spelling per id, and Guid.Empty is
        // rejected.
        if (!string.Equals(textId, textId.ToLowerInvariant(), StringComparison.Ordinal) ||
            !Guid.TryParseExact(textId, "D", out Guid workspaceId) || workspaceId == Guid.Empty)
            return false;
        // The query must be exactly with=codex, with=claude or with=terminal; any extra parameter
        // makes the parse fail.
        if (!TryReadSingleQueryValue(uri.Query, "with", out string? target) ||
            target is not ("codex" or "claude" or "terminal"))
            return false;

        activation = new OpenWorkspace(workspaceId, target);
        return true;
    }

    private static bool HasExactAuthenticationQuery(string query)
    {
        if (!TryParseQuery(query, out Dictionary<string, string> values) || values.Count != 2)
            return false;
        return values.TryGetValue("code", out string? code) && !string.IsNullOrEmpty(code) &&
            values.TryGetValue("state", out string? state) && !string.IsNullOrEmpty(state);
    }

    private static bool TryReadSingleQueryValue(string query, string name, out string? value)
    {
        value = null;
        return TryParseQuery(query, out Dictionary<string, string> values) &&
            values.Count == 1 && values.TryGetValue(name, out value);
    }

    /// <summary>
    /// Returns false for an empty query, more than 4096 characters, bad escapes, a name over 32 or
    /// value over 2048 unescaped characters, or a repeated name, so a=1&amp;a=2 fails on the second
    /// pair; values may be partly filled when false is returned.
    /// </summary>
    internal static bool TryParseQuery(string query, out Dictionary<string, string> values)
    {
        values = new Dictionary<string, string>(StringComparer.Ordinal);
        string content = query.StartsWith('?') ? query[1..] : query;
        if (string.IsNullOrEmpty(content) || content.Length > 4096) return false;
        foreach (string pair in content.Split('&'))
        {
            int separator = pair.IndexOf('=');
            // A result of -1 means no '=' and 0 means an empty name; an '=' at the last index
            // means an empty value, so all three fail.
            if (separator <= 0 || separator == pair.Length - 1) return false;
            string name;
            string value;
            try
            {
                name = Uri.UnescapeDataString(pair[..separator]);
                value = Uri.UnescapeDataString(pair[(separator + 1)..]);
            }
            catch (UriFormatException)
            {
                return false;
            }
            if (name.Length > 32 || value.Length > 2048 || !values.TryAdd(name, value))
                return false;
        }
        return true;
    }
}
