/*
 * Drives what plays and how the browse and episode panes react. List selection and activation
 * either open an Xtream series or call Play. Opening a series fetches its episodes into the shared
 * _episodes list that RefreshEpisodes, EpisodeSelected and the favourite button read. Play
 * resolves a local file when one exists, stops the old media, and may start a live timeshift
 * buffer before handing media to LibVLC. A session counter lets a newer Play call make an older,
 * still-awaiting call give up.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using AgendaPlayer.Controls;
using AgendaPlayer.Models;
using AgendaPlayer.Services;

namespace AgendaPlayer;

public partial class MainWindow
{
    private IEnumerable<CatalogItem> CatalogOf(CatalogKind kind) =>
        kind switch
        {
            CatalogKind.Movie  => _catalog.Movies,
            CatalogKind.Series => _catalog.Series,
            _                  => _catalog.Live
        };

    /// <summary>
    /// An episode is checked only while the index points inside the list and a series is open;
    /// otherwise the current item is checked.
    /// </summary>
    private void UpdateNowFavoriteButton()
    {
        bool fav;
        if (_episodeIndex >= 0 && _episodeIndex < _episodes.Count && _openSeries != null)
            fav = IsEpisodeFavorite(_openSeries.Id, _episodes[_episodeIndex].Id);
        else
            fav = _nowItem != null && IsFavorite(_nowItem);

        var canAdd = _nowItem != null || _episodeIndex >= 0;
        ApplyFavVisual(NowFavoriteButton, fav, canAdd);
        ApplyFavVisual(FsFavoriteButton,  fav, canAdd);
    }

    private void ApplyFavVisual(Button? button, bool favorite, bool enabled)
    {
        if (button == null)
            return;
        button.IsEnabled = enabled;
        button.Tag = favorite ? "True" : "False";
        button.ToolTip = favorite ? Loc.T("Loc.RemoveFavorite") : Loc.T("Loc.AddFavorite");
    }

    /// <summary>
    /// Double-click handler; async void because it is an event handler.
    /// </summary>
    private async void ItemActivated(object sender, MouseButtonEventArgs e) =>
        await ActivateSelectedAsync();

    /// <summary>
    /// A single click on a series opens it: for Xtream playlists the episode list is loaded, and
    /// for other playlists its URL plays directly. Other kinds need activation to play.
    /// </summary>
    private void ItemSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressItem)
            return;

        if (ItemList.SelectedItem is not CatalogItem item)
            return;

        if (item.IsSeries)
        {
            if (_currentPlaylist?.Kind == PlaylistKind.Xtream)
                _ = OpenSeriesEpisodesAsync(item);
            else if (!string.IsNullOrWhiteSpace(item.PlayUrl))
                Play(item.PlayUrl, item.Name, item.Plot, item.Kind, item);
        }
    }

    private async Task ActivateSelectedAsync()
    {
        if (ItemList.SelectedItem is not CatalogItem item)
            return;

        if (item.IsSeries && _currentPlaylist?.Kind == PlaylistKind.Xtream)
        {
            await OpenSeriesEpisodesAsync(item);
            return;
        }

        Play(item.PlayUrl, item.Name, item.Plot, item.Kind, item);
    }

    /// <summary>
    /// The passed item may carry FavoriteEpisodeId, for example when opened from favourites, and
    /// that episode is played once the list loads. The catalog's own copy of the series is
    /// preferred when present.
    /// </summary>
    private async Task OpenSeriesEpisodesAsync(CatalogItem series)
    {
        if (_currentPlaylist == null || _currentPlaylist.Kind != PlaylistKind.Xtream)
            return;

        var playEpisodeId = series.FavoriteEpisodeId;
        var catalogSeries = _catalog.Series.FirstOrDefault(s => s.Id == series.Id) ?? series;
        SetBusy(true, Loc.T("Loc.FetchingEpisodes"));
        try
        {
            var password = PlaylistStore.Unprotect(_currentPlaylist.PasswordProtected);
            var client = new XtreamClient(_http);
            var eps = await client.GetEpisodesAsync(
                _currentPlaylist.Server, _currentPlaylist.Username, password, catalogSeries.Id);

            // With no episodes, the earlier series state is left untouched; the finally block
            // still clears the busy indicator.
            if (eps.Count == 0)
            {
                AppDialog.Info(Loc.T("Loc.NoEpisodesForSeries"), Loc.T("Loc.Series"), this);
                return;
            }

            _openSeries = catalogSeries;
            _nowItem = catalogSeries;
            _seriesTitle = catalogSeries.Name;
            _seriesPlot = catalogSeries.Plot;
            _episodes.Clear();
            foreach (var ep in eps)
            {
                ep.Logo = catalogSeries.Logo ?? series.Logo;
                ep.IsFavorite = IsEpisodeFavorite(catalogSeries.Id, ep.Id);
                _episodes.Add(ep);
            }

            // -1 means no episode is playing yet.
            _episodeIndex = -1;
            SideTitle.Text = catalogSeries.Name;
            BackButton.Visibility = Visibility.Visible;
            if (EpisodeSearchBox != null)
                EpisodeSearchBox.Text = "";
            RefreshEpisodes();
            SlideBrowse(SidePane.Episodes, instant: false);

            if (!string.IsNullOrEmpty(playEpisodeId))
            {
                var idx = _episodes.FindIndex(x => x.Id == playEpisodeId);
                if (idx >= 0)
                    PlayEpisodeAt(idx);
            }

            UpdateNowFavoriteButton();
            UpdateTransportUi();
        }
        catch (Exception ex)
        {
            AppDialog.Info(ex.Message, Loc.T("Loc.OpenSeriesFailed"), this);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void EpisodeSearchChanged(object sender, TextChangedEventArgs e) =>
        RefreshEpisodes();

    /// <summary>
    /// Filters by title or season, ignoring case, and stamps download and favourite state onto the
    /// episodes shown.
    /// </summary>
    private void RefreshEpisodes()
    {
        if (EpisodeList == null)
            return;

        var query = EpisodeSearchBox?.Text?.Trim() ?? "";
        if (EpisodeSearchHint != null)
            EpisodeSearchHint.Visibility = string.IsNullOrWhiteSpace(EpisodeSearchBox?.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;

        IEnumerable<EpisodeItem> src = _episodes;
        if (query.Length > 0)
            src = src.Where(x => x.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                                 || x.Season.Contains(query, StringComparison.OrdinalIgnoreCase));

        var list = src.ToList();
        if (_currentPlaylist != null && _openSeries != null)
        {
            foreach (var ep in list)
            {
                _downloads.ApplyTo(ep, _currentPlaylist.Id, _openSeries.Id);
                ep.IsFavorite = IsEpisodeFavorite(_openSeries.Id, ep.Id);
            }
        }

        // The flag stops EpisodeSelected from treating the list rebuild and selection reset as a
        // user click that should start playback.
        _suppressEpisode = true;
        EpisodeList.ItemsSource = list;
        EpisodeList.SelectedIndex = -1;
        _suppressEpisode = false;
        if (EmptyEpisodes != null)
            EmptyEpisodes.Visibility = EpisodeList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void EpisodeSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEpisode)
            return;
        if (EpisodeList.SelectedItem is not EpisodeItem episode)
            return;
        // The shown list may be filtered, so the episode is mapped back to its index in the full
        // _episodes list, matching by id and URL first and then by reference.
        var idx = _episodes.FindIndex(x => x.Id == episode.Id && x.PlayUrl == episode.PlayUrl);
        if (idx < 0)
            idx = _episodes.IndexOf(episode);
        if (idx >= 0)
            PlayEpisodeAt(idx);
    }

    /// <summary>
    /// protectLive keeps the current live guard level; without it, starting a live item resets the
    /// level to 0.
    /// </summary>
    private async void Play(string url, string title, string? plot, CatalogKind kind, CatalogItem? source = null, EpisodeItem? episode = null, bool protectLive = false)
    {
        if (_libVlc == null || _mediaPlayer == null)
            return;

        var playUrl = ResolvePlayUrl(url, kind, source, episode);
        if (string.IsNullOrWhiteSpace(playUrl))
            return;

        if (source != null)
            _nowItem = source;
        if (kind == CatalogKind.Live && !protectLive)
            _liveGuardLevel = 0;
        _playingKind = kind;
        // Episode state survives only while series content plays, which keeps episode navigation
        // and the favourite button tied to that series.
        if (kind != CatalogKind.Series)
        {
            _episodes.Clear();
            _episodeIndex = -1;
            _seriesTitle = "";
            _seriesPlot = null;
        }

        _holdMediaLoading = true;
        // Each call takes a new session number; after every await, a mismatch means a newer Play
        // started and this call must stop without touching the player.
        _playSession++;
        var session = _playSession;
        _revealTimer.Stop();
        SetMediaLoading(true);
        if (!IsPipOpen)
            ShowVideoSurface();

        try
        {
            // Exceptions from stopping the previous media are ignored, so they never block the new
            // playback.
            _mediaPlayer.Stop();
        }
        catch
        {
            /* ignore */
        }

        await StopTimeshiftAsync().ConfigureAwait(true);
        if (session != _playSession)
            return;

        var local = File.Exists(playUrl);
        var timeshift = false;
        // Timeshift applies only to remote live streams with the guard on: it buffers the stream
        // for the caching delay and plays from a local path. The loading indicator reports buffer
        // progress only while this session is current.
        if (kind == CatalogKind.Live && protectLive && LiveGuard.IsOn(_liveGuardLevel) && !local)
        {
            _timeshiftCts = new CancellationTokenSource();
            var delay = TimeSpan.FromMilliseconds(LiveGuard.CachingMs(_liveGuardLevel));
            var ts = await LiveTimeshift.StartAsync(playUrl, delay,
                new Progress<float>(pct =>
                {
                    if (session == _playSession)
                        SetMediaLoading(true, pct);
                }),
                _timeshiftCts.Token).ConfigureAwait(true);
            if (session != _playSession)
            {
                // A buffer started for a superseded session is disposed here, because nothing else
                // holds a reference to it.
                if (ts != null)
                    await ts.DisposeAsync().ConfigureAwait(true);
                return;
            }

            if (ts != null)
            {
                _timeshift = ts;
                playUrl = ts.PlayPath;
                // The buffer path is played as a local file, which LiveGuard.Apply receives
                // through the local and timeshift flags.
                local = true;
                timeshift = true;
            }
        }

        if (session != _playSession)
            return;

        // The previous media is disposed only now, after the checks that could still abandon this
        // call.
        _currentMedia?.Dispose();
        _currentMedia = CreateMedia(playUrl);
        LiveGuard.Apply(_currentMedia, _liveGuardLevel, kind == CatalogKind.Live, local, timeshift);
        _mediaPlayer.Play(_currentMedia);
        _holdMediaLoading = false;

        NowPlaying.Text = title;
        if (FsNowPlaying != null)
            FsNowPlaying.Text = title;
        var previewMeta = DisplayMeta(plot);
        NowMeta.Text = previewMeta;
        NowMeta.Visibility = string.IsNullOrWhiteSpace(previewMeta) ? Visibility.Collapsed : Visibility.Visible;
        SetPlayPauseGlyph("\uE769");

        UpdateNowFavoriteButton();
        ResetSeekUi();
        UpdateTransportUi();
        SyncPipWindow();

        if (_fullscreen)
        {
            NeutralizeVlcOverlay();
            ShowFsHud();
        }
    }

    private void PlayPauseClicked(object sender, RoutedEventArgs e) =>
        TogglePlayPause();
}
