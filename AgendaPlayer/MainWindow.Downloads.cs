/*
 * Handles saving catalog items and series episodes to disk and choosing where playback reads from.
 * The toggle methods check a title's existing download record and either cancel an active
 * download, delete a finished file, refuse a live-looking URL, or queue a new download. Queuing
 * also adds a favourite marked as coming from a download. Cancelling or deleting later removes
 * that favourite once no finished file is left, while favourites the user added by hand stay.
 * ResolvePlayUrl and CreateMedia make playback prefer a finished local file over the remote URL.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;
using AgendaPlayer.Models;
using AgendaPlayer.Services;

namespace AgendaPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Cycles a movie or file entry through cancel, delete or queue, depending on what its current
    /// download record says.
    /// </summary>
    private void ToggleFileDownload(CatalogItem item)
    {
        if (_currentPlaylist == null)
            return;

        // Movies and other non-series kinds use separate key builders, and this same split recurs
        // in HasDownloads, HasCompletedDownloads, DeleteDownloadsFor and ResolvePlayUrl, so all of
        // them find the same record.
        var key = item.Kind == CatalogKind.Movie
            ? DownloadManager.MovieKey(_currentPlaylist.Id, item.Id)
            : DownloadManager.FileKey(_currentPlaylist.Id, item.Kind, item.Id);

        var existing = _downloads.Find(key);
        if (existing is { Status: DownloadStatus.Queued or DownloadStatus.Downloading })
        {
            if (!AppDialog.Confirm(Loc.T("Loc.CancelDownloadQ", item.Name),
                    Loc.T("Loc.CancelDownload"), Loc.T("Loc.CancelDownload"), Loc.T("Loc.Keep"), this))
                return;

            _downloads.Cancel(key, deleteFile: true);
            RemoveAutoFavoriteIfNoFiles(item);
            return;
        }

        // A Completed record whose file is gone from disk falls through to the queue path below,
        // so the title is downloaded again.
        if (existing is { Status: DownloadStatus.Completed } && File.Exists(existing.LocalPath))
        {
            if (!AppDialog.Confirm(Loc.T("Loc.DeleteDownloadQ", item.Name),
                    Loc.T("Loc.DeleteDownload"), Loc.T("Loc.Delete"), Loc.T("Loc.Cancel"), this))
                return;

            // Playback is stopped before the file is removed, because the player may be reading
            // that file.
            StopIfPlaying(item);
            _downloads.Cancel(key, deleteFile: true);
            // Deleting a finished save removes the favourite the download added; one the user
            // added by hand stays.
            RemoveFavorite(item, onlyFromDownload: true);
            return;
        }

        // Empty URLs count as streams too, so an item with no URL cannot be queued.
        if (LooksLikeStreamUrl(item.PlayUrl))
        {
            AppDialog.Info(Loc.T("Loc.CannotSaveLive"), Loc.T("Loc.Download"), this);
            return;
        }

        // The favourite is added before queuing, so a downloaded title always shows under
        // favourites.
        EnsureFavorite(item, fromDownload: true);
        _downloads.Enqueue(new DownloadRecord
        {
            Key         = key,
            PlaylistId  = _currentPlaylist.Id,
            Kind        = item.Kind,
            ItemId      = item.Id,
            Name        = item.Name,
            Logo        = item.Logo,
            SourceUrl   = item.PlayUrl,
            LocalPath   = DownloadManager.BuildLocalPath(_currentPlaylist.Id,
                               item.Kind == CatalogKind.Movie ? "movies" : "files",
                               item.Id, item.Name, item.ContainerExtension),
            Plot         = item.Plot,
            CategoryId   = item.CategoryId,
            IsSeries     = item.IsSeries,
        });
    }

    /// <summary>
    /// Same cycle as ToggleFileDownload, but for one episode of the series currently open;
    /// favourites are kept at series level, not per episode.
    /// </summary>
    private void ToggleEpisodeDownload(EpisodeItem episode)
    {
        if (_currentPlaylist == null || _openSeries == null)
            return;

        var series = _openSeries;
        var key    = DownloadManager.EpisodeKey(_currentPlaylist.Id, series.Id, episode.Id);
        var existing = _downloads.Find(key);

        if (existing is { Status: DownloadStatus.Queued or DownloadStatus.Downloading })
        {
            if (!AppDialog.Confirm(Loc.T("Loc.CancelDownloadQ", episode.Title),
                    Loc.T("Loc.CancelDownload"), Loc.T("Loc.CancelDownload"), Loc.T("Loc.Keep"), this))
                return;

            _downloads.Cancel(key, deleteFile: true);
            // The series favourite is dropped only if no other episode of the series still has a
            // finished file.
            RemoveAutoFavoriteIfNoFiles(series);
            return;
        }

        if (existing is { Status: DownloadStatus.Completed } && File.Exists(existing.LocalPath))
        {
            if (!AppDialog.Confirm(Loc.T("Loc.DeleteDownloadQ", episode.Title),
                    Loc.T("Loc.DeleteDownload"), Loc.T("Loc.Delete"), Loc.T("Loc.Cancel"), this))
                return;

            // Matches on the series id, so deleting any one episode stops whatever episode of that
            // series is playing.
            if (_nowItem?.Id == series.Id)
                StopPlayback();
            _downloads.Cancel(key, deleteFile: true);
            RemoveAutoFavoriteIfNoFiles(series);
            return;
        }

        if (LooksLikeStreamUrl(episode.PlayUrl))
        {
            AppDialog.Info(Loc.T("Loc.CannotSaveEpisodeLive"), Loc.T("Loc.Download"), this);
            return;
        }

        EnsureFavorite(series, fromDownload: true);
        EnqueueEpisode(series, episode, 0);
    }

    /// <summary>
    /// Episode files are stored under a per-series subfolder, and the record keeps SeriesId so
    /// ItemFromDownload can map it back to its series.
    /// </summary>
    private void EnqueueEpisode(CatalogItem series, EpisodeItem episode, int expectedCount)
    {
        if (_currentPlaylist == null)
            return;

        _downloads.Enqueue(new DownloadRecord
        {
            Key         = DownloadManager.EpisodeKey(_currentPlaylist.Id, series.Id, episode.Id),
            PlaylistId  = _currentPlaylist.Id,
            Kind        = CatalogKind.Series,
            ItemId      = episode.Id,
            SeriesId    = series.Id,
            Name        = series.Name + " — " + episode.Title,
            Logo        = episode.Logo ?? series.Logo,
            SourceUrl   = episode.PlayUrl,
            LocalPath   = DownloadManager.BuildLocalPath(_currentPlaylist.Id, Path.Combine("series", series.Id), episode.Id,
                               episode.Title, episode.ContainerExtension),
            Plot         = series.Plot,
            CategoryId   = series.CategoryId,
            IsSeries     = true,
            ExpectedCount = expectedCount,
        });
    }

    /// <summary>
    /// Reuses the episodes already loaded when this series is the open one; otherwise fetches them
    /// from the Xtream server. Other playlist kinds get an empty list.
    /// </summary>
    private async Task<List<EpisodeItem>> LoadSeriesEpisodesAsync(CatalogItem series)
    {
        if (_openSeries?.Id == series.Id && _episodes.Count > 0)
            return _episodes.ToList();

        if (_currentPlaylist == null || _currentPlaylist.Kind != PlaylistKind.Xtream)
            return new List<EpisodeItem>();

        var password = PlaylistStore.Unprotect(_currentPlaylist.PasswordProtected);
        var client = new XtreamClient(_http);
        var eps = await client.GetEpisodesAsync(
            _currentPlaylist.Server, _currentPlaylist.Username, password, series.Id);

        // Every fetched episode takes the series logo, replacing any logo it came with.
        foreach (var ep in eps)
            ep.Logo = series.Logo;
        return eps.ToList();
    }

    private void EnsureFavoriteFromDownload(DownloadRecord rec)
    {
        var item = ItemFromDownload(rec);
        if (item != null)
            EnsureFavorite(item, fromDownload: true);
    }

    private void RemoveAutoFavoriteIfOrphan(DownloadRecord rec)
    {
        var item = ItemFromDownload(rec);
        if (item != null)
            RemoveAutoFavoriteIfNoFiles(item);
    }

    /// <summary>
    /// Maps a download record back to a catalog item: episodes resolve to their series through
    /// SeriesId, movies resolve through the movie list, and anything else is looked up in the
    /// series list. If the catalog has no match, the open series is used when its id matches.
    /// Returns null when nothing is found.
    /// </summary>
    private CatalogItem? ItemFromDownload(DownloadRecord rec)
    {
        if (!string.IsNullOrWhiteSpace(rec.SeriesId))
        {
            var series = _catalog.Series.FirstOrDefault(x => x.Id == rec.SeriesId);
            if (series == null && _openSeries?.Id == rec.SeriesId)
                series = _openSeries;
            return series;
        }

        if (rec.Kind == CatalogKind.Movie)
            return _catalog.Movies.FirstOrDefault(x => x.Id == rec.ItemId);

        var s = _catalog.Series.FirstOrDefault(x => x.Id == rec.ItemId);
        if (s == null && _openSeries?.Id == rec.ItemId)
            s = _openSeries;
        return s;
    }

    /// <summary>
    /// Adds or confirms a series-level favourite, meaning one with no EpisodeId. When a favourite
    /// already exists, only the UI flag is set and its FromDownload mark is left alone, so a
    /// hand-added favourite never turns into a download-owned one.
    /// </summary>
    private void EnsureFavorite(CatalogItem item, bool fromDownload)
    {
        if (_currentPlaylist == null || string.IsNullOrWhiteSpace(item.Id))
            return;

        var pid = _currentPlaylist.Id;
        if (_state.Favorites.FirstOrDefault(f =>
                f.PlaylistId == pid && f.Kind == item.Kind && f.ItemId == item.Id
                && string.IsNullOrEmpty(f.EpisodeId)) != null)
        {
            SetFavoriteFlag(item.Id, item.Kind, true);
            return;
        }

        // The new favourite copies the item's display fields, so it can be listed without the
        // catalog entry.
        _state.Favorites.Add(new FavoriteEntry
        {
            PlaylistId = pid,
            ItemId     = item.Id,
            Kind       = item.Kind,
            Name       = item.Name,
            Logo       = item.Logo,
            PlayUrl    = item.PlayUrl,
            Plot       = item.Plot,
            IsSeries   = item.IsSeries,
            CategoryId = item.CategoryId,
            FromDownload = fromDownload,
        });
        SetFavoriteFlag(item.Id, item.Kind, true);
        // Saving and refreshing happen only when a favourite was actually added; the early return
        // above skips them.
        PlaylistStore.Save(_state);
        RefreshCategories();
        if (_openCategory?.Id == FavoritesCategoryId)
            RefreshItems();
        UpdateNowFavoriteButton();
    }

    /// <summary>
    /// With onlyFromDownload set, only favourites that a download created are removed, and ones the
    /// user added by hand stay.
    /// </summary>
    private void RemoveFavorite(CatalogItem item, bool onlyFromDownload)
    {
        if (_currentPlaylist == null)
            return;

        var f = _state.Favorites.FirstOrDefault(e =>
            e.PlaylistId == _currentPlaylist.Id && e.Kind == item.Kind && e.ItemId == item.Id
            && string.IsNullOrEmpty(e.EpisodeId));
        if (f == null)
            return;
        if (onlyFromDownload && !f.FromDownload)
            return;

        _state.Favorites.Remove(f);
        SetFavoriteFlag(item.Id, item.Kind, false);
        PlaylistStore.Save(_state);
        RefreshCategories();
        if (_openCategory?.Id == FavoritesCategoryId)
            RefreshItems();
        UpdateNowFavoriteButton();
    }

    private void RemoveAutoFavoriteIfNoFiles(CatalogItem item)
    {
        if (!HasCompletedDownloads(item))
            RemoveFavorite(item, onlyFromDownload: true);
    }

    /// <summary>
    /// Items that are not movies and have a PlayUrl are single files; items with no URL are treated
    /// as series and checked across all their episode records.
    /// </summary>
    private bool HasDownloads(CatalogItem item)
    {
        if (_currentPlaylist == null)
            return false;
        if (item.Kind == CatalogKind.Movie)
            return _downloads.Find(DownloadManager.MovieKey(_currentPlaylist.Id, item.Id)) != null;
        if (!string.IsNullOrWhiteSpace(item.PlayUrl))
            return _downloads.Find(DownloadManager.FileKey(_currentPlaylist.Id, item.Kind, item.Id)) != null;
        return _downloads.ForSeries(_currentPlaylist.Id, item.Id).Count > 0;
    }

    private bool HasCompletedDownloads(CatalogItem item)
    {
        if (_currentPlaylist == null)
            return false;
        if (item.Kind == CatalogKind.Movie)
            return _downloads.HasLocal(DownloadManager.MovieKey(_currentPlaylist.Id, item.Id));
        if (!string.IsNullOrWhiteSpace(item.PlayUrl))
            return _downloads.HasLocal(DownloadManager.FileKey(_currentPlaylist.Id, item.Kind, item.Id));
        // A series counts as having finished files only if at least one Completed episode still
        // has its file on disk.
        return _downloads.ForSeries(_currentPlaylist.Id, item.Id)
            .Any(d => d.Status == DownloadStatus.Completed && File.Exists(d.LocalPath));
    }

    /// <summary>
    /// Uses the same three-way split as HasDownloads; for a series, every episode download is
    /// cancelled together.
    /// </summary>
    private void DeleteDownloadsFor(CatalogItem item)
    {
        if (_currentPlaylist == null)
            return;
        StopIfPlaying(item);
        if (item.Kind == CatalogKind.Movie)
            _downloads.Cancel(DownloadManager.MovieKey(_currentPlaylist.Id, item.Id), deleteFile: true);
        else if (!string.IsNullOrWhiteSpace(item.PlayUrl))
            _downloads.Cancel(DownloadManager.FileKey(_currentPlaylist.Id, item.Kind, item.Id), deleteFile: true);
        else
            _downloads.CancelSeries(_currentPlaylist.Id, item.Id);
    }

    private void StopIfPlaying(CatalogItem item)
    {
        if (_nowItem != null && _nowItem.Id == item.Id && _nowItem.Kind == item.Kind)
            StopPlayback();
    }

    /// <summary>
    /// Returns the local path when a finished download exists for the episode, or for the source
    /// item if there is no episode; otherwise returns the remote URL unchanged.
    /// </summary>
    private string ResolvePlayUrl(string remote, CatalogKind kind, CatalogItem? source, EpisodeItem? episode = null)
    {
        if (_currentPlaylist != null)
        {
            if (episode != null && source != null)
            {
                var epKey = DownloadManager.EpisodeKey(_currentPlaylist.Id, source.Id, episode.Id);
                var local = _downloads.LocalPath(epKey);
                if (local != null) return local;
            }
            else if (source != null)
            {
                var dlKey = source.Kind == CatalogKind.Movie
                    ? DownloadManager.MovieKey(_currentPlaylist.Id, source.Id)
                    : DownloadManager.FileKey(_currentPlaylist.Id, source.Kind, source.Id);
                var local = _downloads.LocalPath(dlKey);
                if (local != null) return local;
            }
        }
        return remote;
    }

    private LibVLCSharp.Shared.Media CreateMedia(string url)
    {
        // Local files are opened as a path, and only remote URLs go through the HLS rewrite and
        // get the user-agent option.
        if (File.Exists(url))
            return new LibVLCSharp.Shared.Media(_libVlc!, url, FromType.FromPath);

        url = PreferTsLive(url);
        var media = new LibVLCSharp.Shared.Media(_libVlc!, url, FromType.FromLocation);
        media.AddOption(":http-user-agent=Mozilla/5.0 (Windows NT 10.0; Win64; x64) AgendaPlayer/1.0");
        return media;
    }

    /// <summary>
    /// For live paths ending in .m3u8, swaps the extension for .ts and keeps the query string; for
    /// example ".../live/a/b/7.m3u8?t=1" becomes ".../live/a/b/7.ts?t=1". The suffix test ignores
    /// the query part, so a query string does not stop the rewrite.
    /// </summary>
    private static string PreferTsLive(string url)
    {
        var q = url.IndexOf('?');
        var path  = q >= 0 ? url.Substring(0, q) : url;
        var query = q >= 0 ? url.Substring(q) : "";
        if (path.Contains("/live/", StringComparison.OrdinalIgnoreCase)
            && path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return path.Substring(0, path.Length - 5) + ".ts" + query;
        return url;
    }

    /// <summary>
    /// Catches HLS playlists, live paths and raw .ts streams using lowercase ordinal matching.
    /// </summary>
    private static bool LooksLikeStreamUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return true;
        var u = url.ToLowerInvariant();
        return u.Contains(".m3u8", StringComparison.Ordinal) || u.Contains("format=m3u8", StringComparison.Ordinal)
                                                             || u.Contains("/live/", StringComparison.Ordinal)
                                                             || u.EndsWith(".ts", StringComparison.Ordinal);
    }
}
