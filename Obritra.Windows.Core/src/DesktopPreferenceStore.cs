/*
 * Persists DesktopPreferenceState as a JSON file and applies the desktop's edits to it. Loads,
 * saves and edits all pass through Normalize, which applies fixed allow-lists, canonical GUID ids
 * and size caps, and always yields schema 2. Loads return defaults instead of throwing on missing,
 * oversized or malformed files, while saves write a temporary file and move it over the target.
 * The static edit methods take and return whole states, so a caller loads, edits, then saves.
 */
using System.Text.Json;

namespace Obritra.Windows.Core;

public sealed class DesktopPreferenceStore
{
    private const int MaximumFileBytes = 64 * 1024;
    /// <summary>
    /// These caps are applied by Normalize, and edits insert at the front, so the oldest entries
    /// are the ones cut.
    /// </summary>
    private const int MaximumFavorites = 50;
    private const int MaximumRecent = 10;
    private readonly string path;

    public DesktopPreferenceStore(string path)
    {
        // Relative paths are rejected, so the file location never depends on the process's current
        // directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Preference path must be absolute.", nameof(path));
        this.path = path;
    }

    public static DesktopPreferenceStore CreateDefault()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new DesktopPreferenceStore(Path.Combine(local, "Obritra", "Desktop", "preferences.json"));
    }

    public async Task<DesktopPreferenceState> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Sharing read, write and delete lets a load open the file while another handle is
            // writing or replacing it.
            await using var input = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                4096,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // This is checked before parsing, so a file over 64 KiB is never handed to the
            // deserializer.
            if (input.Length > MaximumFileBytes) return DesktopPreferenceState.Default;
            var value = await JsonSerializer.DeserializeAsync<DesktopPreferenceState>(
                input,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            return Normalize(value);
        }
        catch (FileNotFoundException)
        {
            // Missing files, bad JSON and access errors all produce defaults, but cancellation is
            // not caught and still reaches the caller.
            return DesktopPreferenceState.Default;
        }
        catch (DirectoryNotFoundException)
        {
            return DesktopPreferenceState.Default;
        }
        catch (IOException)
        {
            return DesktopPreferenceState.Default;
        }
        catch (UnauthorizedAccessException)
        {
            return DesktopPreferenceState.Default;
        }
        catch (JsonException)
        {
            return DesktopPreferenceState.Default;
        }
        catch (ArgumentException)
        {
            return DesktopPreferenceState.Default;
        }
    }

    /// <summary>
    /// The saved language of the default store, read synchronously for App start-up with the same
    /// size limit and normalization as LoadAsync; "system" on any failure.
    /// </summary>
    public static string LoadLanguagePreference()
    {
        try
        {
            using var input = new FileStream(
                CreateDefault().path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (input.Length > MaximumFileBytes) return DesktopPreferenceState.Default.Language;
            return Normalize(JsonSerializer.Deserialize<DesktopPreferenceState>(input)).Language;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException)
        {
            return DesktopPreferenceState.Default.Language;
        }
    }

    public async Task SaveAsync(DesktopPreferenceState value, CancellationToken cancellationToken)
    {
        // Only validated schema 2 data is written, and a state with an out-of-range schema saves
        // the defaults.
        var normalized = Normalize(value);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits beside the target, and its random name keeps concurrent saves
        // apart; CreateNew fails rather than reuse an existing file.
        var temporary = Path.Combine(directory, $".preferences-{Guid.NewGuid():N}.tmp");
        try
        {
            await using(var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(output, normalized, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                // FlushAsync empties the stream buffer, then Flush(true) asks the OS to write its
                // buffers to disk before the move.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(true);
            }
            // Replacing the target with a finished file means readers see the old or the new
            // preferences rather than a partly written one.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move, File.Delete finds nothing to remove; after a failure,
                // it removes the leftover and swallows IOException so the original error still
                // surfaces.
                File.Delete(temporary);
            }
            catch (IOException)
            {
            }
        }
    }

    public static DesktopPreferenceState ToggleFavorite(DesktopPreferenceState state, string workspaceId)
    {
        var id = NormalizeWorkspaceId(workspaceId);
        // Stored ids are re-canonicalized and deduplicated first. Example: for favorites [A, B],
        // toggling B gives [A] and toggling C gives [C, A].
        var favorites = state.FavoriteWorkspaceIds.Select(NormalizeWorkspaceId).Distinct(StringComparer.Ordinal).ToList();
        if (!favorites.Remove(id)) favorites.Insert(0, id);
        return Normalize(state with { FavoriteWorkspaceIds = favorites });
    }

    public static DesktopPreferenceState RecordRecent(DesktopPreferenceState state, string workspaceId)
    {
        var id = NormalizeWorkspaceId(workspaceId);
        // Revisiting a workspace moves it to the top. Example: ten recents [A..J] plus K give [K,
        // A..I] after the cap of ten.
        var values = state.RecentWorkspaceIds.Select(NormalizeWorkspaceId).Where(item => item != id).ToList();
        values.Insert(0, id);
        return Normalize(state with { RecentWorkspaceIds = values });
    }

    public static DesktopPreferenceState SetPreferredIDE(DesktopPreferenceState state, string application)
    {
        var ide = NormalizeIDE(application);
        // An IDE that is not yet pinned is prepended, so the five-item cap cannot cut the
        // preferred one, while an already pinned IDE keeps its place.
        var pinned = state.PinnedIDEs.Contains(ide, StringComparer.Ordinal)
            ? state.PinnedIDEs.ToArray()
            : new[] { ide }.Concat(state.PinnedIDEs).ToArray();
        return Normalize(state with { PreferredIDE = ide, PinnedIDEs = pinned });
    }

    public static DesktopPreferenceState SetPinnedIDE(DesktopPreferenceState state, string application, bool pinned)
    {
        var ide = NormalizeIDE(application);
        var values = state.PinnedIDEs.Select(NormalizeIDE).Distinct(StringComparer.Ordinal).ToList();
        values.Remove(ide);
        // A newly pinned tool goes first, as in SetPreferredIDE, so the cap of five never drops it.
        if (pinned) values.Insert(0, ide);
        // Unpinning the last tool re-pins the preferred IDE, so the list is not left empty here.
        if (values.Count == 0) values.Add(state.PreferredIDE);
        return Normalize(state with { PinnedIDEs = values });
    }

    private static DesktopPreferenceState Normalize(DesktopPreferenceState? value)
    {
        // Schemas 1 and 2 are accepted and both are written back as 2, while anything else
        // discards the whole state.
        if (value is null || value.Schema is < 1 or > 2) return DesktopPreferenceState.Default;
        var theme = value.Theme is "system" or "light" or "dark" ? value.Theme : "system";
        var language = value.Language is "system" or "en" or "ru" ? value.Language : "system";
        var preferred = TryNormalizeIDE(value.PreferredIDE) ?? "cursor";
        var pinned = (value.PinnedIDEs ?? Array.Empty<string>())
            .Select(TryNormalizeIDE)
            .Where(item => item is not null)
            .Select(item => item!)
            .Distinct(StringComparer.Ordinal)
            .Take(5)
            .ToArray();
        // Rebuilds a default pinned list around the preferred IDE. Example: preferred claude gives
        // [claude, chatgpt_desktop], since Distinct removes the repeat.
        if (pinned.Length == 0) pinned = new[] { preferred, "chatgpt_desktop", "claude" }.Distinct(StringComparer.Ordinal).Take(3).ToArray();
        return new DesktopPreferenceState(
            2,
            theme,
            language,
            NormalizeIds(value.FavoriteWorkspaceIds, MaximumFavorites),
            NormalizeIds(value.RecentWorkspaceIds, MaximumRecent),
            preferred,
            pinned);
    }

    /// <summary>
    /// Invalid entries are dropped silently, unlike in NormalizeWorkspaceId, and first occurrences
    /// are kept up to the cap.
    /// </summary>
    private static string[] NormalizeIds(IReadOnlyList<string> values, int maximum) => (values ?? Array.Empty<string>())
        .Select(TryNormalizeWorkspaceId)
        .Where(value => value is not null)
        .Select(value => value!)
        .Distinct(StringComparer.Ordinal)
        .Take(maximum)
        .ToArray();

    private static string? TryNormalizeWorkspaceId(string value)
    {
        // Format D accepts only the 36-character hyphenated form. ToString("D") lowercases it, so
        // differently cased copies of one id become equal.
        return Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty ? guid.ToString("D") : null;
    }

    private static string NormalizeWorkspaceId(string value)
    {
        return Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty
            ? guid.ToString("D")
            : throw new ArgumentException("Workspace identifier is invalid.", nameof(value));
    }

    private static string NormalizeIDE(string value)
    {
        return TryNormalizeIDE(value)
            ?? throw new ArgumentException("IDE identifier is invalid.", nameof(value));
    }

    /// <summary>
    /// Values must exactly match a fixed allow-list, case-sensitively, and are returned unchanged
    /// rather than lowercased.
    /// </summary>
    private static string? TryNormalizeIDE(string value)
        => value is "chatgpt_desktop" or "codex" or "claude" or "cursor" or "vscode" or "windsurf" or "jetbrains" or "zed"
            ? value
            : null;
}
