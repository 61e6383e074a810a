/*
 * Drives the main window's playback transport: seek bars, ten-second skips, episode stepping,
 * volume, the live-guard toggle and the loading overlays. Docked and fullscreen controls are kept
 * in step by writing each value to both sets. Media player callbacks are marshalled onto the
 * dispatcher, and most carry the `_playSession` value from when they fired so late events from
 * earlier media are dropped. `_scrubbing` stops player time ticks from overwriting the slider
 * while the user drags it. The player position is committed only when the drag ends.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Net.NetworkInformation;
using LibVLCSharp.Shared;
using AgendaPlayer.Controls;
using AgendaPlayer.Models;
using AgendaPlayer.Services;

namespace AgendaPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hit-tests the fullscreen HUD with a native window lookup first, then falls back to the
    /// screen bounds of `FsBar`. A hidden or absent HUD window returns false before the `FsBar`
    /// check is reached.
    /// </summary>
    bool IsPointOverHud(int screenX, int screenY)
    {
        if (_fsHudWindow is null || !_fsHudWindow.IsVisible) return false;
        nint hud = new WindowInteropHelper(_fsHudWindow).Handle;
        if (hud != IntPtr.Zero)
        {
            nint hit = WindowFromPoint(new NativePoint { X = screenX, Y = screenY });
            // Flag 2 (GA_ROOT) asks for the top-level window, so a hit on any nested child of the
            // HUD still counts.
            if (hit == hud || IsChild(hud, hit) || GetAncestor(hit, 2) == hud) return true;
        }
        return FsBar is not null && IsPointOverElement(FsBar, screenX, screenY);
    }

    bool IsHitOurProcess(int screenX, int screenY)
    {
        nint hit = WindowFromPoint(new NativePoint { X = screenX, Y = screenY });
        // A point with no window under it is treated as belonging to this process.
        if (hit == IntPtr.Zero) return true;
        GetWindowThreadProcessId(hit, out uint processId);
        return (int)processId == Environment.ProcessId;
    }

    /// <summary>
    /// Builds the element's screen rectangle from two mapped corners, with inclusive edges.
    /// Elements that are collapsed or 1 pixel or smaller are rejected.
    /// </summary>
    static bool IsPointOverElement(FrameworkElement? element, int screenX, int screenY)
    {
        if (element is null || !element.IsVisible || !(element.ActualWidth > 1) || !(element.ActualHeight > 1)) return false;
        try
        {
            var topLeft = element.PointToScreen(new Point(0, 0));
            var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            // Min/Max keep the rectangle well-formed when a flipped or right-to-left transform
            // maps the corners in reverse.
            double left = Math.Min(topLeft.X, bottomRight.X);
            double right = Math.Max(topLeft.X, bottomRight.X);
            double top = Math.Min(topLeft.Y, bottomRight.Y);
            double bottom = Math.Max(topLeft.Y, bottomRight.Y);
            return screenX >= left && screenX <= right && screenY >= top && screenY <= bottom;
        }
        catch { return false; }
    }

    /// <summary>
    /// Hides a plot that looks like a link: "http…" or anything containing "://" yields an empty
    /// string. Null or whitespace also yields empty.
    /// </summary>
    static string DisplayMeta(string? plot)
    {
        if (string.IsNullOrWhiteSpace(plot)) return "";
        if (plot.StartsWith("http", StringComparison.OrdinalIgnoreCase) || plot.Contains("://", StringComparison.Ordinal)) return "";
        return plot;
    }

    void SetPlayPauseGlyph(string glyph)
    {
        if (PlayPauseButton is not null) PlayPauseButton.Content = glyph;
        if (FsPlayPauseButton is not null) FsPlayPauseButton.Content = glyph;
        SyncPipWindow();
    }

    void RewindClicked(object? sender, RoutedEventArgs e) => SeekBy(TimeSpan.FromSeconds(-10));
    void ForwardClicked(object? sender, RoutedEventArgs e) => SeekBy(TimeSpan.FromSeconds(10));

    void PrevEpisodeClicked(object? sender, RoutedEventArgs e) => PlayEpisodeAt(_episodeIndex - 1);
    void NextEpisodeClicked(object? sender, RoutedEventArgs e) => PlayEpisodeAt(_episodeIndex + 1);

    /// <summary>
    /// Indices outside the list are ignored, so "previous" on the first episode and "next" on the
    /// last do nothing. The index is stored before `Play` so later UI updates see the new episode.
    /// </summary>
    void PlayEpisodeAt(int index)
    {
        if (index < 0 || index >= _episodes.Count) return;
        _episodeIndex = index;
        var episode = _episodes[index];
        Play(episode.PlayUrl, _seriesTitle + " — " + episode.Title, _seriesPlot, CatalogKind.Series, _openSeries, episode, false);
        if (EpisodeList is not null)
        {
            // The flag is raised only while the list selection is set from code, matching the list
            // to the episode that is playing.
            _suppressEpisode = true;
            EpisodeList.SelectedItem = EpisodeList.Items.OfType<EpisodeItem>().FirstOrDefault(x => x.Id == episode.Id);
            _suppressEpisode = false;
        }
    }

    /// <summary>
    /// Clamps the target into the media length and refreshes the display at once rather than
    /// waiting for the next time tick. Example: at 5,000 ms a −10 s skip gives −5,000, clamped to
    /// 0.
    /// </summary>
    void SeekBy(TimeSpan delta)
    {
        if (!CanSeek) return;
        long length = _mediaPlayer.Length;
        if (length <= 0) return;
        long target = Math.Clamp(_mediaPlayer.Time + (long)delta.TotalMilliseconds, 0L, length);
        _mediaPlayer.Time = target;
        UpdateSeekDisplay(target, length);
    }

    /// <summary>
    /// The `or` pattern binds inside `is`, so this reads as a non-null player AND a movie or
    /// series. Live items are never seekable.
    /// </summary>
    bool CanSeek => _mediaPlayer is not null && _playingKind is CatalogKind.Movie or CatalogKind.Series;

    /// <summary>
    /// Passing true makes the handlers fire even after the slider's own parts have marked the mouse
    /// events handled.
    /// </summary>
    void WireSeekSlider(Slider slider)
    {
        slider.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SeekStarted), true);
        slider.AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(SeekDragged), true);
        slider.AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(SeekEnded), true);
        slider.AddHandler(LostMouseCaptureEvent, new MouseEventHandler(SeekCaptureLost), true);
    }

    /// <summary>
    /// Moves the thumb straight to the click point and captures the mouse so dragging keeps working
    /// outside the slider. `Handled` stops the slider's default click stepping.
    /// </summary>
    void SeekStarted(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider || !CanSeek) return;
        _scrubbing = true;
        JumpSliderToPointer(slider, e);
        slider.CaptureMouse();
        e.Handled = true;
    }

    void SeekDragged(object? sender, MouseEventArgs e)
    {
        if (!_scrubbing || e.LeftButton != MouseButtonState.Pressed) return;
        if (sender is not Slider slider || !slider.IsMouseCaptured) return;
        JumpSliderToPointer(slider, e);
    }

    /// <summary>
    /// Maps the pointer to a value by its fraction of the width, mirrored for right-to-left.
    /// Example: width 200, x = 50, range 0–1000 gives ratio 0.25 and value 250.
    /// </summary>
    static void JumpSliderToPointer(Slider slider, MouseEventArgs e)
    {
        double width = slider.ActualWidth;
        if (width <= 1) return;
        double x = e.GetPosition(slider).X;
        if (slider.FlowDirection == FlowDirection.RightToLeft) x = width - x;
        double ratio = Math.Clamp(x / width, 0d, 1d);
        slider.Value = slider.Minimum + ratio * (slider.Maximum - slider.Minimum);
    }

    void SeekEnded(object? sender, MouseButtonEventArgs e) => FinishSeek(sender as Slider);
    void SeekCaptureLost(object? sender, MouseEventArgs e) => FinishSeek(sender as Slider);

    /// <summary>
    /// Reached from both mouse-up and lost capture. Releasing capture here raises
    /// `LostMouseCapture` again, but `_scrubbing` is already false, so the seek is committed once.
    /// Example: value 250 of maximum 1000 sets position 0.25.
    /// </summary>
    void FinishSeek(Slider? slider)
    {
        if (!_scrubbing) return;
        _scrubbing = false;
        if (_mediaPlayer is not null && CanSeek && _mediaPlayer.Length > 0 && slider is not null)
            _mediaPlayer.Position = (float)(slider.Value / slider.Maximum);
        if (slider?.IsMouseCaptured == true) slider.ReleaseMouseCapture();
    }

    /// <summary>
    /// During a drag, only the clocks follow the thumb; the player is not moved until `FinishSeek`.
    /// Example: 500 of 1000 on a 120,000 ms file shows "01:00".
    /// </summary>
    void SeekChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_scrubbing || _mediaPlayer is null || !CanSeek) return;
        if (sender is not Slider slider) return;
        long length = _mediaPlayer.Length;
        if (length <= 0) return;
        UpdateSeekDisplay((long)(e.NewValue / slider.Maximum * length), length);
    }

    /// <summary>
    /// LibVLC raises this off the UI thread. Ticks are ignored while scrubbing so they do not pull
    /// the thumb away from the pointer.
    /// </summary>
    void MediaPlayerOnTimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_scrubbing || !CanSeek) return;
            UpdateSeekDisplay(e.Time, _mediaPlayer?.Length ?? 0L);
        }));
    }

    /// <summary>
    /// When end is reached during a running timeshift, playback is resumed or restarted instead of
    /// ending. For a series with a next episode it auto-advances. Otherwise only the play/pause
    /// glyph is changed.
    /// </summary>
    void MediaPlayerOnEndReached(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_timeshift is { IsRunning: true } && _currentMedia is not null && _mediaPlayer is not null)
            {
                try
                {
                    _mediaPlayer.SetPause(false);
                    if (!_mediaPlayer.IsPlaying) _mediaPlayer.Play(_currentMedia);
                }
                catch { }
                SetPlayPauseGlyph("\uE769");
                return;
            }
            if (_playingKind == CatalogKind.Series && _episodeIndex >= 0 && _episodeIndex + 1 < _episodes.Count)
            {
                PlayEpisodeAt(_episodeIndex + 1);
                return;
            }
            SetPlayPauseGlyph("\uE768");
        }));
    }

    void ResetSeekUi()
    {
        _scrubbing = false;
        SetSeekValue(SeekSlider, 0);
        SetSeekValue(FsSeekSlider, 0);
        SetClock(PositionText, "00:00");
        SetClock(DurationText, "00:00");
        SetClock(FsPositionText, "00:00");
        SetClock(FsDurationText, "00:00");
    }

    /// <summary>
    /// The slider uses a 0–1000 scale. Example: 30,000 of 120,000 ms gives 250. With zero length
    /// the slider is left alone but the clocks still update.
    /// </summary>
    void UpdateSeekDisplay(long timeMs, long lengthMs)
    {
        if (lengthMs > 0)
        {
            SetSeekValue(SeekSlider, Math.Clamp((double)timeMs / lengthMs * 1000d, 0d, 1000d));
            SetSeekValue(FsSeekSlider, Math.Clamp((double)timeMs / lengthMs * 1000d, 0d, 1000d));
        }
        string position = FormatClock(timeMs);
        string duration = FormatClock(lengthMs);
        SetClock(PositionText, position);
        SetClock(DurationText, duration);
        SetClock(FsPositionText, position);
        SetClock(FsDurationText, duration);
    }

    static void SetSeekValue(Slider? slider, double value)
    {
        if (slider is not null) slider.Value = value;
    }

    static void SetClock(TextBlock? block, string text)
    {
        if (block is not null) block.Text = text;
    }

    /// <summary>
    /// Episode buttons appear only when there is more than one episode and are enabled per
    /// direction. Example: three episodes at index 2 gives previous enabled and next disabled. Live
    /// guard shows only for a live item with loaded media.
    /// </summary>
    void UpdateTransportUi()
    {
        bool seekable = CanSeek;
        SetVis(VodBar, seekable);
        SetVis(FsVodBar, seekable);
        SetVis(RewindButton, seekable);
        SetVis(ForwardButton, seekable);
        SetVis(FsRewindButton, seekable);
        SetVis(FsForwardButton, seekable);
        bool hasEpisodes = _episodes.Count > 1;
        SetEpisodeButton(PrevEpisodeButton, hasEpisodes, _episodeIndex > 0);
        SetEpisodeButton(NextEpisodeButton, hasEpisodes, _episodeIndex >= 0 && _episodeIndex < _episodes.Count - 1);
        SetEpisodeButton(FsPrevEpisodeButton, hasEpisodes, _episodeIndex > 0);
        SetEpisodeButton(FsNextEpisodeButton, hasEpisodes, _episodeIndex >= 0 && _episodeIndex < _episodes.Count - 1);
        bool live = _nowItem?.Kind == CatalogKind.Live && _currentMedia is not null;
        SetVis(LiveGuardButton, live);
        SetVis(FsLiveGuardButton, live);
        ApplyLiveGuardChrome();
        SyncPipWindow();
    }

    /// <summary>
    /// Cycles through the levels with wraparound. The level advances even when nothing live is
    /// playing. When a live item is loaded, it is replayed so the new setting takes effect.
    /// </summary>
    void LiveGuardClicked(object? sender, RoutedEventArgs e)
    {
        _liveGuardLevel = (_liveGuardLevel + 1) % LiveGuard.Count;
        ApplyLiveGuardChrome();
        if (_nowItem?.Kind != CatalogKind.Live || _currentMedia is null) return;
        Play(_nowItem.PlayUrl, NowPlaying.Text, _nowItem.Plot, CatalogKind.Live, _nowItem, null, LiveGuard.IsOn(_liveGuardLevel));
    }

    void ApplyLiveGuardChrome()
    {
        var look = LiveGuard.Chrome(_liveGuardLevel);
        string tip = LiveGuard.ToolTip(_liveGuardLevel);
        // Frozen so the one brush can be shared by both buttons.
        var fill = new System.Windows.Media.SolidColorBrush(look.Color);
        fill.Freeze();
        PaintLiveGuard(LiveGuardButton, LiveGuardMark, look, fill, tip);
        PaintLiveGuard(FsLiveGuardButton, FsLiveGuardMark, look, fill, tip);
    }

    static void PaintLiveGuard(Button? button, LiveGuardMark? mark, LiveGuardChrome look, System.Windows.Media.Brush fill, string tip)
    {
        if (button is null) return;
        button.ToolTip = tip;
        button.Background = fill;
        mark?.Apply(look);
    }

    static void SetVis(UIElement? element, bool visible)
    {
        if (element is not null) element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    static void SetEpisodeButton(Button? button, bool visible, bool enabled)
    {
        if (button is null) return;
        button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        button.IsEnabled = enabled;
    }

    /// <summary>
    /// Example: 65,000 ms gives "01:05" and 3,725,000 ms gives "1:02:05". Zero or negative gives
    /// "00:00".
    /// </summary>
    static string FormatClock(long milliseconds)
    {
        if (milliseconds <= 0) return "00:00";
        var span = TimeSpan.FromMilliseconds(milliseconds);
        return span.TotalHours >= 1 ? span.ToString("h\\:mm\\:ss") : span.ToString("mm\\:ss");
    }

    /// <summary>
    /// Setting the other slider's `Value` re-raises this handler. `_syncingVolume` makes that
    /// nested call return at once, so each change is applied a single time. The last non-zero level
    /// is kept for unmuting.
    /// </summary>
    void VolumeChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingVolume) return;
        if (_mediaPlayer is not null) _mediaPlayer.Volume = (int)e.NewValue;
        if (e.NewValue > 0) _lastAudibleVolume = e.NewValue;
        string label = $"{(int)e.NewValue}%";
        if (VolumeLabel is not null) VolumeLabel.Text = label;
        if (FsVolumeLabel is not null) FsVolumeLabel.Text = label;
        UpdateVolumeGlyphs(e.NewValue);
        _syncingVolume = true;
        if (!ReferenceEquals(sender, VolumeSlider) && VolumeSlider is not null) VolumeSlider.Value = e.NewValue;
        if (!ReferenceEquals(sender, FsVolumeSlider) && FsVolumeSlider is not null) FsVolumeSlider.Value = e.NewValue;
        _pip?.SetVolume(e.NewValue);
        _syncingVolume = false;
    }

    /// <summary>
    /// Writing the main slider routes through `VolumeChanged`, which updates the player, the
    /// fullscreen slider and the PiP window.
    /// </summary>
    void OnPipVolumeChanged(double volume)
    {
        if (VolumeSlider is not null) VolumeSlider.Value = volume;
    }

    void VolumeMuteClicked(object? sender, RoutedEventArgs e) => ToggleMute();

    /// <summary>
    /// Toggles between 0 and the last audible level. Both paths go through the slider so every
    /// control stays in sync.
    /// </summary>
    void ToggleMute()
    {
        if (VolumeSlider is null) return;
        VolumeSlider.Value = VolumeSlider.Value > 0 ? 0 : _lastAudibleVolume;
    }

    void UpdateVolumeGlyphs(double volume)
    {
        string glyph = VolumeGlyph(volume);
        string tip = volume <= 0 ? Loc.T("Loc.Unmute") : Loc.T("Loc.Mute");
        if (VolumeMuteButton is not null)
        {
            VolumeMuteButton.Content = glyph;
            VolumeMuteButton.ToolTip = tip;
        }
        if (FsVolumeMuteButton is not null)
        {
            FsVolumeMuteButton.Content = glyph;
            FsVolumeMuteButton.ToolTip = tip;
        }
    }

    /// <summary>
    /// Bands: 0 or less, under 34, under 67, then the rest. A fractional value such as 33.5 falls
    /// in the second band.
    /// </summary>
    internal static string VolumeGlyph(double volume)
    {
        if (volume <= 0) return "\uE74F";
        if (volume < 34) return "\uE992";
        if (volume < 67) return "\uE993";
        return "\uE994";
    }

    void MediaPlayerOnOpening(object? sender, EventArgs e)
    {
        // The session is captured on the player thread before marshalling, so a queued event from
        // earlier media is discarded.
        int session = _playSession;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (session != _playSession) return;
            SetMediaLoading(true);
        }));
    }

    void MediaPlayerOnBuffering(object? sender, MediaPlayerBufferingEventArgs e)
    {
        int session = _playSession;
        float cache = e.Cache;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (session != _playSession) return;
            // Only progress below 99.5% is shown. Values at or above it leave the overlay as it
            // is; the reveal timer hides it.
            if (cache < 99.5f) SetMediaLoading(true, cache);
        }));
    }

    void MediaPlayerOnPlaying(object? sender, EventArgs e)
    {
        int session = _playSession;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // While `_holdMediaLoading` is set, playing does not end the loading state.
            if (session != _playSession || _holdMediaLoading) return;
            ScheduleMediaReveal(session);
            SyncPipWindow();
            AttachVideoMouseSink();
            if (_fullscreen)
            {
                NeutralizeVlcOverlay();
                ShowFsHud();
            }
        }));
    }

    void MediaPlayerOnPaused(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(SyncPipWindow));

    void MediaPlayerOnError(object? sender, EventArgs e)
    {
        int session = _playSession;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (session != _playSession) return;
            _revealTimer.Stop();
            SetMediaLoading(false);
            AppDialog.Info(Loc.T("Loc.PlaybackFailed"), Loc.T("Loc.Playback"), this);
        }));
    }

    /// <summary>
    /// Keeps the loading overlay up at least 480 ms from when it appeared, waiting at least 80 ms.
    /// Example: shown 300 ms ago gives 180 ms; shown 450 ms ago gives 30, raised to 80.
    /// </summary>
    void ScheduleMediaReveal(int session)
    {
        _revealSession = session;
        var shownFor = DateTime.UtcNow - _loadingShownAt;
        var remaining = TimeSpan.FromMilliseconds(480) - shownFor;
        _revealTimer.Stop();
        _revealTimer.Interval = remaining > TimeSpan.FromMilliseconds(80) ? remaining : TimeSpan.FromMilliseconds(80);
        _revealTimer.Start();
    }

    /// <summary>
    /// The session check drops a reveal that was scheduled for media that has since been replaced.
    /// </summary>
    void RevealMediaAfterPlay(object? sender, EventArgs e)
    {
        _revealTimer.Stop();
        if (_revealSession != _playSession) return;
        SetMediaLoading(false);
    }

    /// <summary>
    /// A null message keeps the previous busy text.
    /// </summary>
    void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        if (message is not null && BusyText is not null) BusyText.Text = message;
        if (BusyBar is not null && busy) BusyBar.IsIndeterminate = true;
        UpdateBusyVisibility();
    }

    /// <summary>
    /// Nothing is shown until the splash is done. The media overlay gives way to the busy overlay
    /// and is hidden while a PiP window exists. Its text shows only when non-empty.
    /// </summary>
    void UpdateBusyVisibility()
    {
        bool showBusy = _splashDone && _busy;
        if (BusyOverlay is not null) BusyOverlay.Visibility = showBusy ? Visibility.Visible : Visibility.Collapsed;
        if (BusyBrand is not null) BusyBrand.IsAnimating = showBusy;
        bool showMedia = _splashDone && _mediaLoading && !_busy && _pip is null;
        if (MediaBusy is not null) MediaBusy.Visibility = showMedia ? Visibility.Visible : Visibility.Collapsed;
        if (MediaBusyBrand is not null) MediaBusyBrand.IsAnimating = showMedia;
        if (MediaBusyText is not null)
        {
            MediaBusyText.Text = _mediaBusyText;
            MediaBusyText.Visibility = showMedia && _mediaBusyText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdatePipButtons();
    }
}
