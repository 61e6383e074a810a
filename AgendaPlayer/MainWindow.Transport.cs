/*
 * Handles the player window's pointer and transport behaviour. It routes double clicks on the
 * video to fullscreen toggling through a chain of guards, and runs seek-bar scrubbing, skip and
 * episode stepping for VOD and series. It also keeps volume in step across the windowed,
 * fullscreen and PiP controls, cycles the live guard level, and drives the loading overlays from
 * LibVLC events. LibVLC callbacks are marshalled onto the UI thread with Dispatcher.BeginInvoke.
 * Those that touch loading state first capture _playSession and drop their work if a newer session
 * has started. The _scrubbing and _syncingVolume flags stop handlers from fighting each other: a
 * drag in progress controls the seek display, and mirrored volume updates do not recurse.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AgendaPlayer.Controls;
using AgendaPlayer.Models;
using AgendaPlayer.Services;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace AgendaPlayer;

public partial class MainWindow
{
    /// <summary>
    /// x and y are screen coordinates, since they go to WindowFromPoint and screen-space rectangle
    /// tests. The guards run in order, and the first one that matches returns without toggling.
    /// </summary>
    private void OnPlayerDoubleClick(int x, int y)
    {
        // A modal window (search picker, EPG) owns the screen while a playback
        // surface is suspended (PiP moved out of range).  Otherwise double
        // clicks sail straight past the dialog - and with no playing/paused
        // state they're the only way back to PiP - and flip fullscreen
        // underneath it.
        if (_overlaySuspendCount > 0 || IsPipOpen)
        {
            return;
        }

        if (SplashOverlay?.Visibility == Visibility.Visible)
        {
            return;
        }

        // Settings owns the window while open: a Mouse.DoubleClick landing on
        // whatever page is behind the form (or a ComboBox popup that has
        // already dismissed) flipped fullscreen and sent the background to
        // PiP - the "windowed video jumps the whole app" bug.
        if (SettingsPage is { Visibility: Visibility.Visible })
        {
            return;
        }

        if (IsPointOverHud(x, y))
        {
            return;
        }

        // In fullscreen, a double click anywhere on the shell, or on any window belonging to this
        // process, toggles back. The HUD was already excluded above, so its own buttons never exit
        // fullscreen.
        if (_fullscreen)
        {
            if (IsPointOverElement(WindowShell, x, y) || IsHitOurProcess(x, y))
            {
                ToggleFullscreen();
            }

            return;
        }

        // In windowed mode the point must lie over the video area, and the topmost window there
        // must be ours. A double click on another application's window that overlaps the stage is
        // then ignored.
        if (!IsPointOverVideoStage(x, y))
        {
            return;
        }

        if (!IsHitOurProcess(x, y))
        {
            return;
        }

        ToggleFullscreen();
    }

    /// <summary>
    /// Called once the first frame has played. A zero handle means the VLC child window was not
    /// found, and nothing is attached.
    /// </summary>
    private void AttachVideoMouseSink()
    {
        if (VideoView == null)
        {
            return;
        }

        var hwnd = VlcHwnd.Find(VideoView);
        if (hwnd != nint.Zero)
        {
            _videoMouse.Attach(hwnd);
        }
    }

    private bool IsPointOverVideoStage(int screenX, int screenY)
    {
        // Falls back to PlayerHost when VideoStage is hidden or has collapsed to a width of 1 or
        // less.
        FrameworkElement? stage = VideoStage is { IsVisible: true, ActualWidth: > 1 }
            ? VideoStage
            : PlayerHost;

        return IsPointOverElement(stage, screenX, screenY);
    }

    private bool IsPointOverHud(int screenX, int screenY)
    {
        var hud = _fsHudWindow;
        if (hud is not { IsVisible: true })
        {
            return false;
        }

        // Native hit test first: the point counts as HUD when the window under it is the HUD
        // window, one of its children, or has the HUD as its root ancestor (GA_ROOT). Before the
        // handle exists, or when the native test misses, the FsBar rectangle decides.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(hud).Handle;
        if (hwnd != nint.Zero)
        {
            var hit = WindowFromPoint(new NativePoint { X = screenX, Y = screenY });
            if (hit == hwnd || IsChild(hwnd, hit) || GetAncestor(hit, 2 /* GA_ROOT */) == hwnd)
            {
                return true;
            }
        }

        return FsBar != null && IsPointOverElement(FsBar, screenX, screenY);
    }

    private bool IsHitOurProcess(int screenX, int screenY)
    {
        // A zero result (no window at that point) counts as ours, so the double click is not
        // rejected for that reason alone.
        var hit = WindowFromPoint(new NativePoint { X = screenX, Y = screenY });
        if (hit == nint.Zero)
        {
            return true;
        }

        GetWindowThreadProcessId(hit, out var pid);
        return (int)pid == Environment.ProcessId;
    }

    private static bool IsPointOverElement(FrameworkElement? element, int screenX, int screenY)
    {
        if (element is not { IsVisible: true, ActualWidth: > 1, ActualHeight: > 1 })
        {
            return false;
        }

        try
        {
            // Both corners are converted and then ordered with Min and Max, so a mirroring
            // transform still yields a proper rectangle. The edges count as inside. PointToScreen
            // throws when the element has no presentation source; the catch turns that into false.
            var topLeft = element.PointToScreen(new Point(0, 0));
            var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            var left = Math.Min(topLeft.X, bottomRight.X);
            var right = Math.Max(topLeft.X, bottomRight.X);
            var top = Math.Min(topLeft.Y, bottomRight.Y);
            var bottom = Math.Max(topLeft.Y, bottomRight.Y);

            return screenX >= left && screenX <= right && screenY >= top && screenY <= bottom;
        }
        catch
        {
            return false;
        }
    }

    private static string DisplayMeta(string? plot)
    {
        // Blank text gives an empty string. Text that starts with "http" in any case, or contains
        // "://", is treated as a link and also hidden, so only prose reaches the metadata line.
        if (string.IsNullOrWhiteSpace(plot))
        {
            return "";
        }

        if (plot.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
            plot.Contains("://", StringComparison.Ordinal))
        {
            return "";
        }

        return plot;
    }

    private void SetPlayPauseGlyph(string glyph)
    {
        if (PlayPauseButton is not null)
        {
            // The windowed and fullscreen buttons always share one glyph, and PiP is then synced
            // to match.
            PlayPauseButton.Content = glyph;
        }

        if (FsPlayPauseButton is not null)
        {
            FsPlayPauseButton.Content = glyph;
        }

        SyncPipWindow();
    }

    private void RewindClicked(object sender, RoutedEventArgs e) => SeekBy(TimeSpan.FromSeconds(-10));

    private void ForwardClicked(object sender, RoutedEventArgs e) => SeekBy(TimeSpan.FromSeconds(10));

    private void PrevEpisodeClicked(object sender, RoutedEventArgs e) => PlayEpisodeAt(_episodeIndex - 1);

    private void NextEpisodeClicked(object sender, RoutedEventArgs e) => PlayEpisodeAt(_episodeIndex + 1);

    private void PlayEpisodeAt(int index)
    {
        // An out-of-range index is ignored, so Prev at the first episode or Next at the last one
        // does nothing.
        if (index < 0 || index >= _episodes.Count)
        {
            return;
        }

        _episodeIndex = index;
        var ep = _episodes[index];
        Play(ep.PlayUrl, $"{_seriesTitle} — {ep.Title}", _seriesPlot, CatalogKind.Series, _openSeries, ep);

        if (EpisodeList is not null)
        {
            // _suppressEpisode is true only while the list selection is set from code here, so
            // anything reacting to the selection can tell this apart from a user pick.
            _suppressEpisode = true;
            EpisodeList.SelectedItem = EpisodeList.Items.OfType<EpisodeItem>()
                .FirstOrDefault(x => x.Id == ep.Id);
            _suppressEpisode = false;
        }
    }

    private void SeekBy(TimeSpan delta)
    {
        if (!CanSeek)
        {
            return;
        }

        // A length of zero or less means the duration is unknown, and no skip happens. Example: at
        // 5 s in a 60 s file, a -10 s skip gives -5000 ms, which is clamped to 0.
        var len = _mediaPlayer!.Length;
        if (len <= 0)
        {
            return;
        }

        var target = Math.Clamp(_mediaPlayer.Time + (long)delta.TotalMilliseconds, 0, len);
        _mediaPlayer.Time = target;
        UpdateSeekDisplay(target, len);
    }

    /// <summary>
    /// VLC seek bar / skip buttons: VOD and series only.  Live is a continuous
    /// stream — the "length" VLC reports (or an invented duration) is a buffer
    /// window, not programme length, so dragging the thumb just yanks playback
    /// toward the end of that window instead of doing anything useful.
    /// </summary>
    private bool CanSeek => _mediaPlayer is not null
                            && _playingKind is CatalogKind.Movie or CatalogKind.Series;

    private void WireSeekSlider(Slider slider)
    {
        // handledEventsToo is true, so these handlers run even when the Slider's own thumb or
        // track handling has already marked an event handled.
        slider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(SeekStarted), true);
        slider.AddHandler(UIElement.PreviewMouseMoveEvent,
            new MouseEventHandler(SeekDragged), true);
        slider.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler(SeekEnded), true);
        slider.AddHandler(UIElement.LostMouseCaptureEvent,
            new MouseEventHandler(SeekCaptureLost), true);
    }

    private void SeekStarted(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider || !CanSeek)
        {
            return;
        }

        // _scrubbing is set before the thumb moves so that SeekChanged previews the clock.
        // Capturing the mouse keeps the drag alive outside the bar, and Handled stops the default
        // track paging.
        _scrubbing = true;
        JumpSliderToPointer(slider, e);
        slider.CaptureMouse();
        e.Handled = true;
    }

    private void SeekDragged(object sender, MouseEventArgs e)
    {
        // Moves only count while this slider holds capture with the left button down.
        if (!_scrubbing || e.LeftButton != MouseButtonState.Pressed
            || sender is not Slider slider || !slider.IsMouseCaptured)
        {
            return;
        }

        JumpSliderToPointer(slider, e);
    }

    /// <summary>
    /// WPF Slider's default track click only *pages* toward the click.  Jump the
    /// thumb to the pointer instead, so a bar click moves the progress indicator
    /// to that place on the bar.
    /// </summary>
    private static void JumpSliderToPointer(Slider slider, MouseEventArgs e)
    {
        var width = slider.ActualWidth;
        if (width <= 1)
        {
            return;
        }

        var x = e.GetPosition(slider).X;
        if (slider.FlowDirection == FlowDirection.RightToLeft)
        {
            x = width - x;
        }

        // Example: width 200, pointer at 50, range 0 to 1000 gives a fraction of 0.25 and a value
        // of 250. In right-to-left layout x is first mirrored to 150, which gives 750.
        var fraction = Math.Clamp(x / width, 0.0, 1.0);
        slider.Value = slider.Minimum + (fraction * (slider.Maximum - slider.Minimum));
    }

    private void SeekEnded(object sender, MouseButtonEventArgs e) =>
        FinishSeek(sender as Slider);

    private void SeekCaptureLost(object sender, MouseEventArgs e) =>
        FinishSeek(sender as Slider);

    private void FinishSeek(Slider? slider)
    {
        if (!_scrubbing)
        {
            return;
        }

        // _scrubbing is cleared first because ReleaseMouseCapture below raises LostMouseCapture,
        // which calls back in here and must return early. Only this first call commits the seek.
        _scrubbing = false;
        if (_mediaPlayer is not null && CanSeek && _mediaPlayer.Length > 0 && slider is not null)
        {
            // Position is a 0 to 1 fraction, so a value of 250 out of a maximum of 1000 seeks to
            // 25% of the media.
            _mediaPlayer.Position = (float)(slider.Value / slider.Maximum);
        }

        if (slider?.IsMouseCaptured == true)
        {
            slider.ReleaseMouseCapture();
        }
    }

    private void SeekChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_scrubbing || _mediaPlayer is null || !CanSeek || sender is not Slider slider)
        {
            return;
        }

        var len = _mediaPlayer.Length;
        if (len <= 0)
        {
            return;
        }

        // Clock preview only, while dragging; the real seek waits for FinishSeek. Example: a value
        // of 500 of 1000 on a 120000 ms file shows 01:00.
        UpdateSeekDisplay((long)(e.NewValue / slider.Maximum * len), len);
    }

    private void MediaPlayerOnTimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
    {
        // Raised on a LibVLC thread. It is skipped during a drag so that playback time does not
        // pull the thumb back from under the pointer.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (_scrubbing || !CanSeek)
            {
                return;
            }

            UpdateSeekDisplay(e.Time, _mediaPlayer?.Length ?? 0);
        });
    }

    private void MediaPlayerOnEndReached(object? sender, EventArgs e)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            // Timeshift replay caught up to the pump: keep playing at the live
            // edge instead of stopping or advancing.
            if (_timeshift is { IsRunning: true } && _currentMedia is not null && _mediaPlayer is not null)
            {
                // During timeshift, reaching the end means replay has caught up with the
                // recording, so playback resumes at the live edge. Calls into VLC can throw if the
                // surface is already gone.
                try
                {
                    _mediaPlayer.SetPause(false);
                    if (!_mediaPlayer.IsPlaying)
                    {
                        _mediaPlayer.Play(_currentMedia);
                    }
                }
                catch
                {
                    // The VLC surface can already be gone; nothing to do.
                }

                SetPlayPauseGlyph("\uE769");
                return;
            }

            // Series playback advances automatically, but only when a next episode exists;
            // otherwise the play/pause glyph is set.
            if (_playingKind == CatalogKind.Series && _episodeIndex >= 0 && _episodeIndex + 1 < _episodes.Count)
            {
                PlayEpisodeAt(_episodeIndex + 1);
                return;
            }

            SetPlayPauseGlyph("\uE768");
        });
    }

    private void ResetSeekUi()
    {
        _scrubbing = false;
        SetSeekValue(SeekSlider, 0);
        SetSeekValue(FsSeekSlider, 0);
        SetClock(PositionText, "00:00");
        SetClock(DurationText, "00:00");
        SetClock(FsPositionText, "00:00");
        SetClock(FsDurationText, "00:00");
    }

    private void UpdateSeekDisplay(long timeMs, long lengthMs)
    {
        if (lengthMs > 0)
        {
            // The sliders use a 0 to 1000 scale: 30000 ms of 120000 ms gives 250. When the length
            // is unknown the sliders stay where they are, and the duration shows 00:00.
            SetSeekValue(SeekSlider, Math.Clamp(timeMs / (double)lengthMs * 1000.0, 0, 1000));
            SetSeekValue(FsSeekSlider, Math.Clamp(timeMs / (double)lengthMs * 1000.0, 0, 1000));
        }

        var posText = FormatClock(timeMs);
        var durText = FormatClock(lengthMs);
        SetClock(PositionText, posText);
        SetClock(DurationText, durText);
        SetClock(FsPositionText, posText);
        SetClock(FsDurationText, durText);
    }

    private static void SetSeekValue(Slider? slider, double value)
    {
        if (slider is not null)
        {
            slider.Value = value;
        }
    }

    private static void SetClock(TextBlock? block, string text)
    {
        if (block is not null)
        {
            block.Text = text;
        }
    }

    private void UpdateTransportUi()
    {
        // Seek bar and skip buttons appear only when CanSeek holds, so never for live channels.
        var showBar = CanSeek;
        SetVis(VodBar, showBar);
        SetVis(FsVodBar, showBar);
        SetVis(RewindButton, showBar);
        SetVis(ForwardButton, showBar);
        SetVis(FsRewindButton, showBar);
        SetVis(FsForwardButton, showBar);

        // Episode navigation belongs to series playback only.  Live/Vod icons
        // are suppressed to avoid a confusing series-like layout.
        var episodeNav = _episodes.Count > 1;
        SetEpisodeButton(PrevEpisodeButton, episodeNav, _episodeIndex > 0);
        SetEpisodeButton(NextEpisodeButton, episodeNav, _episodeIndex >= 0 && _episodeIndex < _episodes.Count - 1);
        SetEpisodeButton(FsPrevEpisodeButton, episodeNav, _episodeIndex > 0);
        SetEpisodeButton(FsNextEpisodeButton, episodeNav, _episodeIndex >= 0 && _episodeIndex < _episodes.Count - 1);

        // The live guard button needs a live item with media actually loaded, not the idle
        // failed-channel state.
        var showLiveExtras = _nowItem?.Kind == CatalogKind.Live && _currentMedia is not null;
        SetVis(LiveGuardButton, showLiveExtras);
        SetVis(FsLiveGuardButton, showLiveExtras);
        ApplyLiveGuardChrome();
        SyncPipWindow();
    }

    /// <summary>Rolling timeshift delay, lightest to heaviest.</summary>
    private void LiveGuardClicked(object sender, RoutedEventArgs e)
    {
        // The level wraps back to 0 after the last of LiveGuard.Count levels, and the button's
        // appearance updates even when nothing is playing.
        _liveGuardLevel = (_liveGuardLevel + 1) % LiveGuard.Count;
        ApplyLiveGuardChrome();

        // Only a live channel can carry the jitter guard, and only while it's
        // actually playing/paused - not while idle on the failed-channel panel.
        if (_nowItem?.Kind != CatalogKind.Live || _currentMedia is null)
        {
            return;
        }

        // The current live channel is restarted, with the guard turned on or off according to the
        // new level.
        Play(_nowItem.PlayUrl, NowPlaying.Text, _nowItem.Plot, CatalogKind.Live, _nowItem,
            protectLive: LiveGuard.IsOn(_liveGuardLevel));
    }

    private void ApplyLiveGuardChrome()
    {
        var look = LiveGuard.Chrome(_liveGuardLevel);
        var tip = LiveGuard.ToolTip(_liveGuardLevel);

        var color = new SolidColorBrush(look.Color);
        // One frozen brush is shared by both buttons; freezing makes it immutable and shareable.
        color.Freeze();

        PaintLiveGuard(LiveGuardButton, LiveGuardMark, look, color, tip);
        PaintLiveGuard(FsLiveGuardButton, FsLiveGuardMark, look, color, tip);
    }

    private static void PaintLiveGuard(Button? button, LiveGuardMark? mark,
        LiveGuardChrome look, Brush fill, string tip)
    {
        if (button is null)
        {
            return;
        }

        button.ToolTip = tip;
        button.Background = fill;
        mark?.Apply(look);
    }

    private static void SetVis(UIElement? element, bool visible)
    {
        if (element is not null)
        {
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static void SetEpisodeButton(Button? button, bool visible, bool enabled)
    {
        if (button is null)
        {
            return;
        }

        button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        button.IsEnabled = enabled;
    }

    private static string FormatClock(long milliseconds)
    {
        // Zero or negative gives "00:00". Under an hour the format is mm:ss, so 65000 ms gives
        // "01:05". From an hour up it is h:mm:ss, so 3723000 ms gives "1:02:03".
        if (milliseconds <= 0)
        {
            return "00:00";
        }

        var t = TimeSpan.FromMilliseconds(milliseconds);
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
    }

    private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Setting the other slider below raises this handler again; the flag makes that nested
        // call return at once.
        if (_syncingVolume)
        {
            return;
        }

        if (_mediaPlayer is not null)
        {
            // The player gets the volume truncated to an int. Only non-zero values are remembered,
            // so unmuting restores the last audible level.
            _mediaPlayer.Volume = (int)e.NewValue;
        }

        if (e.NewValue > 0)
        {
            _lastAudibleVolume = e.NewValue;
        }

        var text = $"{(int)e.NewValue}%";
        if (VolumeLabel is not null)
        {
            VolumeLabel.Text = text;
        }

        if (FsVolumeLabel is not null)
        {
            FsVolumeLabel.Text = text;
        }

        UpdateVolumeGlyphs(e.NewValue);

        _syncingVolume = true;
        if (!ReferenceEquals(sender, VolumeSlider) && VolumeSlider is not null)
        {
            VolumeSlider.Value = e.NewValue;
        }

        if (!ReferenceEquals(sender, FsVolumeSlider) && FsVolumeSlider is not null)
        {
            FsVolumeSlider.Value = e.NewValue;
        }

        _pip?.SetVolume(e.NewValue);
        _syncingVolume = false;
    }

    private void OnPipVolumeChanged(double volume)
    {
        // PiP changes go through the main slider so that the same handler updates the player,
        // labels, glyphs and fullscreen slider.
        if (VolumeSlider is not null)
        {
            VolumeSlider.Value = volume;
        }
    }

    private void VolumeMuteClicked(object sender, RoutedEventArgs e) => ToggleMute();

    private void ToggleMute()
    {
        if (VolumeSlider is null)
        {
            return;
        }

        // Zero becomes the last audible level, and anything above zero becomes 0. Changing the
        // slider value carries the mute through the normal volume path.
        VolumeSlider.Value = VolumeSlider.Value > 0
            ? 0
            : _lastAudibleVolume;
    }

    private void UpdateVolumeGlyphs(double volume)
    {
        var icon = VolumeGlyph(volume);
        // At zero the tooltip offers unmute, otherwise mute.
        var tip = volume <= 0 ? Loc.T("Loc.Unmute") : Loc.T("Loc.Mute");

        if (VolumeMuteButton is not null)
        {
            VolumeMuteButton.Content = icon;
            VolumeMuteButton.ToolTip = tip;
        }

        if (FsVolumeMuteButton is not null)
        {
            FsVolumeMuteButton.Content = icon;
            FsVolumeMuteButton.ToolTip = tip;
        }
    }

    /// <summary>Segoe MDL2 — off, low, mid, high.</summary>
    internal static string VolumeGlyph(double volume) =>
        volume <= 0 ? "\uE74F"
        : volume < 34 ? "\uE992"
        : volume < 67 ? "\uE993"
        : "\uE994";

    private void MediaPlayerOnOpening(object? sender, EventArgs e)
    {
        // The session is captured on the LibVLC thread. A callback queued for media that has since
        // been replaced finds a different _playSession and does nothing.
        var session = _playSession;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (session != _playSession)
            {
                return;
            }

            SetMediaLoading(true);
        });
    }

    private void MediaPlayerOnBuffering(object? sender, MediaPlayerBufferingEventArgs e)
    {
        var session = _playSession;
        // The percentage is captured before dispatch. Buffering at 99.5% or above never turns the
        // overlay on, and it never turns it off either; hiding is left to the reveal timer.
        var percent = e.Cache;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (session != _playSession)
            {
                return;
            }

            if (percent < 99.5f)
            {
                SetMediaLoading(true, percent);
            }
        });
    }

    private void MediaPlayerOnPlaying(object? sender, EventArgs e)
    {
        var session = _playSession;
        _ = Dispatcher.BeginInvoke(() =>
        {
            // _holdMediaLoading keeps the overlay up even after playback starts.
            if (session != _playSession || _holdMediaLoading)
            {
                return;
            }

            ScheduleMediaReveal(session);
            SyncPipWindow();
            // First decoded frame - the VideoView's HwndHost child window
            // exists now, so we can hook its WNDPROC.
            AttachVideoMouseSink();
            if (_fullscreen)
            {
                NeutralizeVlcOverlay();
                ShowFsHud();
            }
        });
    }

    private void MediaPlayerOnPaused(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(SyncPipWindow);

    private void MediaPlayerOnError(object? sender, EventArgs e)
    {
        var session = _playSession;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (session != _playSession)
            {
                return;
            }

            // Stopping the reveal timer keeps a pending reveal from firing after the failure
            // dialog appears.
            _revealTimer.Stop();
            SetMediaLoading(false);
            AppDialog.Info(Loc.T("Loc.PlaybackFailed"), Loc.T("Loc.Playback"), this);
        });
    }

    private void ScheduleMediaReveal(int session)
    {
        _revealSession = session;
        // The overlay stays up at least 480 ms after _loadingShownAt, with the timer never shorter
        // than 80 ms. Example: shown 100 ms ago gives a 380 ms wait, and shown 600 ms ago gives a
        // -120 ms wait, so the timer uses 80 ms.
        var shown = DateTime.UtcNow - _loadingShownAt;
        var minHold = TimeSpan.FromMilliseconds(480);
        var wait = minHold - shown;

        _revealTimer.Stop();
        _revealTimer.Interval = wait > TimeSpan.FromMilliseconds(80)
            ? wait
            : TimeSpan.FromMilliseconds(80);
        _revealTimer.Start();
    }

    private void RevealMediaAfterPlay(object? sender, EventArgs e)
    {
        _revealTimer.Stop();
        // A newer session started after the reveal was scheduled, so its own overlay is left in
        // place.
        if (_revealSession != _playSession)
        {
            return;
        }

        SetMediaLoading(false);
    }

    private void SetMediaLoading(bool loading, float? percent = null)
    {
        // Re-queues itself on the UI thread when called from elsewhere, such as a LibVLC callback.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => SetMediaLoading(loading, percent));
            return;
        }

        ApplyMediaLoading(loading, percent);
    }

    /// <summary>Startup, import, and credential checks — not media opening.</summary>
    private void SetBusy(bool busy, string? message = null)
    {
        // The app-wide busy state is separate from media loading. A null message leaves the
        // previous text in place, and the bar is set to indeterminate only when busy turns on.
        _busy = busy;

        if (message != null && BusyText != null)
        {
            BusyText.Text = message;
        }

        if (BusyBar != null && busy)
        {
            BusyBar.IsIndeterminate = true;
        }

        UpdateBusyVisibility();
    }

    private void UpdateBusyVisibility()
    {
        // Nothing shows before the splash is done. The app busy overlay takes precedence, and
        // media loading shows only when the app is not busy.
        var showBusy = _splashDone && _busy;
        if (BusyOverlay != null)
        {
            BusyOverlay.Visibility = showBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        if (BusyBrand != null)
        {
            BusyBrand.IsAnimating = showBusy;
        }

        // PiP owns the playback monitor: a lingering Opening spinner from the
        // watching window used to sit on top of the tiny PiP square ("pip loop,
        // loads forever").  Suppress it while PiP is open — the HUD's pause
        // glyph is the only busy affordance a minimized player gets.
        var showMediaBusy = _splashDone && _mediaLoading && !_busy && _pip is null;
        if (MediaBusy != null)
        {
            MediaBusy.Visibility = showMediaBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MediaBusyBrand != null)
        {
            MediaBusyBrand.IsAnimating = showMediaBusy;
        }

        if (MediaBusyText != null)
        {
            MediaBusyText.Text = _mediaBusyText;
            // The status line collapses when its text is empty, even while the spinner shows.
            MediaBusyText.Visibility =
                showMediaBusy && _mediaBusyText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // PiP buttons are refreshed last, after the loading state they depend on has been updated.
        UpdatePipButtons();
    }
}
