/*
 * Tests the services that keep files in the per-user data folder, each against its own empty
 * temporary folder. LocalDataTest creates that folder in its constructor and deletes it in
 * Dispose. xUnit builds a new test class instance for each test, so every test starts empty. Each
 * test writes through one service and then reads through a new instance, so its assertions check
 * what survives a reload.
 */
using System.Text.Json;
using MeltaLin.Models;
using MeltaLin.Services;
using Xunit;

namespace MeltaLin.Tests;

/// <summary>
/// Tests that read or write LocalApplicationData/MeltaLin share this collection, so they never
/// run at the same time: each points XDG_DATA_HOME (LocalApplicationData on Linux) at a fresh
/// folder before it builds any service.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class LocalDataCollection
{
    public const string Name = "Local data";
}

[Collection(LocalDataCollection.Name)]
public abstract class LocalDataTest : IDisposable
{
    /// <summary>
    /// A GUID in "N" form gives a unique folder name per test instance, so runs never see each
    /// other's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "meltalin-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly string DataFolder;

    protected LocalDataTest()
    {
        // This must run before any service is built, because FavoritesService fixes its file path
        // in a field initializer. The variable is process-wide, which is why the collection
        // disables parallel runs.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        DataFolder = Path.Combine(_root, "MeltaLin");
        // Created up front so tests can seed preferences.json or favorites.json before building a
        // service.
        Directory.CreateDirectory(DataFolder);
    }

    /// <summary>
    /// Recursive delete removes whatever the services wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);
}

public class ContinueWatchingTests : LocalDataTest
{
    [Fact]
    public void History_keeps_started_movies_and_episodes_and_drops_live_short_and_finished_ones()
    {
        var history = new WatchHistoryService();
        var movie = new MediaItem { StreamId = 1, Name = "Filme", Type = MediaType.Movie, ContainerExtension = "mkv" };
        var episode = new MediaItem { StreamId = 2, Name = "Serie", Type = MediaType.Series, SeasonNumber = 1, EpisodeNum = "3" };

        // Worked cases: the movie at 120 of 600 s and the episode at 45 s are kept, while stream 4
        // at 30 s is dropped. The episode is at 4.5% and stream 4 at 5%, so the cut-off follows
        // elapsed time, not the fraction. Stream 5 ends at 558 of 600 s, which counts as finished.
        history.SaveProgress(movie, 120_000, 600_000);
        history.SaveProgress(episode, 45_000, 1_000_000);
        history.SaveProgress(new MediaItem { StreamId = 3, Type = MediaType.Live }, 120_000, 600_000);
        history.SaveProgress(new MediaItem { StreamId = 4, Type = MediaType.Movie }, 30_000, 600_000);
        history.SaveProgress(new MediaItem { StreamId = 5, Type = MediaType.Movie }, 10_000, 600_000);
        history.SaveProgress(new MediaItem { StreamId = 5, Type = MediaType.Movie }, 558_000, 600_000);

        var reloaded = new WatchHistoryService();
        // Keys read Type:StreamId:SeasonNumber:EpisodeNum; a movie has season 0 and no episode
        // number, hence the trailing colon. Order() keeps the check independent of list order.
        Assert.Equal(new[] { "Movie:1:0:", "Series:2:1:3" }, reloaded.GetContinueWatching().Select(x => x.Key).Order());
        Assert.Equal("Filme", reloaded.GetContinueWatching(MediaType.Movie).Single().Name);
        Assert.Equal(120_000, reloaded.GetResumePosition(movie));
        // The finished save for stream 5 replaces its earlier 10 s entry, so there is nothing to
        // resume.
        Assert.Equal(0, reloaded.GetResumePosition(new MediaItem { StreamId = 5, Type = MediaType.Movie }));
    }
}

