/*
 * Drives DownloadManager against the local panel server. Queued films and episodes download to
 * their local paths and mark the catalogue items. Failed downloads stay retryable. A new manager
 * prunes records that were left unfinished or whose file is gone. Each test points XDG_DATA_HOME
 * at a fresh temporary folder so PlaylistStore writes there. The Changed event, raised through a
 * dispatcher that runs callbacks at once, is how a test learns that a download ended.
 */
using System.Collections;
using System.Reflection;
using System.Windows.Threading;
using AgendaPlayer.Models;
using AgendaPlayer.Services;
using AgendaPlayer.StandIns;
using Xunit;

namespace AgendaPlayer.Tests;

// Shares the data directory setting with the playlist store tests, so they do not run side by side.
[Collection("data directory")]
public sealed class DownloadManagerTests : IDisposable
{
    /// <summary>
    /// File URLs on the panel serve PanelServer.Media, and the tests compare downloaded files
    /// against it byte for byte.
    /// </summary>
    private readonly PanelServer _panel = new(Path.Combine(AppContext.BaseDirectory, "panel-data.json"));
    private readonly HttpClient _http = new();
    /// <summary>
    /// This AppState is shared with each manager built here. The constructor adds playlist p1,
    /// which every record names.
    /// </summary>
    private readonly AppState _state = new();

    public DownloadManagerTests()
    {
        // Set in the constructor, so the data folder is in place before any test builds a manager
        // or loads the store.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("agenda-dl-test").FullName);
        _state.Playlists.Add(new SavedPlaylist { Id = "p1", Name = "Panel" });
    }

