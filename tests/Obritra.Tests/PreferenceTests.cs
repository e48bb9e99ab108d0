/*
 * Exercises the desktop preference store: saving and loading its JSON file, falling back to the
 * shared default state on unreadable input, and the static transforms for favorites, recent
 * workspaces and pinned or preferred editors. The transforms return a new state, so each test
 * feeds the returned value into the next call. The language test redirects the per-user data
 * folder through an environment variable, which the whole process shares, so it sits in a
 * collection that is not run in parallel.
 */
using System.Text.Json;
using Obritra.Windows.Core;

namespace Obritra.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME here) at a temporary folder; the tests that use it
/// share this collection so they never run at the same time.
/// </summary>
[CollectionDefinition(nameof(LocalAppData), DisableParallelization = true)]
public sealed class LocalAppDataCollection : ICollectionFixture<LocalAppData>;

/// <summary>
/// Created once for the collection: the constructor points XDG_DATA_HOME at a fresh temporary
/// folder, and Dispose restores the earlier value before deleting that folder and everything in it.
/// </summary>
public sealed class LocalAppData : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// the override; if the variable was unset it is null, and passing null back in Dispose removes
    /// the variable again.
    /// </summary>
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public LocalAppData()
    {
        Root = Directory.CreateTempSubdirectory("obritra-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public string Root { get; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(Root, true);
    }
}

public sealed class PreferenceTests
{
    private const string A = "6f1c2a52-3d6e-4b7a-9a51-0c3f5e2d8b17";
    private const string B = "0b5f7c1e-8a2d-4e3f-9b6c-7d1e2f3a4b5c";

