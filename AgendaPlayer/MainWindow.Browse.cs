/*
 * Drives the browse view, where the current section (Live, Movie or Series) picks which catalog
 * lists feed the category list and the item list. Switching sections moves an animated thumb under
 * the tabs and slides the content. RefreshCategories rebuilds the categories with a favorites
 * entry on top, and selecting one leads to RefreshItems. RefreshItems filters by category or
 * favorites, then by search text, and stamps fresh favorite and download flags before rebinding.
 * Favorites live in _state.Favorites, keyed by playlist, kind, item id and optional episode id.
 * Each toggle saves that state and refreshes the categories and the now-playing button; download
 * events update flags and add or drop the favorite tied to a download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AgendaPlayer.Models;
using AgendaPlayer.Services;

namespace AgendaPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Maps a section to its tab position, so Movie gives 1 and Series gives 2; any other kind
    /// counts as Live at 0.
    /// </summary>
    static int SectionOrder(CatalogKind kind) => kind switch
    {
        CatalogKind.Live => 0,
        CatalogKind.Movie => 1,
        CatalogKind.Series => 2,
        _ => 0
    };

    void MoveSectionThumb(bool instant = false)
    {
        if (SectionThumb == null || SectionHost == null || SectionThumbMove == null) return;
        // A hidden Movie or Series tab falls back to LiveTab, so the thumb always sits under a
        // visible tab.
        var tab = _section switch
        {
            CatalogKind.Movie when MovieTab is { Visibility: Visibility.Visible } => MovieTab,
            CatalogKind.Series when SeriesTab is { Visibility: Visibility.Visible } => SeriesTab,
            _ => LiveTab
        };
        if (tab == null) return;
        // Before layout the tab has no measured width. The call is re-posted at Loaded priority so
        // it runs again after layout, and it keeps doing so until the tab is wider than 2.
        if (tab.ActualWidth < 2)
        {
            Dispatcher.BeginInvoke(new Action(() => MoveSectionThumb(instant)), DispatcherPriority.Loaded);
            return;
        }
        // The X offset is taken relative to SectionHost, the coordinate space the thumb's
        // TranslateTransform moves in.
        var pos = tab.TranslatePoint(new Point(0, 0), SectionHost);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var dur = instant ? TimeSpan.Zero : TimeSpan.FromMilliseconds(280);

        if (instant)
        {
            // Running animations are cleared first because an active WPF animation overrides
            // locally set values. Without this, the assignments below would not show.
            SectionThumb.BeginAnimation(WidthProperty, null);
            SectionThumbMove.BeginAnimation(TranslateTransform.XProperty, null);
            SectionThumb.Width = tab.ActualWidth;
            SectionThumbMove.X = pos.X;
            return;
        }

        // Neither animation has a From value, so each starts at the current animated value; a
        // switch in mid-flight carries on smoothly instead of jumping.
        SectionThumb.BeginAnimation(WidthProperty, new DoubleAnimation(tab.ActualWidth, dur)
        {
            EasingFunction = ease
        });
        SectionThumbMove.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(pos.X, dur) { EasingFunction = ease });
    }

    /// <summary>
    /// Fades the browse content out while sliding it by dx, which is -42 going forward and +42
    /// going back. FinishSectionSlide then receives the same token, ease and duration to bring the
    /// new content in.
    /// </summary>
    void AnimateSectionContent(bool forward)
    {
        if (BrowseViewport == null || BrowseSlide == null)
        { ShowCategoriesPage(true); return; }

        // Each call bumps the token, so a completion callback from an earlier, interrupted
        // transition can tell it is stale.
        var token = ++_sectionAnimToken;
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var outTime = TimeSpan.FromMilliseconds(170);
        var inTime = TimeSpan.FromMilliseconds(260);
        var dx = forward ? -42 : 42;

        // An unmeasured viewport gets no fade-out. Categories are shown at once and only the slide
        // from dx to 0 runs.
        if (BrowseViewport.ActualWidth < 8)
        {
            ShowCategoriesPage(true);
            // If ShowCategoriesPage started a newer transition, the token has moved on and this
            // one stops.
            if (token != _sectionAnimToken) return;
            BrowseViewport.BeginAnimation(OpacityProperty, null);
            BrowseSlide.BeginAnimation(TranslateTransform.XProperty, null);
            BrowseViewport.Opacity = 1;
            BrowseSlide.X = dx;
            BrowseSlide.BeginAnimation(
                TranslateTransform.XProperty,
                new DoubleAnimation(dx, 0, inTime) { EasingFunction = ease });
            return;
        }

        var fadeOut = new DoubleAnimation(0, outTime) { EasingFunction = ease };
        // The content swap happens only when the fade-out completes, and the token is passed along
        // so a superseded callback can be ignored.
        fadeOut.Completed += (_, _) => FinishSectionSlide(token, dx, inTime, ease);
        BrowseViewport.BeginAnimation(OpacityProperty, fadeOut);
        BrowseSlide.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(dx, outTime) { EasingFunction = ease });
    }

    void RefreshCategories()
    {
        if (CategoryList == null) return;
        var source = _section switch
        {
            CatalogKind.Movie => _catalog.MovieCategories,
            CatalogKind.Series => _catalog.SeriesCategories,
            _ => _catalog.LiveCategories
        };
        // The "*" category is copied with a localized name instead of renamed in place, so the
        // catalog's own object keeps its name.
        var list = source
            .Select(c => c.Id == "*"
                ? new CategoryItem { Id = c.Id, Name = Loc.T("Loc.All"), Kind = c.Kind, Count = c.Count }
                : c)
            .ToList();
        // The favorites pseudo-category always goes first. Its count covers the current playlist
        // and section only.
        list.Insert(0, new CategoryItem
        {
            Id = FavoritesCategoryId,
            Name = Loc.T("Loc.Favorite"),
            Kind = _section,
            Count = FavoriteCount(_section)
        });
        // Resetting ItemsSource and SelectedIndex raises selection changes; the flag makes
        // CategorySelected ignore them so no category opens on its own.
        _suppressCategory = true;
        CategoryList.ItemsSource = list;
        CategoryList.SelectedIndex = -1;
        _suppressCategory = false;
        if (EmptyCategories != null)
            EmptyCategories.Visibility = list.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    void CategorySelected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressCategory) return;
        if (CategoryList.SelectedItem is CategoryItem cat) OpenCategory(cat);
    }

    void SearchChanged(object sender, TextChangedEventArgs e) => RefreshItems();

    void RefreshItems()
    {
        if (ItemList == null || SearchBox == null) return;
        var all = _section switch
        {
            CatalogKind.Movie => _catalog.Movies,
            CatalogKind.Series => _catalog.Series,
            _ => _catalog.Live
        };
        // With no open category the id is "*", which matches every item in the section.
        var categoryId = (_openCategory?.Id ?? "*").Trim();
        var query = SearchBox.Text?.Trim() ?? "";
        if (SearchHint != null)
            SearchHint.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        List<CatalogItem> list;
        // The favorites view skips the category filter, but the search filter below still applies
        // to it.
        if (categoryId == FavoritesCategoryId)
        {
            list = FavoriteItems(_section);
        }
        else
        {
            // Category ids are compared trimmed and case-insensitively, and a null CategoryId
            // counts as empty.
            list = all.Where(x => categoryId == "*" ||
                                  string.Equals((x.CategoryId ?? "").Trim(), categoryId, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Search is a case-insensitive substring match on Name, applied after the category step.
        // For example, "news" matches "World News HD".
        if (query.Length > 0)
            list = list.Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var x in list)
        {
            // Favorite and download flags are recomputed on every refresh, because the items are
            // shared catalog objects and may carry stale flags from another playlist. An episode
            // favorite row takes its flag from its own episode entry.
            x.IsFavorite = string.IsNullOrEmpty(x.FavoriteEpisodeId)
                ? IsFavorite(x)
                : IsEpisodeFavorite(x.Id, x.FavoriteEpisodeId);
            // Download status is applied per playlist, so the same catalog item can show different
            // states under different playlists.
            if (_currentPlaylist != null) _downloads.ApplyTo(x, _currentPlaylist.Id);
        }

        // Setting null first drops the old binding before the new list is assigned. _suppressItem
        // is held so selection changes raised by rebinding can be ignored.
        _suppressItem = true;
        ItemList.ItemsSource = null;
        ItemList.ItemsSource = list;
        _suppressItem = false;
        if (EmptyItems != null)
            EmptyItems.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (EmptyItemsText != null)
            EmptyItemsText.Text = categoryId == FavoritesCategoryId
                ? Loc.T("Loc.EmptyFavorites")
                : Loc.T("Loc.EmptyItems");
    }
    /// <summary>
    /// Counts every favorite entry of the kind for the current playlist, episode entries included;
    /// with no playlist it returns 0.
    /// </summary>
    int FavoriteCount(CatalogKind kind)
    {
        var pid = _currentPlaylist?.Id;
        return pid == null ? 0 : _state.Favorites.Count(f => f.PlaylistId == pid && f.Kind == kind);
    }

    /// <summary>
    /// Only whole-item entries match (EpisodeId empty), so favoriting one episode never marks its
    /// series as a favorite.
    /// </summary>
    bool IsFavorite(CatalogItem item)
    {
        var pid = _currentPlaylist?.Id;
        if (pid == null) return false;
        return _state.Favorites.Any(f => f.PlaylistId == pid && f.Kind == item.Kind
                                         && f.ItemId == item.Id && string.IsNullOrEmpty(f.EpisodeId));
    }

    bool IsEpisodeFavorite(string seriesId, string episodeId)
    {
        var pid = _currentPlaylist?.Id;
        if (pid == null) return false;
        return _state.Favorites.Any(f => f.PlaylistId == pid && f.Kind == CatalogKind.Series
                                         && f.ItemId == seriesId && f.EpisodeId == episodeId);
    }

    /// <summary>
    /// Builds the favorites list in the order the entries were stored in _state.Favorites,
    /// returning an empty list when no playlist is loaded.
    /// </summary>
    List<CatalogItem> FavoriteItems(CatalogKind kind)
    {
        var pid = _currentPlaylist?.Id;
        if (pid == null) return new List<CatalogItem>();
        var source = kind switch
        {
            CatalogKind.Movie => _catalog.Movies,
            CatalogKind.Series => _catalog.Series,
            _ => _catalog.Live
        };
        var result = new List<CatalogItem>();
        foreach (var fav in _state.Favorites.Where(f => f.PlaylistId == pid && f.Kind == kind))
        {
            // The catalog copy, when present, supplies current logo, plot and category over the
            // values saved with the favorite.
            var inCatalog = source.FirstOrDefault(x => x.Id == fav.ItemId);
            // Each episode favorite becomes its own row object. It keeps the series Id and is told
            // apart by FavoriteEpisodeId, so a series can appear once as a whole and once per
            // favorited episode.
            if (!string.IsNullOrEmpty(fav.EpisodeId))
            {
                result.Add(new CatalogItem
                {
                    Id = fav.ItemId,
                    Name = fav.Name,
                    Logo = inCatalog?.Logo ?? fav.Logo,
                    PlayUrl = fav.PlayUrl,
                    Plot = inCatalog?.Plot ?? fav.Plot,
                    Kind = CatalogKind.Series,
                    IsSeries = true,
                    CategoryId = inCatalog?.CategoryId ?? fav.CategoryId,
                    FavoriteEpisodeId = fav.EpisodeId,
                    IsFavorite = true
                });
                continue;
            }
            // A whole-item favorite still in the catalog reuses the shared catalog object, so flag
            // changes reach every view of it.
            if (inCatalog != null) { inCatalog.IsFavorite = true; result.Add(inCatalog); continue; }
            // An item no longer in the catalog is rebuilt from the stored entry, so the favorite
            // stays listed and playable from its saved URL.
            result.Add(new CatalogItem
            {
                Id = fav.ItemId,
                Name = fav.Name,
                Logo = fav.Logo,
                PlayUrl = fav.PlayUrl,
                Plot = fav.Plot,
                Kind = fav.Kind,
                IsSeries = fav.IsSeries,
                CategoryId = fav.CategoryId,
                IsFavorite = true
            });
        }
        return result;
    }

    void FavoritePreviewDown(object sender, MouseButtonEventArgs e)
    {
        // These handlers run on preview mouse-down and mark the event handled, so pressing a row's
        // button does not also select or open the row.
        e.Handled = true;
        if (sender is Button { Tag: CatalogItem item }) ToggleFavorite(item);
    }

    void EpisodeFavoritePreviewDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { Tag: EpisodeItem ep }) ToggleEpisodeFavorite(ep);
    }

    void DownloadPreviewDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { Tag: CatalogItem item }) _ = ToggleDownloadAsync(item);
    }

    void EpisodeDownloadPreviewDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { Tag: EpisodeItem ep }) ToggleEpisodeDownload(ep);
    }

    void NowFavoriteClicked(object sender, RoutedEventArgs e)
    {
        // Las series abren episodios; el favorito aplica al episodio actual (no a la serie entera).
        if (_episodeIndex >= 0 && _episodeIndex < _episodes.Count && _openSeries != null)
        {
            ToggleEpisodeFavorite(_episodes[_episodeIndex]);
            return;
        }
        // With no episode playing from an open series, the toggle applies to the now-playing item.
        if (_nowItem != null) ToggleFavorite(_nowItem);
    }

    void ToggleFavorite(CatalogItem item)
    {
        // Without a playlist or an item id there is nothing to key an entry on, so the toggle does
        // nothing.
        if (_currentPlaylist == null || string.IsNullOrWhiteSpace(item.Id)) return;
        var pid = _currentPlaylist.Id;
        // An episode favorite row stands for its own episode entry, not for the whole series.
        var existing = _state.Favorites.FirstOrDefault(f =>
            f.PlaylistId == pid && f.Kind == item.Kind && f.ItemId == item.Id
            && (f.EpisodeId ?? "") == (item.FavoriteEpisodeId ?? ""));
        var adding = existing == null;
        if (existing != null)
        {
            var itemName = string.IsNullOrWhiteSpace(item.Name) ? Loc.T("Loc.ThisItem") : item.Name;
            // If the item has downloads, the confirmation warns they will be deleted too.
            // Cancelling returns before any state changes.
            var hasDl = HasDownloads(item);
            if (!AppDialog.Confirm(hasDl
                    ? Loc.T("Loc.RemoveFavDownload", itemName)
                    : Loc.T("Loc.RemoveFav", itemName),
                    Loc.T("Loc.ConfirmRemove"), Loc.T("Loc.Remove"), Loc.T("Loc.Cancel"), owner: this, dangerConfirm: true)) return;
            if (hasDl) DeleteDownloadsFor(item);
            _state.Favorites.Remove(existing);
        }
        else
        {
            _state.Favorites.Add(new FavoriteEntry
            {
                PlaylistId = pid,
                ItemId = item.Id,
                Kind = item.Kind,
                Name = item.Name,
                Logo = item.Logo,
                PlayUrl = item.PlayUrl,
                Plot = item.Plot,
                IsSeries = item.IsSeries,
                CategoryId = item.CategoryId
            });
        }
        // Flags on catalog, now-playing and listed objects are synced for the item's id and kind.
        SetFavoriteFlag(item.Id, item.Kind, adding);
        // State is saved after every change, then the favorites count in the category list is
        // refreshed.
        PlaylistStore.Save(_state);
        RefreshCategories();
        // The item list is rebuilt only while favorites are shown and no episode page is open;
        // other lists only need the flag set above.
        if (_openCategory?.Id == FavoritesCategoryId && !_episodesOpen) RefreshItems();
        UpdateNowFavoriteButton();
    }

    void ToggleEpisodeFavorite(EpisodeItem episode)
    {
        // Episode favorites are keyed under the open series, so without one nothing can be
        // recorded.
        if (_currentPlaylist == null || _openSeries == null || string.IsNullOrWhiteSpace(episode.Id)) return;
        var pid = _currentPlaylist.Id;
        var series = _openSeries;
        var existing = _state.Favorites.FirstOrDefault(f =>
            f.PlaylistId == pid && f.Kind == CatalogKind.Series && f.ItemId == series.Id
            && f.EpisodeId == episode.Id);
        var adding = existing == null;
        if (existing != null)
        {
            var epName = string.IsNullOrWhiteSpace(episode.Title) ? Loc.T("Loc.ThisEpisode") : episode.Title;
            if (!AppDialog.Confirm(Loc.T("Loc.RemoveFav", epName),
                    Loc.T("Loc.ConfirmRemove"), Loc.T("Loc.Remove"), Loc.T("Loc.Cancel"), owner: this, dangerConfirm: true)) return;
            _state.Favorites.Remove(existing);
        }
        else
        {
            // The stored name joins series and episode title, and that name labels the row in the
            // favorites list. The logo prefers the episode's own over the series logo.
            _state.Favorites.Add(new FavoriteEntry
            {
                PlaylistId = pid,
                ItemId = series.Id,
                Kind = CatalogKind.Series,
                Name = series.Name + " — " + episode.Title,
                Logo = episode.Logo ?? series.Logo,
                PlayUrl = episode.PlayUrl,
                Plot = series.Plot,
                IsSeries = true,
                CategoryId = series.CategoryId,
                EpisodeId = episode.Id,
                EpisodeTitle = episode.Title
            });
        }
        // The passed episode may be a separate object from the entries in _episodes, so both are
        // updated.
        episode.IsFavorite = adding;
        foreach (var e in _episodes.Where(x => x.Id == episode.Id)) e.IsFavorite = adding;  // refrescar el botón en la página del episodio
        PlaylistStore.Save(_state);
        RefreshCategories();
        if (_openCategory?.Id == FavoritesCategoryId && !_episodesOpen) RefreshItems();
        UpdateNowFavoriteButton();
    }

    void SetFavoriteFlag(string itemId, CatalogKind kind, bool favorite)
    {
        // The same item can exist as separate objects in the catalog, as the now-playing item and
        // as a listed row, so each place is updated.
        foreach (var x in CatalogOf(kind).Where(x => x.Id == itemId))
            x.IsFavorite = favorite;
        if (_nowItem != null && _nowItem.Id == itemId && _nowItem.Kind == kind)
            _nowItem.IsFavorite = favorite;
        if (ItemList?.ItemsSource is IEnumerable<CatalogItem> shown)
            foreach (var x in shown.Where(x => x.Id == itemId && x.Kind == kind))
                x.IsFavorite = favorite;
    }

    void OnDownloadChanged(DownloadRecord rec)
    {
        // Every download change re-stamps flags on movies, series, the now-playing item and the
        // shown list.
        ApplyDownloadsToCatalog();
        // Episode rows of the open series are refreshed only when the change belongs to that
        // series.
        if (_currentPlaylist != null && _openSeries != null && rec.SeriesId == _openSeries.Id)
        {
            foreach (var ep in _episodes)
                _downloads.ApplyTo(ep, _currentPlaylist.Id, _openSeries.Id);
            _downloads.ApplyTo(_openSeries, _currentPlaylist.Id);
        }
        // A completed download makes sure its item is a favorite. A cancelled or failed one
        // removes the automatic favorite if nothing else keeps it; other statuses only update
        // flags.
        if (rec.Status == DownloadStatus.Completed)
            EnsureFavoriteFromDownload(rec);
        else if (rec.Status is DownloadStatus.Cancelled or DownloadStatus.Failed)
            RemoveAutoFavoriteIfOrphan(rec);
    }

    void ApplyDownloadsToCatalog()
    {
        if (_currentPlaylist == null) return;
        var pid = _currentPlaylist.Id;
        // Live items are skipped, since ToggleDownloadAsync never downloads them.
        foreach (var item in _catalog.Movies) _downloads.ApplyTo(item, pid);
        foreach (var item in _catalog.Series) _downloads.ApplyTo(item, pid);
        if (_nowItem != null) _downloads.ApplyTo(_nowItem, pid);
        if (ItemList?.ItemsSource is IEnumerable<CatalogItem> shown)
        {
            foreach (var item in shown) _downloads.ApplyTo(item, pid);
        }
    }

    async Task ToggleDownloadAsync(CatalogItem item)
    {
        if (_currentPlaylist == null || item.Kind == CatalogKind.Live) return;
        // Movies, and series rows that carry their own PlayUrl (such as episode favorite rows),
        // are handled as single-file downloads.
        if (item.Kind == CatalogKind.Movie || !string.IsNullOrWhiteSpace(item.PlayUrl))
        {
            ToggleFileDownload(item);
            return;
        }
        // Whole-series downloads are offered only for Xtream playlists; other playlists get an
        // info dialog.
        if (_currentPlaylist.Kind != PlaylistKind.Xtream)
        {
            AppDialog.Info(Loc.T("Loc.SeriesNoDownload"), Loc.T("Loc.Download"), owner: this);
            return;
        }
        // A queued or running series download is cancelled as a whole after confirmation, and its
        // automatic favorite is dropped if no files remain.
        if (item.DownloadStatus is DownloadStatus.Queued or DownloadStatus.Downloading)
        {
            if (!AppDialog.Confirm(Loc.T("Loc.CancelDownloadQ", item.Name),
                    Loc.T("Loc.CancelDownload"), Loc.T("Loc.CancelDownload"), Loc.T("Loc.Keep"), owner: this, dangerConfirm: true)) return;
            _downloads.CancelSeries(_currentPlaylist.Id, item.Id);
            RemoveAutoFavoriteIfNoFiles(item);
            return;
        }
        if (item.DownloadStatus == DownloadStatus.Completed)
        {
            if (!AppDialog.Confirm(Loc.T("Loc.DeleteDownloadQ", item.Name),
                    Loc.T("Loc.DeleteDownload"), Loc.T("Loc.Delete"), Loc.T("Loc.Cancel"), owner: this, dangerConfirm: true)) return;
            // Playback of the item is stopped before its files are removed.
            StopIfPlaying(item);
            _downloads.CancelSeries(_currentPlaylist.Id, item.Id);
            RemoveFavorite(item, onlyFromDownload: false);
            return;
        }
        List<EpisodeItem> episodes;
        // SetBusy(false) runs in finally, so the busy overlay clears whether loading succeeds,
        // fails or returns early.
        try
        {
            SetBusy(true, Loc.T("Loc.PreparingEpisodes"));
            episodes = await LoadSeriesEpisodesAsync(item);
        }
        catch (Exception ex)
        {
            AppDialog.Info(ex.Message, Loc.T("Loc.LoadFailed"), owner: this);
            return;
        }
        finally { SetBusy(false); }
        if (episodes.Count == 0)
        {
            AppDialog.Info(Loc.T("Loc.NoEpisodesToDownload"), Loc.T("Loc.Download"), owner: this);
            return;
        }
        // Only episodes without a local file are queued. For example, 10 episodes with 7 already
        // downloaded gives 3 pending, and the prompt asks about 3.
        var pending = episodes
            .Where(ep => !_downloads.HasLocal(
                DownloadManager.EpisodeKey(_currentPlaylist.Id, item.Id, ep.Id)))
            .ToList();
        // When every episode is already local, the button offers to delete the whole series
        // instead.
        if (pending.Count == 0)
        {
            if (!AppDialog.Confirm(Loc.T("Loc.DeleteAllEpisodesQ", item.Name),
                    Loc.T("Loc.DeleteDownload"), Loc.T("Loc.Delete"), Loc.T("Loc.Cancel"), owner: this, dangerConfirm: true)) return;
            StopIfPlaying(item);
            _downloads.CancelSeries(_currentPlaylist.Id, item.Id);
            RemoveFavorite(item, onlyFromDownload: false);
            return;
        }
        if (!AppDialog.Confirm(Loc.T("Loc.DownloadSeriesQ", pending.Count, item.Name),
                Loc.T("Loc.DownloadSeries"), Loc.T("Loc.Download"), Loc.T("Loc.Cancel"), owner: this, dangerConfirm: true)) return;
        // The favorite is marked as coming from a download, so a later cancel or failure can
        // remove it again.
        EnsureFavorite(item, fromDownload: true);
        // The total episode count is passed with each pending episode.
        foreach (var ep in pending) EnqueueEpisode(item, ep, episodes.Count);
    }
}
