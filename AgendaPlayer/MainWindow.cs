/*
 * Hosts the main player window: it loads the saved state, builds one LibVLC media player, and
 * wires the player's events, the timers, the seek sliders, the download manager and language
 * changes to this window. Native hooks are attached only once the window handle exists, and on
 * Loaded the splash is dropped and the last used playlist is loaded. The window draws its own
 * title bar, so maximize, drag-from-maximized and the confirmed close with its ordered teardown
 * are handled here. The side panel slides between category, item and episode panes, mirrored for
 * right-to-left languages. Each playlist load cancels the one before it through a shared token
 * source.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using AgendaPlayer.Controls;
using AgendaPlayer.Models;
using AgendaPlayer.Services;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace AgendaPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Order matters here: InitializeComponent must run before VolumeSlider is read, and _state
    /// must be loaded before the DownloadManager is given it.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _state = PlaylistStore.Load();
        _libVlc = new LibVLC();
        // The player starts at the slider's volume so the sound level and the control agree from
        // the first frame.
        _mediaPlayer = new LibVLCSharp.Shared.MediaPlayer(_libVlc) { Volume = (int)VolumeSlider.Value };
        _mediaPlayer.TimeChanged += MediaPlayerOnTimeChanged;
        _mediaPlayer.EndReached += MediaPlayerOnEndReached;
        _mediaPlayer.Opening += MediaPlayerOnOpening;
        _mediaPlayer.Buffering += MediaPlayerOnBuffering;
        _mediaPlayer.Playing += MediaPlayerOnPlaying;
        _mediaPlayer.Paused += MediaPlayerOnPaused;
        _mediaPlayer.EncounteredError += MediaPlayerOnError;
        VideoView.MediaPlayer = _mediaPlayer;
        // Mouse moves and double clicks over the video surface come back through these two
        // callbacks.
        _videoMouse = new VideoMouseSink(OnVideoSinkMoved, OnVideoDoubleClick);
        _revealTimer.Tick += RevealMediaAfterPlay;
        _hudTimer.Tick += (_, _) => HideFsBar();
        WireSeekSlider(SeekSlider);
        WireSeekSlider(FsSeekSlider);
        // The download manager works on the same _state object as this window and is handed the
        // Dispatcher; its Changed event is unsubscribed again when the window closes.
        _downloads = new DownloadManager(_state, Dispatcher);
        _downloads.Changed += OnDownloadChanged;
        Loc.Changed += (_, _) => ApplyLanguageUi();
        // Every message on the UI thread passes through FilterFullscreenKeys before WPF routes it;
        // the handler is removed in WindowClosing.
        ComponentDispatcher.ThreadFilterMessage += FilterFullscreenKeys;
        // The native handle exists only from SourceInitialized on, so the window procedure hook
        // and the mouse hook cannot be set up in the constructor.
        SourceInitialized += (_, _) =>
        {
            _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _hwndSource?.AddHook(WindowProc);
            _mouseHook = new MouseHook(OnPlayerDoubleClick);
            SyncMaximizeChrome();
        };
        // Picks the playlist whose Id matches LastPlaylistId, else the first saved one; with no
        // playlists at all, an empty catalog is shown.
        Loaded += (_, _) =>
        {
            SplashOverlay.Visibility = Visibility.Collapsed;
            _splashDone = true;
            ApplyLanguageUi();
            ShowIdleSurface();
            UpdateBusyVisibility();
            StartNetworkWatch();
            var last = _state.Playlists.FirstOrDefault(p => p.Id == _state.LastPlaylistId) ?? _state.Playlists.FirstOrDefault();
            // Not awaited; LoadPlaylistAsync catches its own failures and reports them in a
            // dialog.
            if (last != null)
                _ = LoadPlaylistAsync(last);
            else
                ApplyCatalog();
        };
    }

    /// <summary>
    /// A double click toggles maximize; a single press on a maximized window first restores it
    /// under the cursor so the drag can continue.
    /// </summary>
    private void TitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
            ToggleMaximized();
        else if (WindowState == WindowState.Maximized)
            StartDragFromMaximized();
        else
            DragMove();
    }

    private void MinimizeClicked(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeClicked(object sender, RoutedEventArgs e) => ToggleMaximized();

    /// <summary>
    /// When the network comes back, a live channel that was playing is started again, since its
    /// stream broke with the connection.
    /// </summary>
    private void StartNetworkWatch() => NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;

    private void StopNetworkWatch() => NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;

    /// <summary>
    /// The event may arrive off the UI thread, so the replay is queued on the Dispatcher.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Only the return of the connection matters; losing it is ignored.
        if (!e.IsAvailable) return;
        Dispatcher.BeginInvoke(() =>
        {
            // Replays only when the current item is a live channel and media is loaded, keeping
            // the shown title and the current guard setting.
            if (_nowItem is { Kind: CatalogKind.Live } live && _currentMedia != null)
                Play(live.PlayUrl, NowPlaying.Text, live.Plot, CatalogKind.Live, live, protectLive: LiveGuard.IsOn(_liveGuardLevel));
        });
    }

    /// <summary>
    /// Ignored in fullscreen so the maximize toggle cannot change the window state underneath it.
    /// </summary>
    private void ToggleMaximized()
    {
        if (_fullscreen)
            return;

        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        SyncMaximizeChrome();
    }

    /// <summary>
    /// Restored windows get a 6 px resize border and 16 px corners; maximized ones get 0 for both
    /// so nothing sits off screen. The button glyph is updated even in fullscreen.
    /// </summary>
    private void SyncMaximizeChrome()
    {
        if (MaximizeButton != null)
            MaximizeButton.Content = WindowState == WindowState.Maximized ? "❐" : "☐";

        if (_fullscreen)
            return;

        var restored = WindowState != WindowState.Maximized;
        ApplyShellCorners(restored);

        var chrome = WindowChrome.GetWindowChrome(this);
        if (chrome != null)
        {
            chrome.ResizeBorderThickness = restored ? new Thickness(6) : new Thickness(0);
            chrome.CornerRadius = restored ? new CornerRadius(16) : new CornerRadius(0);
        }
    }

    /// <summary>
    /// If the cursor position cannot be read, the window is simply restored in place.
    /// </summary>
    private void StartDragFromMaximized()
    {
        if (!GetCursorPos(out var cursor))
        {
            ToggleMaximized();
            return;
        }

        // anchorX is where along the width the cursor sat, clamped to 0.08..0.92 so it lands on
        // the restored bar; Math.Max(1, …) avoids dividing by zero. Example: cursor at 960 of 1920
        // gives 0.5, so an 800 wide window is placed 400 left of the cursor.
        var anchorX = Math.Clamp(Mouse.GetPosition(this).X / Math.Max(1, ActualWidth), 0.08, 0.92);
        var restored = RestoreBounds;
        WindowState = WindowState.Normal;
        Width = restored.Width;
        Height = restored.Height;

        // GetCursorPos reports device pixels, so they are divided by the DPI scale: at 150%, X
        // 1500 becomes 1000 units.
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = cursor.X / dpi.DpiScaleX - Width * anchorX;
        // The title bar sits 10 units above the cursor, but never above the top of the screen.
        Top = Math.Max(0, cursor.Y / dpi.DpiScaleY - 10);
        SyncMaximizeChrome();
        DragMove();
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Topmost is dropped and the fullscreen HUD hidden so the exit dialog can show above them; if
    /// the user stays, the HUD comes back and closing is cancelled.
    /// </summary>
    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var hadFullscreen = _fullscreen;
        if (hadFullscreen)
        {
            Topmost = false;
            HideFsHud();
        }

        SuspendFloatingOverlays();
        var exit = AppDialog.Confirm(Loc.T("Loc.ExitQuestion"), Loc.T("Loc.ConfirmExit"), Loc.T("Loc.Exit"), Loc.T("Loc.Stay"));
        ResumeFloatingOverlays();

        if (!exit)
        {
            if (hadFullscreen) ShowFsHud();
            e.Cancel = true;
            return;
        }

        // Teardown starts with hooks, timers and watchers so no callback runs while the objects
        // below are being disposed.
        _hwndSource?.RemoveHook(WindowProc);
        _hwndSource = null;
        _revealTimer.Stop();
        _hudTimer.Stop();
        StopNetworkWatch();
        _mouseHook?.Dispose();
        _mouseHook = null;
        _videoMouse.Dispose();
        _fsHudWindow?.Close();
        _fsHudWindow = null;
        ExitPip(false);
        ComponentDispatcher.ThreadFilterMessage -= FilterFullscreenKeys;
        if (FsHud != null) FsHud.IsOpen = false;
        _loadCts?.Cancel();
        StopPlayback();
        _downloads.Changed -= OnDownloadChanged;
        _downloads.Dispose();
        // Player events are detached before disposal so no late event touches the dismantled
        // window.
        if (_mediaPlayer != null)
        {
            _mediaPlayer.TimeChanged -= MediaPlayerOnTimeChanged;
            _mediaPlayer.EndReached -= MediaPlayerOnEndReached;
            _mediaPlayer.Opening -= MediaPlayerOnOpening;
            _mediaPlayer.Buffering -= MediaPlayerOnBuffering;
            _mediaPlayer.Playing -= MediaPlayerOnPlaying;
            _mediaPlayer.Paused -= MediaPlayerOnPaused;
            _mediaPlayer.EncounteredError -= MediaPlayerOnError;
        }
        // The view lets go of the player first, then the player is disposed before the LibVLC
        // instance it was created from.
        if (VideoView != null) VideoView.MediaPlayer = null;
        _mediaPlayer?.Dispose();
        _libVlc?.Dispose();
        _http.Dispose();
        // State is saved after downloads and playback have stopped.
        PlaylistStore.Save(_state);
        // Closing is blocked until this finishes; any failure is swallowed so exit still proceeds.
        try { App.LicenseGuard?.CloseAsync().GetAwaiter().GetResult(); } catch { }
    }

    /// <summary>
    /// F11 always toggles fullscreen; Escape closes settings first and only then leaves fullscreen;
    /// Space pauses and the arrows seek 10 seconds back or forward.
    /// </summary>
    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }

        if (SettingsPage is { Visibility: Visibility.Visible } && e.Key == Key.Escape)
        {
            HideSettingsPage();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _fullscreen)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }

        // Space and the arrows type and move the caret in either search box.
        var typing = SearchBox?.IsKeyboardFocusWithin == true || EpisodeSearchBox?.IsKeyboardFocusWithin == true;
        if (e.Key == Key.Space && !typing)
        {
            TogglePlayPause();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Left && !typing)
        {
            SeekBy(TimeSpan.FromSeconds(-10));
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Right && !typing)
        {
            SeekBy(TimeSpan.FromSeconds(10));
            e.Handled = true;
        }
    }
    private void SettingsClicked(object sender, RoutedEventArgs e)
    {
        if (SettingsPage is { Visibility: Visibility.Visible })
        {
            HideSettingsPage();
            return;
        }

        ShowSettingsPage();
    }

    /// <summary>
    /// Leaves fullscreen first, hides the video (Hidden keeps its layout size) while remembering
    /// whether it was shown, and blocks input to the main body before binding the page to the
    /// current state, playlist and session.
    /// </summary>
    private void ShowSettingsPage()
    {
        if (_fullscreen)
            ExitFullscreen();

        _settingsHadVideo = VideoView?.Visibility == Visibility.Visible;
        if (_settingsHadVideo && VideoView != null)
            VideoView.Visibility = Visibility.Hidden;

        if (MainBody != null)
            MainBody.IsHitTestVisible = false;

        SettingsPage.Bind(_state, _currentPlaylist, _catalog.Session);
        SettingsPage.Visibility = Visibility.Visible;
        AnimateSectionChrome(settingsOpen: true);
    }
    private void SettingsPageCloseRequested(object? sender, EventArgs e)
        => HideSettingsPage();
    /// <summary>
    /// Returns at once if settings are already closed, so Escape and the close button cannot run
    /// this twice.
    /// </summary>
    private async void HideSettingsPage()
    {
        if (SettingsPage is not { Visibility: Visibility.Visible })
            return;

        SettingsPage.Sleep();
        SettingsPage.Visibility = Visibility.Collapsed;
        AnimateSectionChrome(settingsOpen: false);

        if (MainBody != null)
            MainBody.IsHitTestVisible = true;

        // Settings may have deleted playlists, so downloads tied to them are pruned and the active
        // playlist is worked out again.
        _downloads.PruneMissingPlaylists();
        var lastId = _currentPlaylist?.Id;
        SyncPlaylistAfterSettings();

        // A different playlist is now loading, so the old video is not brought back.
        if (_currentPlaylist?.Id != lastId)
        {
            _settingsHadVideo = false;
            return;
        }

        if (_settingsHadVideo && _mediaPlayer != null && VideoView != null && _currentMedia != null)
        {
            // The view is laid out before rebinding so the native video surface has a real size to
            // attach to.
            VideoView.Visibility = Visibility.Visible;
            VideoView.UpdateLayout();
            await VlcHwnd.BindAsync(VideoView, _mediaPlayer, Dispatcher, true);
            NeutralizeVlcOverlay();
            AttachVideoMouseSink();
        }

        _settingsHadVideo = false;
    }

    /// <summary>
    /// Same pick rule as startup: LastPlaylistId, else the first one. No playlists left stops
    /// playback and shows an empty catalog; the same playlist as before is left untouched.
    /// </summary>
    private void SyncPlaylistAfterSettings()
    {
        var active = _state.Playlists.FirstOrDefault(p => p.Id == _state.LastPlaylistId)
                     ?? _state.Playlists.FirstOrDefault();
        if (active == null)
        {
            _currentPlaylist = null;
            _catalog = new LoadedCatalog();
            StopPlayback();
            ApplyCatalog();
            return;
        }

        if (active.Id != _currentPlaylist?.Id)
            _ = LoadPlaylistAsync(active);
    }
    /// <summary>
    /// Without a current playlist, falls back to the saved last one; if that is gone too, nothing
    /// happens.
    /// </summary>
    private void ReloadClicked(object sender, RoutedEventArgs e)
    {
        if (_currentPlaylist != null)
            _ = LoadPlaylistAsync(_currentPlaylist);
        else
        {
            var pid = _state.LastPlaylistId;
            var saved = _state.Playlists.FirstOrDefault(p => p.Id == pid);
            if (saved != null)
                _ = LoadPlaylistAsync(saved);
        }
    }

    /// <summary>
    /// Back steps one pane: episodes to items, otherwise items to categories.
    /// </summary>
    private void BackClicked(object sender, RoutedEventArgs e)
    {
        if (_episodesOpen)
        {
            ShowItemsPage();
            return;
        }

        ShowCategoriesPage();
    }

    /// <summary>
    /// Resets every browse flag and both search boxes so the category page starts clean.
    /// </summary>
    private void ShowCategoriesPage(bool instant = false)
    {
        _openCategory = null;
        _openSeries = null;
        _itemsOpen = false;
        _episodesOpen = false;
        if (BackButton != null) BackButton.Visibility = Visibility.Collapsed;
        if (SearchBox != null) SearchBox.Text = "";
        if (EpisodeSearchBox != null) EpisodeSearchBox.Text = "";
        if (SideTitle != null) SideTitle.Text = SectionTitle();
        RefreshCategories();
        SlideBrowse(SidePane.Categories, instant);
    }

    /// <summary>
    /// Live, and any other kind, falls through to the plain categories title.
    /// </summary>
    private string SectionTitle()
    {
        return _section switch
        {
            CatalogKind.Movie => Loc.T("Loc.MovieCategories"),
            CatalogKind.Series => Loc.T("Loc.SeriesCategories"),
            _ => Loc.T("Loc.Categories")
        };
    }

    private string SearchHintForSection()
    {
        return _section switch
        {
            CatalogKind.Movie => Loc.T("Loc.SearchMovies"),
            CatalogKind.Series => Loc.T("Loc.SearchSeries"),
            _ => Loc.T("Loc.SearchChannels")
        };
    }

    /// <summary>
    /// Runs on Loaded and on every language change; it rebuilds text and layout and then snaps the
    /// panes into place without animation, since the slide direction depends on the language.
    /// </summary>
    private void ApplyLanguageUi()
    {
        ApplyChromeLayout();

        if (SearchHint != null)
        {
            SearchHint.HorizontalAlignment = Loc.IsRtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            SearchHint.Text = SearchHintForSection();
        }

        if (EpisodeSearchHint != null)
            EpisodeSearchHint.HorizontalAlignment = Loc.IsRtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // On the categories page the section title is shown; inside the all-items or favorites
        // category the localized name replaces the stored one; other categories keep their own
        // name.
        if (!_itemsOpen && SideTitle != null)
            SideTitle.Text = SectionTitle();
        else if (SideTitle != null && _openCategory?.Id == "*")
            SideTitle.Text = Loc.T("Loc.All");
        else if (SideTitle != null && _openCategory?.Id == FavoritesCategoryId)
            SideTitle.Text = Loc.T("Loc.Favorite");

        // Idle texts are reset only while nothing is playing.
        if (_nowItem == null && IdleTitle != null)
        {
            IdleTitle.Text = Loc.T("Loc.StartWatching");
            IdleHint.Text = Loc.T("Loc.IdleHint");
        }

        UpdateTransportUi();
        ApplyLiveGuardChrome();
        UpdateNowFavoriteButton();
        SetFullscreenButton(_fullscreen);
        if (VolumeSlider != null)
            UpdateVolumeGlyphs(VolumeSlider.Value);

        RefreshCategories();
        if (_itemsOpen)
            RefreshItems();
        SlideBrowse(_episodesOpen ? SidePane.Episodes : _itemsOpen ? SidePane.Items : SidePane.Categories, instant: true);
    }

    /// <summary>
    /// The window itself stays left-to-right; only its parts are mirrored. Caption buttons and
    /// brand swap grid columns 0 and 2.
    /// </summary>
    private void ApplyChromeLayout()
    {
        FlowDirection = FlowDirection.LeftToRight;

        var rtl = Loc.IsRtl;
        if (CaptionBar != null)
        {
            CaptionBar.FlowDirection = Loc.Flow;
            Grid.SetColumn(CaptionBar, rtl ? 0 : 2);
            CaptionBar.HorizontalAlignment = rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        }

        if (TitleBrandBar != null)
        {
            Grid.SetColumn(TitleBrandBar, rtl ? 2 : 0);
            TitleBrandBar.HorizontalAlignment = rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        // MainBody uses the opposite flow of the language: RightToLeft for left-to-right languages
        // and LeftToRight for right-to-left ones.
        if (MainBody != null)
            MainBody.FlowDirection = rtl ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

        if (SidePanel != null)
            SidePanel.FlowDirection = Loc.Flow;

        if (SettingsPage != null)
            SettingsPage.FlowDirection = Loc.Flow;

        if (BackButton != null)
            BackButton.HorizontalAlignment = rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        // ScaleX -1 mirrors the back arrow for left-to-right languages.
        if (BackArrowScale != null)
            BackArrowScale.ScaleX = rtl ? 1 : -1;

        ApplySearchFieldLayout();
    }

    /// <summary>
    /// Field and hint use the same padding, 14 on one side and 36 on the other, swapped with
    /// direction, so the hint text lines up with typed text.
    /// </summary>
    private void ApplySearchFieldLayout()
    {
        var rtl = Loc.IsRtl;
        var flow = Loc.Flow;
        var hintAlign = rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var hintPad = rtl ? new Thickness(36, 0, 14, 0) : new Thickness(14, 0, 36, 0);
        var fieldPad = rtl ? new Thickness(36, 0, 14, 0) : new Thickness(14, 0, 36, 0);

        if (SearchBox != null)
        {
            SearchBox.FlowDirection = flow;
            SearchBox.Padding = fieldPad;
        }

        if (EpisodeSearchBox != null)
        {
            EpisodeSearchBox.FlowDirection = flow;
            EpisodeSearchBox.Padding = fieldPad;
        }

        if (SearchHint != null)
        {
            SearchHint.FlowDirection = flow;
            SearchHint.HorizontalAlignment = hintAlign;
            SearchHint.Margin = hintPad;
        }

        if (EpisodeSearchHint != null)
        {
            EpisodeSearchHint.FlowDirection = flow;
            EpisodeSearchHint.HorizontalAlignment = hintAlign;
            EpisodeSearchHint.Margin = hintPad;
        }
    }

    /// <summary>
    /// Returns from episodes to the item list already built; items are not refreshed.
    /// </summary>
    private void ShowItemsPage()
    {
        _episodesOpen = false;
        _openSeries = null;
        BackButton.Visibility = Visibility.Visible;
        if (_openCategory != null)
            SideTitle.Text = _openCategory.Name;
        if (SearchHint != null)
            SearchHint.Text = SearchHintForSection();
        SlideBrowse(SidePane.Items, instant: false);
    }

    /// <summary>
    /// Marks the items pane open and fills it for this category before sliding.
    /// </summary>
    private void OpenCategory(CategoryItem category)
    {
        _openCategory = category;
        _openSeries = null;
        _itemsOpen = true;
        _episodesOpen = false;
        BackButton.Visibility = Visibility.Visible;
        SideTitle.Text = category.Name;
        if (SearchHint != null)
            SearchHint.Text = SearchHintForSection();
        RefreshItems();
        // _suppressCategory marks the reset as programmatic; clearing the selection also lets the
        // same category be picked again later.
        _suppressCategory = true;
        CategoryList.SelectedIndex = -1;
        _suppressCategory = false;
        SlideBrowse(SidePane.Items, instant: false);
    }

    /// <summary>
    /// Keeps the panes aligned with the new width, without animation.
    /// </summary>
    private void BrowseViewportSizeChanged(object sender, SizeChangedEventArgs e)
        => SlideBrowse(_episodesOpen ? SidePane.Episodes : _itemsOpen ? SidePane.Items : SidePane.Categories, instant: true);

    /// <summary>
    /// 0 means the viewport has not been laid out yet.
    /// </summary>
    private double BrowseWidth()
        => BrowseViewport is { ActualWidth: > 1 } ? BrowseViewport.ActualWidth : 0;

    /// <summary>
    /// Returns before layout without touching the flags; otherwise _itemsOpen and _episodesOpen are
    /// derived from the pane so they always agree with what is shown.
    /// </summary>
    private void SlideBrowse(SidePane pane, bool instant)
    {
        var width = BrowseWidth();
        if (width <= 1 || CategorySlide == null || ItemSlide == null || EpisodeSlide == null)
            return;

        _itemsOpen = pane is SidePane.Items or SidePane.Episodes;
        _episodesOpen = pane == SidePane.Episodes;

        // Only the visible pane takes clicks, so off-screen pages cannot be hit.
        if (CategoryPage != null) CategoryPage.IsHitTestVisible = pane == SidePane.Categories;
        if (ItemPage != null) ItemPage.IsHitTestVisible = pane == SidePane.Items;
        if (EpisodePage != null) EpisodePage.IsHitTestVisible = pane == SidePane.Episodes;

        var rtl = Loc.IsRtl;
        // The visible pane sits at 0, earlier panes at forward*width and later ones at
        // -forward*width. Left-to-right with width 300 showing items: categories at -300, episodes
        // at +300.
        var forward = rtl ? 1 : -1;

        var categoryX = pane == SidePane.Categories ? 0 : forward * width;
        var itemX = pane == SidePane.Categories ? -forward * width
            : pane == SidePane.Items ? 0
            : forward * width;
        var episodeX = pane == SidePane.Episodes ? 0 : -forward * width;

        AnimateX(CategorySlide, categoryX, instant);
        AnimateX(ItemSlide, itemX, instant);
        AnimateX(EpisodeSlide, episodeX, instant);
    }

    /// <summary>
    /// Setting null first removes the running animation, which would otherwise override the local X
    /// value.
    /// </summary>
    private static void AnimateX(System.Windows.Media.TranslateTransform transform, double to, bool instant)
    {
        if (instant)
        {
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            transform.X = to;
            return;
        }

        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
            }
        };

        // SnapshotAndReplace starts from the current animated position, so an interrupted slide
        // turns back smoothly.
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation,
            System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Cancels any earlier load and records this playlist as last before fetching, so it is saved
    /// even if the load fails.
    /// </summary>
    private async Task LoadPlaylistAsync(SavedPlaylist playlist)
    {
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var cancel = _loadCts.Token;

        _currentPlaylist = playlist;
        _state.LastPlaylistId = playlist.Id;
        PlaylistStore.Save(_state);
        SetBusy(true, playlist.Kind == PlaylistKind.Xtream ? Loc.T("Loc.ConnectingXtream") : Loc.T("Loc.ReadingM3u"));

        try
        {
            LoadedCatalog catalog;
            if (playlist.Kind == PlaylistKind.Xtream)
            {
                var password = PlaylistStore.Unprotect(playlist.PasswordProtected);
                // The Xtream password is decrypted here, and the fetch runs on the thread pool so
                // the UI stays responsive.
                catalog = await Task.Run(() => new XtreamClient(_http).LoadAsync(playlist.Server, playlist.Username, password, cancel), cancel);
            }
            else
            {
                catalog = await Task.Run(() => M3uParser.LoadAsync(playlist.Server, _http, cancel), cancel);
            }

            // A newer load may have cancelled this one while the fetch completed; its result is
            // then dropped.
            cancel.ThrowIfCancellationRequested();

            if (catalog.Session is { } session)
            {
                // Expiry and status from the server session are copied onto the saved playlist and
                // stored.
                playlist.ExpiresAt = session.ExpiresAt;
                playlist.Status = session.Status;
                PlaylistStore.Save(_state);
            }

            _catalog = catalog;
            ApplyDownloadsToCatalog();
            // The flag makes SectionChanged ignore the programmatic switch back to the Live tab.
            _suppressSection = true;
            LiveTab.IsChecked = true;
            _section = CatalogKind.Live;
            ApplyCatalog();
            _suppressSection = false;
            MoveSectionThumb(true);
            if (IdleTitle != null)
            {
                IdleTitle.Text = Loc.T("Loc.ChooseChannel");
                IdleHint.Text = Loc.T("Loc.IdleHint");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures are shown in a dialog; cancellation stays silent.
            AppDialog.Info(ex.Message, Loc.T("Loc.LoadFailed"), this);
        }
        finally
        {
            // A load cancelled by a newer one leaves the busy screen to that load.
            if (_loadCts?.Token == cancel)
                SetBusy(false);
        }
    }

    /// <summary>
    /// The movie and series tabs appear only when they have entries. The thumb moves at Loaded
    /// priority because tab visibility has just changed and positions are not measured yet.
    /// </summary>
    private void ApplyCatalog()
    {
        MovieTab.Visibility = _catalog.Movies.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SeriesTab.Visibility = _catalog.Series.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowCategoriesPage(instant: true);
        Dispatcher.BeginInvoke(() => MoveSectionThumb(true), DispatcherPriority.Loaded);
    }

    private void SectionHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The tabs are slid away while settings show, so the thumb is left alone.
        if (SettingsPage is { Visibility: Visibility.Visible })
            return;

        MoveSectionThumb(true);
    }

    /// <summary>
    /// Falls back to 30 when the host is not measured. Opening with height 30: tabs move 0 to -30
    /// and the settings header 30 to 0 over 340 ms while the thumb fades out in 220 ms; closing
    /// reverses this.
    /// </summary>
    private void AnimateSectionChrome(bool settingsOpen)
    {
        var chromeHeight = SectionHost is { ActualHeight: > 1 } ? SectionHost.ActualHeight : 30;
        var duration = TimeSpan.FromMilliseconds(340);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

        if (SectionTabsMove != null)
        {
            SectionTabsMove.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = settingsOpen ? 0 : -chromeHeight,
                    To = settingsOpen ? -chromeHeight : 0,
                    Duration = duration,
                    EasingFunction = ease
                });
        }

        if (SectionSettingsMove != null)
        {
            SectionSettingsMove.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = settingsOpen ? chromeHeight : 0,
                    To = settingsOpen ? 0 : chromeHeight,
                    Duration = duration,
                    EasingFunction = ease
                });
        }

        if (SectionThumb != null)
        {
            SectionThumb.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation
                {
                    To = settingsOpen ? 0 : 1,
                    Duration = TimeSpan.FromMilliseconds(220)
                });
        }

        // The tabs take no clicks while they are hidden behind the settings header.
        if (SectionTabs != null)
            SectionTabs.IsHitTestVisible = !settingsOpen;
    }

    private void SectionChanged(object sender, RoutedEventArgs e)
    {
        // Skipped during programmatic changes, before the list exists, and while settings are
        // open.
        if (_suppressSection || ItemList == null || SettingsPage is { Visibility: Visibility.Visible })
            return;

        var selected = MovieTab.IsChecked == true ? CatalogKind.Movie
            : SeriesTab.IsChecked == true ? CatalogKind.Series
            : CatalogKind.Live;

        // Choosing the current section again only settles the thumb.
        if (selected == _section)
        {
            MoveSectionThumb(false);
            return;
        }

        // The content slides forward when the new section comes later in order than the current
        // one.
        var forward = SectionOrder(selected) > SectionOrder(_section);
        _section = selected;
        MoveSectionThumb(false);
        AnimateSectionContent(forward);
    }
}