    [Fact]
    public async Task SavedPreferencesLoadBackNormalized()
    {
        var directory = Directory.CreateTempSubdirectory("obritra-").FullName;
        try
        {
            // The Desktop subfolder does not exist yet, so saving is expected to create the
            // missing directories.
            var store = new DesktopPreferenceStore(Path.Combine(directory, "Desktop", "preferences.json"));
            var state = DesktopPreferenceState.Default with
            {
                Theme = "dark",
                Language = "ru",
                FavoriteWorkspaceIds = [A.ToUpperInvariant(), A, "not-a-guid"],
            };
            await store.SaveAsync(state, CancellationToken.None);
            var loaded = await store.LoadAsync(CancellationToken.None);
            Assert.Equal(("dark", "ru"), (loaded.Theme, loaded.Language));
            Assert.Equal([A], loaded.FavoriteWorkspaceIds);
            // Pinned editors were never set, so the loaded state carries the default pinned list.
            Assert.Equal(["cursor", "chatgpt_desktop", "claude"], loaded.PinnedIDEs);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Theory]
    [InlineData("{\"schema\":3,\"theme\":\"dark\",\"language\":\"ru\"}")]
    [InlineData("{\"schema\":")]
    [InlineData("oversized")]
    public async Task UnreadableFilesLoadAsDefaults(string content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("obritra-").FullName, "preferences.json");
        // The oversized case writes 65 × 1024 spaces plus "{}", 66,562 bytes in all, so the
        // content is valid JSON and only its size should make the store refuse it.
        await File.WriteAllTextAsync(path, content == "oversized" ? new string(' ', 65 * 1024) + "{}" : content);
        // Assert.Same demands the Default instance itself, not an equal copy, for the unknown
        // schema, the truncated document and the oversized file alike.
        Assert.Same(DesktopPreferenceState.Default, await new DesktopPreferenceStore(path).LoadAsync(CancellationToken.None));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void RelativePathsAreRefused()
    {
        Assert.Throws<ArgumentException>(() => new DesktopPreferenceStore("preferences.json"));
    }

    [Fact]
    public void FavoritesToggleAndRecentMovesToTheFront()
    {
        // Each new favorite goes to the front, so A then B gives [B, A]; toggling B again in
        // uppercase removes it, which shows ids are matched without regard to case.
        var state = DesktopPreferenceStore.ToggleFavorite(DesktopPreferenceState.Default, A);
        state = DesktopPreferenceStore.ToggleFavorite(state, B);
        Assert.Equal([B, A], state.FavoriteWorkspaceIds);
        Assert.Equal([A], DesktopPreferenceStore.ToggleFavorite(state, B.ToUpperInvariant()).FavoriteWorkspaceIds);

        // Eleven GUIDs in "D" form that differ only in their first field; recording them in turn
        // overflows the ten entries the list is expected to keep, so the last id leads and the
        // first falls off.
        var ids = Enumerable.Range(1, 11).Select(i => new Guid(i, 0, 0, new byte[8]).ToString("D")).ToArray();
        var recent = ids.Aggregate(DesktopPreferenceState.Default, DesktopPreferenceStore.RecordRecent);
        Assert.Equal(10, recent.RecentWorkspaceIds.Count);
        Assert.Equal(ids[10], recent.RecentWorkspaceIds[0]);
        Assert.DoesNotContain(ids[0], recent.RecentWorkspaceIds);
        // Recording ids[5], which is already in the list, brings it back to the front; the empty
        // GUID is refused.
        Assert.Equal(ids[5], DesktopPreferenceStore.RecordRecent(recent, ids[5]).RecentWorkspaceIds[0]);
        Assert.Throws<ArgumentException>(() => DesktopPreferenceStore.RecordRecent(recent, Guid.Empty.ToString("D")));
    }

    [Fact]
    public void PreferredAndPinnedEditorsKeepTheListUsable()
    {
        var state = DesktopPreferenceStore.SetPreferredIDE(DesktopPreferenceState.Default, "zed");
        Assert.Equal("zed", state.PreferredIDE);
        // Choosing a preferred editor also pins it at the front of the pinned list.
        Assert.Equal(["zed", "cursor", "chatgpt_desktop", "claude"], state.PinnedIDEs);
        // The list is copied first because state is replaced on each pass; unpinning every entry
        // is expected to leave the preferred editor pinned.
        foreach (var ide in state.PinnedIDEs.ToArray())
            state = DesktopPreferenceStore.SetPinnedIDE(state, ide, false);
        Assert.Equal(["zed"], state.PinnedIDEs);
        Assert.Equal(["vscode", "zed"], DesktopPreferenceStore.SetPinnedIDE(state, "vscode", true).PinnedIDEs);
        var full = state with { PinnedIDEs = ["cursor", "chatgpt_desktop", "codex", "claude", "vscode"] };
        // Even with five editors already pinned, pinning the preferred one must keep it in the
        // list; only membership is checked, not the length.
        Assert.Contains("zed", DesktopPreferenceStore.SetPinnedIDE(full, "zed", true).PinnedIDEs);
        Assert.Throws<ArgumentException>(() => DesktopPreferenceStore.SetPreferredIDE(state, "notepad"));
    }
}

[Collection(nameof(LocalAppData))]
public sealed class LanguagePreferenceTests(LocalAppData local)
{
    [Fact]
    public async Task DesktopLanguageIsReadFromTheDefaultStore()
    {
        // Nothing has been saved under the temporary folder yet, so the language reads as
        // "system".
        Assert.Equal("system", DesktopPreferenceStore.LoadLanguagePreference());
        var store = DesktopPreferenceStore.CreateDefault();
        await store.SaveAsync(DesktopPreferenceState.Default with { Language = "ru" }, CancellationToken.None);
        // The default store must write inside the redirected folder, and exactly one
        // preferences.json may exist there.
        Assert.StartsWith(local.Root, Directory.GetFiles(local.Root, "preferences.json", SearchOption.AllDirectories).Single());
        Assert.Equal("ru", DesktopPreferenceStore.LoadLanguagePreference());
        // A hand-written schema 2 object that holds only a language is expected to read back as
        // "system", not "de".
        File.WriteAllText(Directory.GetFiles(local.Root, "preferences.json", SearchOption.AllDirectories).Single(),
            JsonSerializer.Serialize(new { schema = 2, language = "de" }));
        Assert.Equal("system", DesktopPreferenceStore.LoadLanguagePreference());
    }
}