    public void Dispose()
    {
        _panel.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Callers subscribe before queuing, so an end reported straight away is not missed. The task
    /// completes with the record on the first Completed or Failed change for that key, and it
    /// faults after 20 seconds. RunContinuationsAsynchronously keeps the awaiting test off the
    /// thread that raised Changed.
    /// </summary>
    private static Task<DownloadRecord> Finished(DownloadManager downloads, string key)
    {
        var done = new TaskCompletionSource<DownloadRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        downloads.Changed += r =>
        {
            if (r.Key == key && r.Status is DownloadStatus.Completed or DownloadStatus.Failed) done.TrySetResult(r);
        };
        return done.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    // A worker reports its end just before it lets go of its key; a retry of that key waits for it.
    private static void WaitForWorker(DownloadManager downloads, string key)
    {
        // Reads the private _tokens dictionary by reflection, so renaming that field breaks this
        // helper. It polls for up to 5 seconds until the key is no longer listed.
        var running = (IDictionary)typeof(DownloadManager).GetField("_tokens", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(downloads)!;
        Assert.True(SpinWait.SpinUntil(() => !running.Contains(key), 5000));
    }

    // Built as the main window builds a film's record.
    private static DownloadRecord MovieRecord(CatalogItem item, string? url = null) => new()
    {
        Key = DownloadManager.MovieKey("p1", item.Id),
        PlaylistId = "p1",
        Kind = item.Kind,
        ItemId = item.Id,
        Name = item.Name,
        SourceUrl = url ?? item.PlayUrl,
        LocalPath = DownloadManager.BuildLocalPath("p1", "movies", item.Id, item.Name, item.ContainerExtension),
    };

    [Fact]
    public async Task QueuedFilmAndEpisodesDownloadAndMarkTheCatalogue()
    {
        var client = new XtreamClient(_http);
        var catalog = await client.LoadAsync(_panel.BaseUrl, "demo", "demo-pass");
        var movie = catalog.Movies[0];
        var series = catalog.Series[0];
        var episodes = await client.GetEpisodesAsync(_panel.BaseUrl, "demo", "demo-pass", series.Id);
        using var downloads = new DownloadManager(_state, new Dispatcher());

        var records = new List<DownloadRecord> { MovieRecord(movie) };
        records.AddRange(episodes.Select(ep => new DownloadRecord
        {
            Key = DownloadManager.EpisodeKey("p1", series.Id, ep.Id),
            PlaylistId = "p1",
            Kind = CatalogKind.Series,
            ItemId = ep.Id,
            SeriesId = series.Id,
            Name = ep.Title,
            SourceUrl = ep.PlayUrl,
            LocalPath = DownloadManager.BuildLocalPath("p1", Path.Combine("series", series.Id), ep.Id, ep.Title, ep.ContainerExtension),
            IsSeries = true,
            ExpectedCount = episodes.Count,
        }));
        // The finish tasks are created before any Enqueue, for the reason given in Finished.
        var finished = records.Select(r => Finished(downloads, r.Key)).ToList();
        foreach (var r in records) downloads.Enqueue(r);

        foreach (var r in await Task.WhenAll(finished))
        {
            Assert.Equal(DownloadStatus.Completed, r.Status);
            // LocalPath(key) must point at a file holding exactly the served bytes, and the .part
            // file beside it must be gone.
            Assert.Equal(PanelServer.Media, File.ReadAllBytes(downloads.LocalPath(r.Key)!));
            Assert.False(File.Exists(r.LocalPath + ".part"));
        }
        // ApplyTo copies download state onto catalogue items. The series item is expected to read
        // Completed once both of its episode records are.
        downloads.ApplyTo(movie, "p1");
        downloads.ApplyTo(series, "p1");
        Assert.Equal(DownloadStatus.Completed, movie.DownloadStatus);
        Assert.Equal(DownloadStatus.Completed, series.DownloadStatus);
        // A fresh Load shows that every completed record was written to state.json.
        Assert.Equal(records.Count, PlaylistStore.Load().Downloads.Count(d => d.Status == DownloadStatus.Completed));

        // Cancelling a finished film without deleting keeps its record and its file.
        downloads.Cancel(records[0].Key, deleteFile: false);
        Assert.True(downloads.HasLocal(records[0].Key));

        // Deleting a finished film removes its file and its record.
        var moviePath = records[0].LocalPath;
        downloads.DeleteCompleted(records[0].Key);
        Assert.False(File.Exists(moviePath));
        Assert.Null(downloads.Find(records[0].Key));
    }

    [Fact]
    public async Task FailuresStayRetryableAndARetryReplacesTheStalePartialFile()
    {
        var movie = new CatalogItem { Id = "501", Name = "The Long Road", Kind = CatalogKind.Movie, ContainerExtension = "mp4" };
        using var downloads = new DownloadManager(_state, new Dispatcher());

        var missing = MovieRecord(movie, $"{_panel.BaseUrl}/missing.mp4");
        var failed = Finished(downloads, missing.Key);
        downloads.Enqueue(missing);
        // A URL the panel does not serve ends as Failed. The manager keeps the very record that
        // was queued, so it can be retried.
        Assert.Equal(DownloadStatus.Failed, (await failed).Status);
        Assert.Same(missing, downloads.Find(missing.Key));

        // A playlist is not a file: the panel's M3U list is refused.
        var list = new CatalogItem { Id = "list", Name = "List", Kind = CatalogKind.Movie };
        // get.php answers with the M3U list rather than media. The manager is expected to fail it
        // and leave no file at the local path.
        var playlist = MovieRecord(list, $"{_panel.BaseUrl}/get.php?username=demo&password=demo-pass");
        var refused = Finished(downloads, playlist.Key);
        downloads.Enqueue(playlist);
        Assert.Equal(DownloadStatus.Failed, (await refused).Status);
        Assert.False(File.Exists(playlist.LocalPath));

        // The retry reuses the failed record and writes over what an earlier try left behind.
        WaitForWorker(downloads, missing.Key);
        // The leftover .part file stands for an earlier broken try. The retry must replace it
        // rather than append to it, or the final bytes would not equal Media.
        File.WriteAllText(missing.LocalPath + ".part", "left over from a broken try");
        var retried = Finished(downloads, missing.Key);
        // A new record with the same key is queued, yet the awaited result is the earlier record
        // instance, now Completed. Enqueue therefore reuses the existing record for a key.
        downloads.Enqueue(MovieRecord(movie, $"{_panel.BaseUrl}/movie/demo/demo-pass/501.mp4"));
        Assert.Same(missing, await retried);
        Assert.Equal(DownloadStatus.Completed, missing.Status);
        Assert.Equal(PanelServer.Media, File.ReadAllBytes(missing.LocalPath));
        Assert.False(File.Exists(missing.LocalPath + ".part"));
    }

    [Fact]
    public void StartDropsUnfinishedAndVanishedDownloadsAndTheirFavourites()
    {
        // The port 1 URLs are never fetched. Only what the constructor does with saved state is
        // checked.
        var running = MovieRecord(new CatalogItem { Id = "1", Name = "Running", Kind = CatalogKind.Movie, ContainerExtension = "mp4" }, "http://127.0.0.1:1/a.mp4");
        running.Status = DownloadStatus.Downloading;
        File.WriteAllText(running.LocalPath + ".part", "half");
        var vanished = MovieRecord(new CatalogItem { Id = "2", Name = "Gone", Kind = CatalogKind.Movie, ContainerExtension = "mp4" }, "http://127.0.0.1:1/b.mp4");
        vanished.Status = DownloadStatus.Completed;
        var kept = MovieRecord(new CatalogItem { Id = "3", Name = "Kept", Kind = CatalogKind.Movie, ContainerExtension = "mp4" }, "http://127.0.0.1:1/c.mp4");
        kept.Status = DownloadStatus.Completed;
        File.WriteAllText(kept.LocalPath, "film");
        _state.Downloads.AddRange(new[] { running, vanished, kept });
        _state.Favorites.Add(new FavoriteEntry { PlaylistId = "p1", ItemId = "2", Kind = CatalogKind.Movie, FromDownload = true });
        _state.Favorites.Add(new FavoriteEntry { PlaylistId = "p1", ItemId = "3", Kind = CatalogKind.Movie, FromDownload = true });

        // Construction prunes saved state. The Downloading record and its .part file go. The
        // Completed record whose file is missing goes, along with its FromDownload favourite. Only
        // the record with an existing file, and its favourite, stay.
        using var downloads = new DownloadManager(_state, new Dispatcher());

        Assert.Equal(new[] { kept }, _state.Downloads);
        Assert.False(File.Exists(running.LocalPath + ".part"));
        Assert.Equal("3", Assert.Single(_state.Favorites).ItemId);
    }
}
