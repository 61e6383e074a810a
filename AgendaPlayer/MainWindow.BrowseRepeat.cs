/*
 * Drives the browse screen of the main window: switching between the live, movie and series
 * sections slides a pill marker under the chosen tab and fades and slides the list area, then
 * rebuilds the category and item lists from shared fields such as _section, _openCategory,
 * _catalog, _state and _currentPlaylist. RefreshItems is the single render path for the item list
 * and re-stamps favourite and download flags on each row it shows. Favourite toggles edit
 * _state.Favorites, save through PlaylistStore.Save and refresh the lists. Download buttons route
 * to ToggleDownloadAsync, and OnDownloadChanged feeds progress back into the catalog and
 * favourites.
 */
using AgendaPlayer.Models;
using AgendaPlayer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfMedia = System.Windows.Controls.MediaElement;
using WpfMediaState = System.Windows.Controls.MediaState;

namespace AgendaPlayer
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Gives each section a left-to-right position: Movie is 1, Series is 2, and Live or any
        /// other kind is 0, so two sections can be compared by order.
        /// </summary>
        private static int SectionOrder(CatalogKind kind) =>
            kind switch { CatalogKind.Movie => 1, CatalogKind.Series => 2, _ => 0 };

        /// <summary>
        /// Desliza a casa do marcador (thumb pill) até o tab de <see cref="_section"/>.
        /// Alinhada pelos próprios controles — não depende da ordem/contagem de colunas
        /// da grelha (que mudam quando o botão Series fica oculto).
        /// </summary>
        private void MoveSectionThumb(bool instant = false)
        {
            // Falls back to LiveTab when the section's own tab is missing or not visible, so the
            // marker never lands on a collapsed button; for example, Series selected while
            // SeriesTab is collapsed puts the marker under LiveTab.
            RadioButton? target = _section switch
            {
                CatalogKind.Movie when (MovieTab?.Visibility ?? Visibility.Collapsed) == Visibility.Visible => MovieTab,
                CatalogKind.Series when (SeriesTab?.Visibility ?? Visibility.Collapsed) == Visibility.Visible => SeriesTab,
                _ => LiveTab
            };
            // Returns quietly while any of the named XAML parts is still null, such as when this
            // runs before the template exists.
            if (target == null || SectionThumb == null || SectionHost == null || SectionThumbMove == null)
                return;
            // A width under 2 means the tab has not been measured yet; the call re-queues itself
            // at Loaded priority, after layout has run, and repeats until a real width is
            // available.
            if (target.ActualWidth < 2)
            {
                Dispatcher.BeginInvoke(new Action(() => MoveSectionThumb(instant)), DispatcherPriority.Loaded);
                return;
            }
            // Position of the tab's left edge inside SectionHost; only X is used because the
            // marker moves horizontally.
            Point pos = target.TranslatePoint(new Point(0, 0), SectionHost);
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            TimeSpan dur = instant ? TimeSpan.Zero : TimeSpan.FromMilliseconds(280);
            // Running animations are cleared first because an active animation keeps overriding
            // the local Width and X values set here.
            if (instant)
            {
                SectionThumb.BeginAnimation(WidthProperty, null);
                SectionThumbMove.BeginAnimation(TranslateTransform.XProperty, null);
                SectionThumb.Width = target.ActualWidth;
                SectionThumbMove.X = pos.X;
                return;
            }
            // SnapshotAndReplace starts from the value currently on screen, so a second tab click
            // during a slide redirects the marker from where it is instead of jumping.
            SectionThumb.BeginAnimation(
                WidthProperty,
                new DoubleAnimation(target.ActualWidth, dur) { EasingFunction = ease },
                HandoffBehavior.SnapshotAndReplace);
            SectionThumbMove.BeginAnimation(
                TranslateTransform.XProperty,
                new DoubleAnimation(pos.X, dur) { EasingFunction = ease },
                HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>Animação suave entre abas (subida / recolhida) sem piscar.</summary>
        private void AnimateSectionContent(bool forward)
        {
            // Without the viewport or its transform there is nothing to animate, so it goes
            // straight to ShowCategoriesPage.
            if (BrowseViewport == null || BrowseSlide == null)
            {
                ShowCategoriesPage(true);
                return;
            }

            // Each call bumps the token, and the fade-out handler compares against it so only the
            // newest switch repaints; clicking Movie then Series quickly gives tokens 1 and 2, and
            // the first handler returns without touching the lists.
            int token = ++_sectionAnimToken;
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            TimeSpan outTime = TimeSpan.FromMilliseconds(170);
            TimeSpan inTime = TimeSpan.FromMilliseconds(260);
            // Content moves to dx while fading out, then restarts from that same offset and eases
            // back to 0 while fading in; forward uses -42 px, backward +42 px.
            int dx = forward ? -42 : 42;

            // A viewport narrower than 8 px is not laid out, so the lists are rebuilt at once with
            // no animation.
            if (BrowseViewport.ActualWidth < 8)
            {
                RefreshCategories();
                ShowCategoriesPage(false);
                RefreshItems();
                return;
            }

            var fadeOut = new DoubleAnimation(0, outTime) { EasingFunction = ease };
            fadeOut.Completed += (_, _) =>
            {
                // A newer section switch has started since this fade-out began, so this handler
                // leaves the viewport to it.
                if (token != _sectionAnimToken)
                    return;
                // Lists are rebuilt while the viewport is fully transparent, so the content swap
                // itself is not seen.
                RefreshCategories();
                ShowCategoriesPage(false);
                RefreshItems();
                // Start values for the fade-in: the new animations run from zero opacity and the
                // dx offset to full opacity and 0.
                BrowseViewport.Opacity = 0;
                BrowseSlide.X = dx;
                BrowseViewport.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, inTime) { EasingFunction = ease });
                BrowseSlide.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, inTime) { EasingFunction = ease });
            };
            BrowseViewport.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            BrowseSlide.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(dx, outTime) { EasingFunction = ease });
        }

        private void RefreshCategories()
        {
            if (CategoryList == null) return;
            // Any section other than Movie or Series reads the live categories.
            List<CategoryItem> cats = _section switch
            {
                CatalogKind.Movie => _catalog.MovieCategories,
                CatalogKind.Series => _catalog.SeriesCategories,
                _ => _catalog.LiveCategories
            };
            // The catalog's "*" entry is copied with a localized name instead of being renamed in
            // place, so the shared catalog list keeps its original object untouched.
            var list = cats.Select(c => c.Id == "*"
                ? new CategoryItem { Id = c.Id, Name = Loc.T("Loc.All"), Kind = c.Kind, Count = c.Count }
                : c).ToList();
            // A synthetic Favourites entry is always placed first, with the number of favourites
            // for this section in the current playlist.
            list.Insert(0, new CategoryItem
            {
                Id = FavoritesCategoryId,
                Name = Loc.T("Loc.Favorite"),
                Kind = _section,
                Count = FavoriteCount(_section)
            });
            // While the flag is set, CategorySelected ignores the events raised by swapping
            // ItemsSource and clearing the selection, so a refresh never opens a category on its
            // own.
            _suppressCategory = true;
            CategoryList.ItemsSource = list;
            CategoryList.SelectedIndex = -1;
            _suppressCategory = false;
            if (EmptyCategories != null)
                EmptyCategories.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CategorySelected(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes caused by RefreshCategories; only a real pick opens a
            // category.
            if (_suppressCategory) return;
            if (CategoryList.SelectedItem is CategoryItem catSel)
                OpenCategory(catSel);
        }

        /// <summary>
        /// Every keystroke in the search box rebuilds the filtered list.
        /// </summary>
        private void SearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => RefreshItems();

        /// <summary>
        /// Função única que renderiza a Tela 2 a partir do estado: categoria atual
        /// (ou Favoritos) + busca. Sempre recalcula o que baixou/favoritou no momento,
        /// de modo que baixar perto da TV dentro de uma categoria aparece na hora —
        /// sem fechar a categoria. Reatribuir o ItemsSource garante repintura limpa.
        /// </summary>
        private void RefreshItems()
        {
            if (ItemList == null || SearchBox == null) return;
            List<CatalogItem> all = _section switch
            {
                CatalogKind.Movie => _catalog.Movies,
                CatalogKind.Series => _catalog.Series,
                _ => _catalog.Live
            };
            // No open category counts as "*", meaning all items; the id is trimmed so stray
            // whitespace still matches.
            string categoryId = (_openCategory?.Id ?? "*").Trim();
            string query = SearchBox.Text?.Trim() ?? "";
            // The hint shows only while the search box is empty or holds only whitespace.
            if (SearchHint != null)
                SearchHint.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;

            List<CatalogItem> filtered;
            // The favourites category takes FavoriteItems and skips the category filter; otherwise
            // items match the open category id after trimming and ignoring case, so " Action"
            // matches "action".
            if (categoryId == FavoritesCategoryId)
                filtered = FavoriteItems(_section);
            else
                filtered = all.Where(x =>
                categoryId == "*" || string.Equals((x.CategoryId ?? "").Trim(), categoryId, StringComparison.OrdinalIgnoreCase)).ToList();
            // Search narrows either list by a case-insensitive substring of the name; an empty
            // query keeps every item.
            if (query.Length > 0)
                filtered = filtered.Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

            // Flags are recomputed on each render, so favourites and downloads changed elsewhere
            // appear without reopening the category.
            foreach (CatalogItem it in filtered)
            {
                // An episode favourite row takes its flag from its own episode entry.
                it.IsFavorite = string.IsNullOrEmpty(it.FavoriteEpisodeId)
                    ? IsFavorite(it)
                    : IsEpisodeFavorite(it.Id, it.FavoriteEpisodeId);
                if (_currentPlaylist != null)
                    _downloads.ApplyTo(it, _currentPlaylist.Id);
            }

            // Clearing ItemsSource before assigning the new list makes every row regenerate;
            // _suppressItem is raised around the swap in the same way _suppressCategory guards the
            // category list.
            _suppressItem = true;
            ItemList.ItemsSource = null;
            ItemList.ItemsSource = filtered;
            _suppressItem = false;

            if (EmptyItems != null)
                EmptyItems.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty-list message depends on whether the Favourites category is open.
            if (EmptyItemsText != null)
                EmptyItemsText.Text = categoryId == FavoritesCategoryId
                    ? Loc.T("Loc.EmptyFavorites")
                    : Loc.T("Loc.EmptyItems");
        }

        /// <summary>
        /// Counts whole-title and single-episode favourites alike for the kind; with no playlist
        /// loaded the count is 0.
        /// </summary>
        private int FavoriteCount(CatalogKind kind)
        {
            string? pid = _currentPlaylist?.Id;
            if (pid == null) return 0;
            return _state.Favorites.Count(f => f.PlaylistId == pid && f.Kind == kind);
        }

        /// <summary>
        /// Only whole-title entries count here, because an entry with an EpisodeId marks one
        /// episode and not the series.
        /// </summary>
        private bool IsFavorite(CatalogItem item)
        {
            string? pid = _currentPlaylist?.Id;
            if (pid == null) return false;
            return _state.Favorites.Any(f => f.PlaylistId == pid && f.Kind == item.Kind
                && f.ItemId == item.Id && string.IsNullOrEmpty(f.EpisodeId));
        }

        /// <summary>
        /// An episode favourite is matched by the series id together with the episode id, within
        /// the current playlist.
        /// </summary>
        private bool IsEpisodeFavorite(string seriesId, string episodeId)
        {
            string? pid = _currentPlaylist?.Id;
            if (pid == null) return false;
            return _state.Favorites.Any(f => f.PlaylistId == pid && f.Kind == CatalogKind.Series
                && f.ItemId == seriesId && f.EpisodeId == episodeId);
        }

        /// <summary>Favoritos do tipo atual: membros resolvidos no catálogo + itens avulsos.</summary>
        private List<CatalogItem> FavoriteItems(CatalogKind kind)
        {
            // Rows come out in the order the entries were added to _state.Favorites.
            string? pid = _currentPlaylist?.Id;
            if (pid == null) return new List<CatalogItem>();
            List<CatalogItem> all = kind switch
            {
                CatalogKind.Movie => _catalog.Movies,
                CatalogKind.Series => _catalog.Series,
                _ => _catalog.Live
            };
            var result = new List<CatalogItem>();
            foreach (var fav in _state.Favorites.Where(f => f.PlaylistId == pid && f.Kind == kind))
            {
                // The entry is looked up in the current catalog so artwork, plot and category stay
                // current; hit is null when the title is no longer listed.
                var hit = all.FirstOrDefault(x => x.Id == fav.ItemId);
                // Each episode favourite becomes its own series-shaped row carrying
                // FavoriteEpisodeId, with the stored name and URL but catalog artwork when found;
                // a series with three favourited episodes yields three rows.
                if (!string.IsNullOrEmpty(fav.EpisodeId))
                {
                    result.Add(new CatalogItem
                    {
                        Id = fav.ItemId,
                        Name = fav.Name,
                        Logo = hit?.Logo ?? fav.Logo,
                        PlayUrl = fav.PlayUrl,
                        Plot = hit?.Plot ?? fav.Plot,
                        Kind = CatalogKind.Series,
                        IsSeries = true,
                        CategoryId = hit?.CategoryId ?? fav.CategoryId,
                        FavoriteEpisodeId = fav.EpisodeId,
                        IsFavorite = true
                    });
                }
                else if (hit != null)
                {
                    // The catalog instance itself is returned, so the flag set here is also seen
                    // in the normal category lists.
                    hit.IsFavorite = true;
                    result.Add(hit);
                }
                else
                {
                    // The title is gone from the catalog, so a row is rebuilt from the data saved
                    // in the entry and still appears under Favourites.
                    result.Add(new CatalogItem
                    {
                        Id = fav.ItemId, Name = fav.Name, Logo = fav.Logo, PlayUrl = fav.PlayUrl,
                        Plot = fav.Plot, Kind = fav.Kind, IsSeries = fav.IsSeries, CategoryId = fav.CategoryId,
                        IsFavorite = true
                    });
                }
            }
            return result;
        }

        private void FavoritePreviewDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled during the preview phase stops it from being routed on to
            // the row beneath the button.
            e.Handled = true;
            if (sender is Button b && b.Tag is CatalogItem it)
                ToggleFavorite(it);
        }

        private void EpisodeFavoritePreviewDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (sender is Button b && b.Tag is EpisodeItem ep)
                ToggleEpisodeFavorite(ep);
        }

        private void DownloadPreviewDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The returned task is discarded; ToggleDownloadAsync reports its own outcomes through
            // dialogs.
            if (sender is Button b && b.Tag is CatalogItem it)
                _ = ToggleDownloadAsync(it);
        }

        private void EpisodeDownloadPreviewDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (sender is Button b && b.Tag is EpisodeItem ep)
                ToggleEpisodeDownload(ep);
        }

        private void NowFavoriteClicked(object sender, RoutedEventArgs e)
        {
            // An episode counts as playing when _episodeIndex is inside _episodes and a series is
            // open; then that episode is toggled instead of the whole title.
            if (_episodeIndex >= 0 && _episodeIndex < _episodes.Count && _openSeries != null)
                ToggleEpisodeFavorite(_episodes[_episodeIndex]);
            else if (_nowItem != null)
                ToggleFavorite(_nowItem);
        }

        private void ToggleFavorite(CatalogItem item)
        {
            // Adding is immediate; removing asks first and, when the title has downloads, deletes
            // them too, so a favourite and its offline files go together.
            if (_currentPlaylist == null || string.IsNullOrWhiteSpace(item.Id)) return;
            string pid = _currentPlaylist.Id;
            // An episode favourite row stands for its own episode entry, not for the whole series.
            FavoriteEntry? fav = _state.Favorites.FirstOrDefault(f => f.PlaylistId == pid && f.Kind == item.Kind
                && f.ItemId == item.Id && (f.EpisodeId ?? "") == (item.FavoriteEpisodeId ?? ""));
            // nowFav is the state after the toggle: true when no entry existed yet.
            bool nowFav = fav == null;
            if (fav != null)
            {
                string unitName = string.IsNullOrWhiteSpace(item.Name) ? Loc.T("Loc.ThisItem") : item.Name;
                bool hasDl = HasDownloads(item);
                if (!AppDialog.Confirm(
                        hasDl ? Loc.T("Loc.RemoveFavDownload", unitName) : Loc.T("Loc.RemoveFav", unitName),
                        Loc.T("Loc.ConfirmRemove"), Loc.T("Loc.Remove"), Loc.T("Loc.Cancel"), this, true))
                    return;
                // Downloads are deleted before the entry is removed, and only after the user
                // confirmed.
                if (hasDl)
                    DeleteDownloadsFor(item);
                _state.Favorites.Remove(fav);
            }
            else
            {
                _state.Favorites.Add(new FavoriteEntry
                {
                    PlaylistId = pid, ItemId = item.Id, Kind = item.Kind, Name = item.Name,
                    Logo = item.Logo, PlayUrl = item.PlayUrl, Plot = item.Plot, IsSeries = item.IsSeries,
                    CategoryId = item.CategoryId
                });
            }
            // Every in-memory copy is updated, the state saved and the Favourites count refreshed;
            // the item list is rebuilt only while Favourites is the open category and
            // _episodesOpen is false.
            SetFavoriteFlag(item.Id, item.Kind, nowFav);
            PlaylistStore.Save(_state);
            RefreshCategories();
            if (_openCategory?.Id == FavoritesCategoryId && !_episodesOpen)
                RefreshItems();
            UpdateNowFavoriteButton();
        }

        private void ToggleEpisodeFavorite(EpisodeItem episode)
        {
            // Needs _openSeries because the entry is keyed by the series id plus the episode id.
            if (_currentPlaylist == null || _openSeries == null || string.IsNullOrWhiteSpace(episode.Id)) return;
            string pid = _currentPlaylist.Id;
            CatalogItem series = _openSeries;
            FavoriteEntry? fav = _state.Favorites.FirstOrDefault(f => f.PlaylistId == pid && f.Kind == CatalogKind.Series
                && f.ItemId == series.Id && f.EpisodeId == episode.Id);
            bool nowFav = fav == null;
            if (fav != null)
            {
                string epName = string.IsNullOrWhiteSpace(episode.Title) ? Loc.T("Loc.ThisEpisode") : episode.Title;
                // Removing an episode favourite confirms but leaves any downloads alone.
                if (!AppDialog.Confirm(Loc.T("Loc.RemoveFav", epName),
                        Loc.T("Loc.ConfirmRemove"), Loc.T("Loc.Remove"), Loc.T("Loc.Cancel"), this, true))
                    return;
                _state.Favorites.Remove(fav);
            }
            else
            {
                _state.Favorites.Add(new FavoriteEntry
                {
                    PlaylistId = pid,
                    ItemId = series.Id,
                    Kind = CatalogKind.Series,
                    Name = $"{series.Name} — {episode.Title}",
                    Logo = episode.Logo ?? series.Logo,
                    PlayUrl = episode.PlayUrl,
                    Plot = series.Plot,
                    IsSeries = true,
                    CategoryId = series.CategoryId,
                    EpisodeId = episode.Id,
                    EpisodeTitle = episode.Title
                });
            }
            episode.IsFavorite = nowFav;
            // The same episode id can appear more than once in _episodes; each copy is flagged so
            // every row agrees.
            foreach (EpisodeItem dup in _episodes.Where(x => x.Id == episode.Id))
                dup.IsFavorite = nowFav;
            PlaylistStore.Save(_state);
            RefreshCategories();
            if (_openCategory?.Id == FavoritesCategoryId && !_episodesOpen)
                RefreshItems();
            UpdateNowFavoriteButton();
        }

        private void SetFavoriteFlag(string itemId, CatalogKind kind, bool favorite)
        {
            // The catalog, the now-playing item and the rows on screen can be separate instances,
            // such as rebuilt favourite rows, so each one with a matching id and kind is updated.
            foreach (CatalogItem it in CatalogOf(kind).Where(x => x.Id == itemId))
                it.IsFavorite = favorite;
            if (_nowItem != null && _nowItem.Id == itemId && _nowItem.Kind == kind)
                _nowItem.IsFavorite = favorite;
            if (ItemList.ItemsSource is IEnumerable<CatalogItem> enumerable)
            {
                foreach (CatalogItem it in enumerable.Where(x => x.Id == itemId && x.Kind == kind))
                    it.IsFavorite = favorite;
            }
        }

        private void OnDownloadChanged(DownloadRecord rec)
        {
            // Runs for each reported change of a download record: catalog flags first, then, when
            // the record belongs to the open series, every episode row and the series itself.
            ApplyDownloadsToCatalog();
            if (_currentPlaylist != null && _openSeries != null && rec.SeriesId == _openSeries.Id)
            {
                foreach (EpisodeItem ep in _episodes)
                    _downloads.ApplyTo(ep, _currentPlaylist.Id, _openSeries.Id);
                _downloads.ApplyTo(_openSeries, _currentPlaylist.Id);
            }

            // Terminar um download deve por si favoritar o que ficou salvo.
            if (rec.Status == DownloadStatus.Completed)
                EnsureFavoriteFromDownload(rec);

            // Quando a procura de URL de um episódio termina e NÃO resultou em
            // download (p.ex. o episódio não existe no servidor → Failed), desfaz
            // o favorito automático criado pelo "Baixar série" — se não sobrou
            // nenhum download dessa série para manter.
            if (rec.Status is DownloadStatus.None or DownloadStatus.Failed)
                RemoveAutoFavoriteIfOrphan(rec);
        }

        /// <summary>
        /// Anexa o que o gerenciador de downloads já salvou no mapa de UI, para cobrir
        /// categorias/listas diferentes daquelas vistas quando o download foi iniciado.
        /// </summary>
        private void ApplyDownloadsToCatalog()
        {
            // Only movies and series are updated; live items are left untouched.
            if (_currentPlaylist == null) return;
            string pid = _currentPlaylist.Id;
            foreach (CatalogItem it in _catalog.Movies)
                _downloads.ApplyTo(it, pid);
            foreach (CatalogItem it in _catalog.Series)
                _downloads.ApplyTo(it, pid);
            if (_nowItem != null)
                _downloads.ApplyTo(_nowItem, pid);
            // Rows on screen can be instances outside the catalog, such as favourite rows, so they
            // are updated as well.
            if (ItemList.ItemsSource is IEnumerable<CatalogItem> enumerable)
            {
                foreach (CatalogItem it in enumerable)
                    _downloads.ApplyTo(it, pid);
            }
        }

        private async System.Threading.Tasks.Task ToggleDownloadAsync(CatalogItem item)
        {
            // Chooses among four paths: a single file, cancelling a series still in progress,
            // deleting a completed series, or loading episodes and queueing those not yet stored.
            if (_currentPlaylist == null || item.Kind == CatalogKind.None) return;
            // Filme (ou item com URL direta): download único com confirmação.
            if (item.Kind == CatalogKind.Movie || !string.IsNullOrWhiteSpace(item.PlayUrl))
            {
                // Any item with a direct URL takes the single-file path, even a series-kind row
                // such as an episode favourite.
                ToggleFileDownload(item);
                return;
            }
            // Arquivo M3U sem URL por episódio: não há como listar episódios offline.
            if (_currentPlaylist.Kind != PlaylistKind.Xtream)
            {
                AppDialog.Info(Loc.T("Loc.SeriesNoDownload"), Loc.T("Loc.Download"), this);
                return;
            }

            // Queued or Downloading on the series row means episodes are still pending, and
            // cancelling drops them through CancelSeries.
            bool inFlight = item.DownloadStatus is DownloadStatus.Queued
                or DownloadStatus.Downloading;
            if (inFlight)
            {
                if (!AppDialog.Confirm(Loc.T("Loc.CancelDownloadQ", item.Name),
                        Loc.T("Loc.CancelDownload"), Loc.T("Loc.CancelDownload"),
                        Loc.T("Loc.Keep"), this, true))
                    return;
                _downloads.CancelSeries(_currentPlaylist.Id, item.Id);
                // Episódios não chegaram a ser baixados → se nada sobrou, desfavorita.
                RemoveAutoFavoriteIfNoFiles(item);
                return;
            }
            if (item.DownloadStatus == DownloadStatus.Completed)
            {
                if (!AppDialog.Confirm(Loc.T("Loc.DeleteDownloadQ", item.Name),
                        Loc.T("Loc.DeleteDownload"), Loc.T("Loc.Delete"), Loc.T("Loc.Cancel"), this, true))
                    return;
                // Playback of the item is stopped before its files are removed.
                StopIfPlaying(item);
                _downloads.CancelSeries(_currentPlaylist.Id, item.Id);
                RemoveFavorite(item, false);
                return;
            }

            // Baixar série inteira: descobre os episódios (todas as temporadas).
            List<EpisodeItem> episodes;
            // The busy overlay is cleared in finally whether loading succeeds or throws; a failure
            // shows the exception message and queues nothing.
            try
            {
                SetBusy(true, Loc.T("Loc.PreparingEpisodes"));
                episodes = await LoadSeriesEpisodesAsync(item);
            }
            catch (Exception ex)
            {
                AppDialog.Info(ex.Message, Loc.T("Loc.LoadFailed"), this);
                return;
            }
            finally { SetBusy(false, null); }

            if (episodes.Count == 0)
            {
                AppDialog.Info(Loc.T("Loc.NoEpisodesToDownload"), Loc.T("Loc.Download"), this);
                return;
            }
            // Episodes already stored locally, keyed by playlist, series and episode id, are
            // skipped; 10 episodes with 7 on disk leave 3 to queue.
            List<EpisodeItem> missing = episodes.Where(ep =>
                !_downloads.HasLocal(DownloadManager.EpisodeKey(_currentPlaylist.Id, item.Id, ep.Id)))
                .ToList();
            // With every episode already stored, the same button acts as delete-all for the
            // series.
            if (missing.Count == 0)
            {
                if (!AppDialog.Confirm(Loc.T("Loc.DeleteAllEpisodesQ", item.Name),
                        Loc.T("Loc.DeleteDownload"), Loc.T("Loc.Delete"), Loc.T("Loc.Cancel"), this, true))
                    return;
                StopIfPlaying(item);
                _downloads.CancelSeries(_currentPlaylist.Id, item.Id);
                RemoveFavorite(item, false);
                return;
            }

            // The prompt shows how many episodes will be fetched, not the series total.
            if (!AppDialog.Confirm(Loc.T("Loc.DownloadSeriesQ", missing.Count, item.Name),
                    Loc.T("Loc.DownloadSeries"), Loc.T("Loc.Download"), Loc.T("Loc.Cancel"), this, true))
                return;

            // Pede o download da SÉRIE: garante o favorito da série (toda a casa procura por
            // ele). Episódios ficam "implícitos" — favoritá-los um a um seria poluir a lista.
            EnsureFavorite(item, true);
            // Each missing episode is queued with the series' full episode count; 3 missing out of
            // 10 each pass 10.
            foreach (EpisodeItem ep in missing)
                EnqueueEpisode(item, ep, episodes.Count);
        }
    }
}
