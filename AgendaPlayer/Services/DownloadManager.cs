/*
 * Keeps a saved list of download records in the shared app state and runs each queued record on
 * its own background task, with at most two transfers at once. Enqueue adds or requeues a record,
 * saves, and starts a worker for its key. The worker waits for a free slot, streams the URL into a
 * ".part" file and renames it when the transfer finishes. On cancellation the worker removes the
 * record, and on any other error it marks the record Failed. List lookups, list changes and saves
 * happen under one lock, and Changed is raised on the dispatcher thread. ApplyTo turns records
 * into display state for catalog and episode items, combining all of a series' episode records.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using AgendaPlayer.Models;

namespace AgendaPlayer.Services;

/// <summary>Cola de descargas (pelicula / archivo de serie / serie completa), 1-2 en paralelo.</summary>
public sealed class DownloadManager : IDisposable
{
    private readonly AppState _state;
    private readonly Dispatcher _dispatcher;
    private readonly HttpClient _http = HttpFactory.CreateDownload();
    /// <summary>
    /// Caps the number of running transfers at two. Any further worker waits in WorkerAsync before
    /// it touches the record.
    /// </summary>
    private readonly SemaphoreSlim _workers = new(2, 2);
    /// <summary>
    /// Holds one token source for each key that has a worker. Its presence stops StartWorker from
    /// launching a second worker for the same key, and the worker's finally block removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _tokens = new();
    /// <summary>
    /// Guards _state.Downloads, _state.Favorites and every call to PlaylistStore.Save.
    /// </summary>
    private readonly object _gate = new();

    public event Action<DownloadRecord>? Changed;

    public DownloadManager(AppState state, Dispatcher dispatcher)
    {
        _state = state;
        _dispatcher = dispatcher;
        // Records left unfinished by an earlier run are dropped at construction, not resumed.
        ResetIncomplete();
    }

    public static string DownloadsRoot =>
        Path.Combine(PlaylistStore.DataDirectory, "Downloads");

    /// <summary>
    /// Keys join the playlist, the entry type and the ids with '|'. For example, MovieKey("p1",
    /// "42") gives "p1|movie|42".
    /// </summary>
    public static string MovieKey(string playlistId, string itemId) =>
        $"{playlistId}|movie|{itemId}";

    /// <summary>
    /// The kind is part of the key, so items of different kinds that share an id still get distinct
    /// keys.
    /// </summary>
    public static string FileKey(string playlistId, CatalogKind kind, string itemId) =>
        $"{playlistId}|file|{kind}|{itemId}";

    public static string EpisodeKey(string playlistId, string seriesId, string episodeId) =>
        $"{playlistId}|episode|{seriesId}|{episodeId}";

    public DownloadRecord? Find(string key)
    {
        lock (_gate)
            return _state.Downloads.FirstOrDefault(x => x.Key == key);
    }

    public List<DownloadRecord> ForSeries(string playlistId, string seriesId)
    {
        lock (_gate)
        {
            return _state.Downloads
                .Where(x => x.PlaylistId == playlistId && x.SeriesId == seriesId)
                .ToList();
        }
    }

    /// <summary>
    /// Returns true only when the record is Completed and its file still exists. A completed record
    /// whose file was removed counts as absent.
    /// </summary>
    public bool HasLocal(string key)
    {
        var r = Find(key);
        return r is { Status: DownloadStatus.Completed } && File.Exists(r.LocalPath);
    }

    public string? LocalPath(string key)
    {
        var r = Find(key);
        return r is { Status: DownloadStatus.Completed } && File.Exists(r.LocalPath)
            ? r.LocalPath
            : null;
    }

    /// <summary>
    /// Returns without doing anything when the key is already completed and its file is on disk. A
    /// new key is added as Queued. An existing record (queued, downloading, failed, or completed
    /// with a missing file) has its fields overwritten from the argument and is requeued. Keeping
    /// the stored instance means holders of it see later changes.
    /// </summary>
    public void Enqueue(DownloadRecord record)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(record.Key);
        ArgumentException.ThrowIfNullOrWhiteSpace(record.SourceUrl);

        lock (_gate)
        {
            var existing = _state.Downloads.FirstOrDefault(x => x.Key == record.Key);
            if (existing is { Status: DownloadStatus.Completed } && File.Exists(existing.LocalPath))
                return;

            if (existing is null)
            {
                record.Status = DownloadStatus.Queued;
                record.Progress = 0;
                _state.Downloads.Add(record);
            }
            else
            {
                existing.Name = record.Name;
                existing.Logo = record.Logo;
                existing.SourceUrl = record.SourceUrl;
                existing.LocalPath = record.LocalPath;
                existing.Plot = record.Plot;
                existing.CategoryId = record.CategoryId;
                existing.IsSeries = record.IsSeries;
                existing.Kind = record.Kind;
                existing.ItemId = record.ItemId;
                existing.SeriesId = record.SeriesId;
                existing.ExpectedCount = record.ExpectedCount;
                existing.Status = DownloadStatus.Queued;
                existing.Progress = 0;
                // From here on, the stored instance is the one started and raised.
                record = existing;
            }

            PlaylistStore.Save(_state);
        }

        // When a worker is already registered for this key, no second one is started.
        StartWorker(record.Key);
        Raise(record);
    }

    public void Cancel(string key, bool deleteFile)
    {
        // The running worker is signalled before the files and the record are removed.
        if (_tokens.TryGetValue(key, out var cts))
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
                // ignore
            }
        }

        DownloadRecord? r;
        lock (_gate)
            r = _state.Downloads.FirstOrDefault(x => x.Key == key);
        if (r is null)
            return;

        // A completed record stays in the list, with its finished file, when deleteFile is false;
        // every other state is removed with its files.
        var keep = !deleteFile && r.Status == DownloadStatus.Completed;
        if (!keep)
            TryDelete(r.LocalPath);
        // The partial file is deleted whether or not the record is kept.
        TryDelete(r.LocalPath + ".part");
        if (!keep)
        {
            lock (_gate)
                _state.Downloads.RemoveAll(x => x.Key == key);
        }

        lock (_gate)
            PlaylistStore.Save(_state);
        // Status is reset after saving, so subscribers see None for a removed record; a kept one
        // stays Completed.
        if (!keep)
        {
            r.Status = DownloadStatus.None;
            r.Progress = 0;
        }
        Raise(r);
    }

    public void CancelSeries(string playlistId, string seriesId)
    {
        foreach (var r in ForSeries(playlistId, seriesId))
            Cancel(r.Key, deleteFile: true);
    }

    /// <summary>
    /// Deleting a completed download is a cancel that also deletes the file.
    /// </summary>
    public void DeleteCompleted(string key) => Cancel(key, deleteFile: true);

    /// <summary>
    /// Playlist ids are captured under the lock. Downloads whose playlist no longer exists are
    /// cancelled with their files deleted, and favorites for missing playlists are dropped.
    /// Finally, any folder under DownloadsRoot whose name is not a current playlist id is removed.
    /// </summary>
    public void PruneMissingPlaylists()
    {
        HashSet<string> ids;
        List<string> orphanKeys;
        lock (_gate)
        {
            ids = _state.Playlists.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
            orphanKeys = _state.Downloads.Where(d => !ids.Contains(d.PlaylistId)).Select(d => d.Key).ToList();
            _state.Favorites.RemoveAll(f => !ids.Contains(f.PlaylistId));
        }

        foreach (var key in orphanKeys)
            Cancel(key, deleteFile: true);

        // Folder names are compared ordinally with playlist ids, matching the per-playlist folder
        // that BuildLocalPath creates.
        foreach (var d in Directory.Exists(DownloadsRoot) ? Directory.GetDirectories(DownloadsRoot) : Array.Empty<string>())
        {
            var name = Path.GetFileName(d);
            if (!ids.Contains(name))
                TryDeleteDir(d);
        }
    }

    public static void DeletePlaylistFiles(string playlistId)
    {
        TryDeleteDir(Path.Combine(DownloadsRoot, playlistId));
    }

    public void Dispose()
    {
        foreach (var cts in _tokens.Values)
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
                // ignore
            }

            cts.Dispose();
        }

        _tokens.Clear();
        _http.Dispose();
        _workers.Dispose();
    }

    /// <summary>
    /// Unfinished records lose their ".part" file and are removed. Completed records whose file is
    /// gone are also removed. Favorites marked FromDownload that no longer have a completed
    /// download are dropped, and the result is saved.
    /// </summary>
    private void ResetIncomplete()
    {
        lock (_gate)
        {
            // ToList takes a snapshot, so removing items inside the loop does not change the
            // sequence being enumerated.
            foreach (var d in _state.Downloads.Where(x => x.Status != DownloadStatus.Completed).ToList())
            {
                TryDelete(d.LocalPath + ".part");
                _state.Downloads.Remove(d);
            }

            _state.Downloads.RemoveAll(d => d.Status == DownloadStatus.Completed && !File.Exists(d.LocalPath));
            // This runs after the record pruning because HasCompletedForFavorite checks the
            // already pruned list.
            _state.Favorites.RemoveAll(f => f.FromDownload && !HasCompletedForFavorite(f));
            PlaylistStore.Save(_state);
        }
    }

    /// <summary>
    /// A movie favorite needs a completed movie record with the same item id and an existing file.
    /// A series favorite needs any completed record whose SeriesId equals the favorite's item id.
    /// Any other kind returns false.
    /// </summary>
    private bool HasCompletedForFavorite(FavoriteEntry fav)
    {
        if (fav.Kind == CatalogKind.Movie)
        {
            return _state.Downloads.Any(d =>
                d.PlaylistId == fav.PlaylistId &&
                d.Kind == CatalogKind.Movie &&
                d.ItemId == fav.ItemId &&
                d.Status == DownloadStatus.Completed &&
                File.Exists(d.LocalPath));
        }

        return fav.Kind == CatalogKind.Series &&
               _state.Downloads.Any(d => d.PlaylistId == fav.PlaylistId && d.SeriesId == fav.ItemId &&
                                         d.Status == DownloadStatus.Completed && File.Exists(d.LocalPath));
    }

    /// <summary>
    /// Live items never show download state. Movies, and items with a PlayUrl, use their own
    /// record. A series item moves on to the combined episode view only when it has no record of
    /// its own.
    /// </summary>
    public void ApplyTo(CatalogItem item, string playlistId)
    {
        if (item.Kind is CatalogKind.Live)
        {
            item.SetDownload(DownloadStatus.None, 0);
            return;
        }

        if (item.Kind == CatalogKind.Movie || !string.IsNullOrWhiteSpace(item.PlayUrl))
        {
            var key = item.Kind == CatalogKind.Movie
                ? MovieKey(playlistId, item.Id)
                : FileKey(playlistId, item.Kind, item.Id);
            var rec = Find(key);
            ApplyRecord(item, rec);
            if (item.Kind != CatalogKind.Series || rec != null)
                return;
        }

        var series = ForSeries(playlistId, item.Id);
        if (series.Count == 0)
        {
            item.SetDownload(DownloadStatus.None, 0);
            return;
        }

        // The first positive ExpectedCount among the records is taken as the episode total. If
        // there is none, the record count is used instead.
        var expected = series.Select(r => r.ExpectedCount).FirstOrDefault(c => c > 0);
        var total = expected > 0 ? expected : series.Count;
        // Completed records count as 100. For example, with an expected total of 4, one completed
        // record and one at 50, the sum is 150 and pct is 150 / 4 = 37.5.
        var sum = series.Sum(r => r.Status == DownloadStatus.Completed ? 100 : r.Progress);
        var pct = total == 0 ? 0 : sum / total;
        var completed = series.Count(r => r.Status == DownloadStatus.Completed);
        // Without an ExpectedCount this stays false, so a fully downloaded series shows as
        // Partial.
        var allDone = expected > 0 && completed >= expected;

        DownloadStatus status;
        // Active states come first, then a finished series. Failed shows only when no record has
        // completed.
        if (series.Any(r => r.Status == DownloadStatus.Downloading))
            status = DownloadStatus.Downloading;
        else if (series.Any(r => r.Status == DownloadStatus.Queued))
            status = DownloadStatus.Queued;
        else if (allDone)
            status = DownloadStatus.Completed;
        else if (completed > 0)
            status = DownloadStatus.Partial;
        else if (series.Any(r => r.Status == DownloadStatus.Failed))
            status = DownloadStatus.Failed;
        else
            status = DownloadStatus.None;

        // A bar is indeterminate when the series is Queued, or Downloading with no measured
        // progress yet.
        var indeterminate = status == DownloadStatus.Queued ||
                            (status == DownloadStatus.Downloading && pct <= 0);
        item.SetDownload(status, pct, indeterminate);
    }

    public void ApplyTo(EpisodeItem episode, string playlistId, string seriesId)
    {
        var rec = Find(EpisodeKey(playlistId, seriesId, episode.Id));
        ApplyRecord(episode, rec);
    }

    private static void ApplyRecord(CatalogItem item, DownloadRecord? rec)
    {
        if (rec == null)
        {
            item.SetDownload(DownloadStatus.None, 0);
            return;
        }

        item.SetDownload(rec.Status, rec.Progress, IsIndeterminate(rec));
    }

    private static void ApplyRecord(EpisodeItem item, DownloadRecord? rec)
    {
        if (rec == null)
        {
            item.SetDownload(DownloadStatus.None, 0);
            return;
        }

        item.SetDownload(rec.Status, rec.Progress, IsIndeterminate(rec));
    }

    /// <summary>
    /// Same rule as the series case: Queued, or Downloading at zero progress, has no meaningful
    /// percentage.
    /// </summary>
    private static bool IsIndeterminate(DownloadRecord rec) =>
        rec.Status == DownloadStatus.Queued ||
        (rec.Status == DownloadStatus.Downloading && rec.Progress <= 0);

    /// <summary>
    /// The task is not awaited. It reports only through the record and through Changed.
    /// </summary>
    private void StartWorker(string key)
    {
        var cts = new CancellationTokenSource();
        if (!_tokens.TryAdd(key, cts))
        {
            cts.Dispose();
            return;
        }

        _ = Task.Run(() => WorkerAsync(key, cts));
    }

    private async Task WorkerAsync(string key, CancellationTokenSource cts)
    {
        var entered = false;
        try
        {
            // A cancel while waiting for a slot throws here, before entered is set, so the finally
            // block does not release a slot that was never taken.
            await _workers.WaitAsync(cts.Token).ConfigureAwait(false);
            entered = true;
            DownloadRecord? r;
            lock (_gate)
                r = _state.Downloads.FirstOrDefault(x => x.Key == key);
            // The record may have been removed by Cancel while this worker waited for a slot.
            if (r is null)
                return;

            await DownloadFileAsync(r, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the record as Cancel does: the partial file is deleted, the
            // record is removed, its status is set to None, and the state is saved and raised.
            DownloadRecord? r;
            lock (_gate)
                r = _state.Downloads.FirstOrDefault(x => x.Key == key);
            if (r != null)
            {
                TryDelete(r.LocalPath + ".part");
                lock (_gate)
                    _state.Downloads.RemoveAll(x => x.Key == key);
                r.Status = DownloadStatus.None;
                r.Progress = 0;
                lock (_gate)
                    PlaylistStore.Save(_state);
                Raise(r);
            }
        }
        catch (Exception)
        {
            // Any other error, including HTTP failures and the playlist checks in
            // DownloadFileAsync, keeps the record and marks it Failed, so it can be enqueued
            // again.
            DownloadRecord? r;
            lock (_gate)
                r = _state.Downloads.FirstOrDefault(x => x.Key == key);
            if (r != null)
            {
                r.Status = DownloadStatus.Failed;
                r.Progress = 0;
                lock (_gate)
                    PlaylistStore.Save(_state);
                Raise(r);
            }
        }
        finally
        {
            // Removing the token here lets a later Enqueue for the same key start a fresh worker.
            _tokens.TryRemove(key, out _);
            if (entered)
                _workers.Release();
            try { cts.Dispose(); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Any leftover partial or finished file is deleted first. The body is streamed straight into
    /// the ".part" file. That file becomes LocalPath only after the whole body is written, so the
    /// final path appears only once the transfer has finished.
    /// </summary>
    private async Task DownloadFileAsync(DownloadRecord rec, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(rec.LocalPath)!);
        var part = rec.LocalPath + ".part";
        TryDelete(part);
        TryDelete(rec.LocalPath);
        rec.Status = DownloadStatus.Downloading;
        rec.Progress = 0;
        Raise(rec);

        // ResponseHeadersRead returns once the headers arrive, so the body is read as a stream
        // rather than buffered in memory.
        using var response = await _http.GetAsync(rec.SourceUrl, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
        // HLS responses are rejected by content type or URL before any body bytes are read.
        if (LooksLikeStream(rec.SourceUrl, mediaType))
            throw new InvalidOperationException(Loc.T("Loc.LiveOrPlaylistFile"));

        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.Read,
            bufferSize: 82000, useAsync: true);

        var buffer = new byte[82000];
        long read = 0;
        var lastUi = DateTime.UtcNow;
        // The first 16 bytes are kept to catch text playlists that the content type and URL did
        // not reveal.
        using var header = new MemoryStream();
        int n;
        while ((n = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            if (header.Length < 16)
                header.Write(buffer, 0, Math.Min(n, 16 - (int)header.Length));
            // The check starts at 7 bytes, the length of "#EXTM3U", and repeats after each chunk
            // on a header of at most 16 bytes.
            if (header.Length >= 7 && LooksLikeM3u(header.ToArray()))
                throw new InvalidOperationException(Loc.T("Loc.M3uNotSingleFile"));
            await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            read += n;
            var now = DateTime.UtcNow;
            // With a Content-Length, progress is a percentage, raised at most every 200 ms. For
            // example, 41,000 of 82,000 bytes gives 50. Without a length, progress stays 0 and a
            // heartbeat is raised every 400 ms.
            if (total is > 0)
            {
                rec.Progress = read * 100.0 / total.Value;
                if ((now - lastUi).TotalMilliseconds >= 200)
                {
                    lastUi = now;
                    Raise(rec);
                }
            }
            else if ((now - lastUi).TotalMilliseconds >= 400)
            {
                lastUi = now;
                rec.Progress = 0;
                Raise(rec);
            }
        }

        await output.FlushAsync(ct).ConfigureAwait(false);
        // The handle is closed before the move because the file is renamed while this stream is
        // still in scope.
        output.Close();
        File.Move(part, rec.LocalPath, overwrite: true);
        rec.Status = DownloadStatus.Completed;
        rec.Progress = 100;
        // Saving reads the shared lists, so it holds the lock that guards them.
        lock (_gate)
            PlaylistStore.Save(_state);
        Raise(rec);
    }

    /// <summary>
    /// Handlers always run on the dispatcher thread. Calls from a worker thread are posted, so a
    /// handler may see the record after it has changed again.
    /// </summary>
    private void Raise(DownloadRecord rec)
    {
        if (_dispatcher.CheckAccess())
            Changed?.Invoke(rec);
        else
            _dispatcher.BeginInvoke(() => Changed?.Invoke(rec));
    }

    private static bool LooksLikeStream(string url, string mediaType)
    {
        // The media type check also matches values such as "application/vnd.apple.mpegurl".
        if (mediaType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) ||
            mediaType.Contains("x-mpegurl", StringComparison.OrdinalIgnoreCase))
            return true;
        var u = url.ToLowerInvariant();
        return u.Contains(".m3u8", StringComparison.Ordinal) ||
               u.Contains("format=m3u8", StringComparison.Ordinal);
    }

    /// <summary>
    /// The header bytes are decoded as ASCII and tested for either marker as a case-insensitive
    /// prefix.
    /// </summary>
    private static bool LooksLikeM3u(byte[] header)
    {
        var text = Encoding.ASCII.GetString(header);
        return text.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path is DownloadsRoot/playlistId/folder/stem+ext, and the folder is created if needed.
    /// </summary>
    public static string BuildLocalPath(string playlistId, string folder, string id, string name, string extension)
    {
        var ext = NormalizeExt(extension, name);
        var dir = Path.Combine(DownloadsRoot, playlistId, folder);
        Directory.CreateDirectory(dir);
        var stem = FileStem(id);
        return Path.Combine(dir, stem + ext);
    }

    /// <summary>
    /// Ids containing "://" or longer than 60 characters become the first 16 lowercase hex digits
    /// of their SHA-256 hash. Other ids have invalid file-name characters replaced by '_', and fall
    /// back to "media" if nothing remains.
    /// </summary>
    private static string FileStem(string id)
    {
        if (id.Contains("://", StringComparison.Ordinal) || id.Length > 60)
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, 16).ToLowerInvariant();

        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(id.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "media" : safe;
    }

    /// <summary>
    /// Surrounding dots and spaces are stripped from the extension. If it is empty, the extension
    /// of the fallback's URL path is used, and a value that does not parse as a URL gives none. An
    /// empty result or "m3u8" becomes mp4. For example, " .MKV" gives ".mkv".
    /// </summary>
    private static string NormalizeExt(string extension, string fallbackUrl)
    {
        var e = (extension ?? "").Trim().Trim('.');
        if (string.IsNullOrWhiteSpace(e))
        {
            try
            {
                e = Path.GetExtension(new Uri(fallbackUrl).AbsolutePath).Trim('.');
            }
            catch
            {
                e = "";
            }
        }

        if (string.IsNullOrWhiteSpace(e) || e.Equals("m3u8", StringComparison.OrdinalIgnoreCase))
            e = "mp4";
        return "." + e.ToLowerInvariant();
    }

    /// <summary>
    /// Errors are swallowed so that cleanup never interrupts cancellation or a retry.
    /// </summary>
    private static void TryDelete(string? path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }

    private static void TryDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // ignore
        }
    }
}