public class PreferencesTests : LocalDataTest
{
    [Fact]
    public void Pin_defaults_to_0000_and_a_new_pin_replaces_it()
    {
        var service = new UserPreferencesService();
        var preferences = service.Load();
        // VerifyPin takes the preferences object it checks, so the first service can verify
        // preferences loaded by another instance.
        Assert.True(service.VerifyPin(preferences, "0000"));

        service.SetPin(preferences, "4321");
        var reloaded = new UserPreferencesService().Load();

        Assert.True(service.VerifyPin(reloaded, "4321"));
        Assert.False(service.VerifyPin(reloaded, "0000"));
        Assert.False(service.VerifyPin(reloaded, ""));
    }

    [Fact]
    public void Load_cleans_language_pin_saved_logins_and_a_dangling_last_login()
    {
        // The seed holds an unknown language, an empty PIN hash, a last login with no saved entry,
        // an empty username, and two names that differ only in case and spaces.
        File.WriteAllText(Path.Combine(DataFolder, "preferences.json"), """
            {"language":"xx","parentPinHash":"","lastLoginUsername":" ghost ",
             "savedLogins":[{"username":"","passwordData":"a"},{"username":"Ana","passwordData":"b"},{"username":" ana ","passwordData":"c"},{"username":"bia","passwordData":"d"}]}
            """);
        var service = new UserPreferencesService();

        var preferences = service.Load();

        Assert.Equal("pt-BR", preferences.Language);
        Assert.True(service.VerifyPin(preferences, "0000"));
        // The empty username is dropped, and "Ana" and " ana " collapse into one entry where the
        // later one, with "c", wins. Trim keeps the check independent of whether the stored name
        // is trimmed.
        Assert.Equal(new[] { ("ana", "c"), ("bia", "d") }, preferences.SavedLogins.Select(x => (x.Username.Trim(), x.PasswordData)));
        // The last login is cleared because no saved login matches it.
        Assert.Equal("", preferences.LastLoginUsername);
    }

    // Saved passwords go through Windows' DPAPI (ProtectedData), which does not exist on Linux:
    // there the stored password is empty, so ReadSavedLogins/ReadLastLogin cannot give it back and
    // only the list of usernames the Lists dialog adds and removes is checked here.
    [Fact]
    public void Saved_logins_are_added_once_per_user_and_removed_with_the_last_login()
    {
        var service = new UserPreferencesService();
        var preferences = service.Load();

        service.UpsertSavedLogin(preferences, " ana ", "pw1");
        service.UpsertSavedLogin(preferences, "bia", "pw2");
        service.UpsertSavedLogin(preferences, "ANA", "pw3");
        service.UpsertSavedLogin(preferences, "cris", " ");
        service.SetLastLogin(preferences, "ANA");
        // "ANA" replaces the entry added as " ana " and moves it after "bia", and a blank password
        // adds no entry. Nothing calls an explicit save, so each upsert has to reach the file for
        // a fresh Load to see it.
        Assert.Equal(new[] { "bia", "ANA" }, new UserPreferencesService().Load().SavedLogins.Select(x => x.Username));

        // Removal ignores case, and removing the last-login user also clears LastLoginUsername.
        service.RemoveSavedLogin(preferences, "ana");
        var reloaded = new UserPreferencesService().Load();

        Assert.Equal(new[] { "bia" }, reloaded.SavedLogins.Select(x => x.Username));
        Assert.Equal("", reloaded.LastLoginUsername);
    }
}

public class FavoritesTests : LocalDataTest
{
    [Fact]
    public void Old_favourites_file_is_read_and_a_missing_or_broken_one_gives_none()
    {
        var file = Path.Combine(DataFolder, "favorites.json");
        // No file yet, so the result is empty; later, "{broken" fails to parse and is also caught
        // as empty.
        Assert.Empty(new FavoritesService().GetFavorites());

        File.WriteAllText(file, JsonSerializer.Serialize(new[] { new MediaItem { StreamId = 7, Name = "Filme", Type = MediaType.Movie, IsFavorite = true } }));
        var favorite = Assert.Single(new FavoritesService().GetFavorites());
        Assert.Equal((7, "Filme", MediaType.Movie), (favorite.StreamId, favorite.Name, favorite.Type));

        File.WriteAllText(file, "{broken");
        Assert.Empty(new FavoritesService().GetFavorites());
    }
}
