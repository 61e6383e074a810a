/*
 * Round-trips AppState through PlaylistStore.Save and Load in a fresh data folder. It checks that
 * the playlist password is stored only in protected form, and that damaged data reads back as
 * empty without an exception.
 */
using AgendaPlayer.Models;
using AgendaPlayer.Services;
using Xunit;

namespace AgendaPlayer.Tests;

[Collection("data directory")]
public sealed class PlaylistStoreTests
{
    [Fact]
    public void StateIsSavedAndLoadedBackWithPasswordProtected()
    {
        // The data directory collection keeps this from running alongside the download tests,
        // which set the same variable.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("agenda-store-test").FullName);
        Assert.Empty(PlaylistStore.Load().Playlists);

        var state = new AppState { LanguageId = "en", LastPlaylistId = "p1" };
        state.Playlists.Add(new SavedPlaylist
        {
            Id = "p1", Name = "Home", Kind = PlaylistKind.Xtream, Server = "http://127.0.0.1:1",
            Username = "user", PasswordProtected = PlaylistStore.Protect("s3cret-pass"),
        });
        state.Downloads.Add(new DownloadRecord { Key = "p1|movie|7", Status = DownloadStatus.Completed });
        PlaylistStore.Save(state);

        var text = File.ReadAllText(Path.Combine(PlaylistStore.DataDirectory, "state.json"));
        // The plain password must appear nowhere in state.json, only its protected form.
        Assert.DoesNotContain("s3cret-pass", text);
        var loaded = PlaylistStore.Load();
        Assert.Equal("p1", loaded.LastPlaylistId);
        Assert.Equal(PlaylistKind.Xtream, loaded.Playlists[0].Kind);
        Assert.Equal(DownloadStatus.Completed, loaded.Downloads[0].Status);
        Assert.Equal("s3cret-pass", PlaylistStore.Unprotect(loaded.Playlists[0].PasswordProtected));

        // A damaged file or a value from another key reads as empty, not as an error.
        Assert.Equal("", PlaylistStore.Unprotect("not base64!"));
        // A state file that is not valid JSON loads as an empty state, with no playlists.
        File.WriteAllText(Path.Combine(PlaylistStore.DataDirectory, "state.json"), "{ broken");
        Assert.Empty(PlaylistStore.Load().Playlists);
    }
}
