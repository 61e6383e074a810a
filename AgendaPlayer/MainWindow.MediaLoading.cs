/*
 * Gives the main window animatable side-panel widths, ten-second seek and episode stepping, the
 * last stage of the section slide animation, the media loading overlay, and a way to move playback
 * into a picture-in-picture window. Seek and episode stepping go through SeekBy and PlayEpisodeAt,
 * both from the window's buttons and from the PiP window's events. Loading state is kept in fields
 * such as _mediaLoading, _holdMediaLoading and _mediaBusyText, which UpdateBusyVisibility then
 * shows. The native structs copy Win32 layouts for window sizing and monitor queries.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AgendaPlayer.Controls;
using AgendaPlayer.Models;
using AgendaPlayer.Services;

namespace AgendaPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Setting this property resizes SideColumn, so animating it animates the panel. Negative
    /// values are clamped to 0 because GridLength rejects negatives, which an easing overshoot
    /// could produce. Nothing happens while the column field is still null.
    /// </summary>
    public static readonly DependencyProperty AnimSideWidthProperty = DependencyProperty.Register(
        nameof(AnimSideWidth), typeof(double), typeof(MainWindow),
        new PropertyMetadata(400.0, (d, e) =>
        {
            if (d is not MainWindow w || w.SideColumn is null)
            {
                return;
            }
            w.SideColumn.Width = new GridLength(Math.Max(0, (double)e.NewValue));
        }));

    /// <summary>
    /// Works the same way as AnimSideWidth, but for the gap column SideGap.
    /// </summary>
    public static readonly DependencyProperty AnimGapWidthProperty = DependencyProperty.Register(
        nameof(AnimGapWidth), typeof(double), typeof(MainWindow),
        new PropertyMetadata(14.0, (d, e) =>
        {
            if (d is not MainWindow w || w.SideGap is null)
            {
                return;
            }
            w.SideGap.Width = new GridLength(Math.Max(0, (double)e.NewValue));
        }));

    /// <summary>
    /// -1 is the Win32 HWND_TOPMOST insert-after handle.
    /// </summary>
    private static readonly IntPtr HwndTopMost = new IntPtr(-1);

    /// <summary>
    /// The ten-second steps match the PiP window's rewind and forward handlers.
    /// </summary>
    private void SeekBackStep()
    {
        SeekBy(TimeSpan.FromSeconds(-10));
    }

    private void SeekForwardStep()
    {
        SeekBy(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// The index range is checked, if at all, in PlayEpisodeAt.
    /// </summary>
    private void StepToPreviousEpisode()
    {
        PlayEpisodeAt(_episodeIndex - 1);
    }

    private void StepToNextEpisode()
    {
        PlayEpisodeAt(_episodeIndex + 1);
    }

    private void FinishSectionSlide(int token, int dx, TimeSpan inTime, CubicEase ease)
    {
        // A newer slide has changed _sectionAnimToken since this one was scheduled, so this stale
        // completion must not replace that slide's page or animation.
        if (token != _sectionAnimToken)
        {
            return;
        }
        ShowCategoriesPage();
        // Passing null removes the running animations; otherwise they would keep overriding the
        // local values set next.
        BrowseViewport.BeginAnimation(UIElement.OpacityProperty, null);
        BrowseSlide.BeginAnimation(TranslateTransform.XProperty, null);
        BrowseViewport.Opacity = 0;
        // The incoming page starts offset by -dx and fades in. For example, dx = 60 starts it 60
        // pixels left, then it eases to 0.
        BrowseSlide.X = -dx;
        BrowseViewport.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, inTime)
        {
            EasingFunction = ease
        });
        BrowseSlide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, inTime)
        {
            EasingFunction = ease
        }, HandoffBehavior.SnapshotAndReplace);
    }

    private void ApplyMediaLoading(bool loading, float? percent)
    {
        // While _holdMediaLoading is set, only a stop request is ignored, so the overlay stays up.
        if (!loading && _holdMediaLoading)
        {
            return;
        }
        bool wasLoading = _mediaLoading;
        _mediaLoading = loading;
        if (loading)
        {
            // The timestamp is taken only on the change from not loading to loading.
            if (!wasLoading)
            {
                _loadingShownAt = DateTime.UtcNow;
            }
            // A null or negative percent, or one at 99.5 or above (which would format as "100%"),
            // shows guard text or nothing. A value of 42.4 shows "42%".
            if (!percent.HasValue || percent < 0f || percent >= 99.5f)
            {
                if (_nowItem?.Kind == CatalogKind.Live && LiveGuard.IsOn(_liveGuardLevel))
                {
                    _mediaBusyText = LiveGuard.LoadingText(_liveGuardLevel);
                }
                else
                {
                    _mediaBusyText = "";
                }
            }
            else
            {
                _mediaBusyText = $"{percent:0}%";
            }
            if (MediaBusyText != null)
            {
                // Numeric text is forced left-to-right so the "%" stays after the digits in
                // right-to-left languages.
                MediaBusyText.FlowDirection = percent >= 0f ? FlowDirection.LeftToRight : Loc.Flow;
            }
        }
        if (MediaBusyTitle != null)
        {
            // The title reads as stream protection only while loading a live item with the guard
            // on.
            MediaBusyTitle.Text = loading && _nowItem?.Kind == CatalogKind.Live && LiveGuard.IsOn(_liveGuardLevel)
                ? Loc.T("Loc.StreamProtect")
                : Loc.T("Loc.Loading");
        }
        if (MediaBusyBar != null)
        {
            // Known progress drives a determinate bar, clamped so that 120 shows as 100.
            if (loading && percent >= 0f)
            {
                MediaBusyBar.IsIndeterminate = false;
                MediaBusyBar.Value = Math.Clamp(percent.Value, 0f, 100f);
            }
            else
            {
                MediaBusyBar.IsIndeterminate = true;
            }
        }
        if (BusyBar != null && _busy)
        {
            BusyBar.IsIndeterminate = true;
        }
        UpdateBusyVisibility();
    }

    private async void OpenPip()
    {
        // The method is async void, so it simply returns when playback is missing or PiP is
        // already open.
        if (_mediaPlayer == null || IsPipOpen)
        {
            return;
        }
        if (VideoView == null || VideoView.Visibility != Visibility.Visible)
        {
            return;
        }
        if (_fullscreen)
        {
            ExitFullscreen();
        }
        if (VideoView == null)
        {
            return;
        }
        // The main view is detached and its window handle cleared so VLC stops drawing into the
        // main window before the PiP window takes the player.
        VideoView.MediaPlayer = null;
        _mediaPlayer.Hwnd = IntPtr.Zero;
        VideoView.Visibility = Visibility.Collapsed;
        ShowPipAway();
        _pip = new PipWindow();
        _pip.RestoreRequested += OnPipRestore;
        _pip.PlayPauseRequested += TogglePlayPause;
        _pip.VolumeChanged += OnPipVolumeChanged;
        _pip.MuteToggleRequested += ToggleMute;
        _pip.RewindRequested += () => SeekBy(TimeSpan.FromSeconds(-10.0));
        _pip.ForwardRequested += () => SeekBy(TimeSpan.FromSeconds(10.0));
        _pip.PrevRequested += () => PlayEpisodeAt(_episodeIndex - 1);
        _pip.NextRequested += () => PlayEpisodeAt(_episodeIndex + 1);
        // The window is shown and laid out before the player is attached to it.
        _pip.Show();
        _pip.UpdateLayout();
        await _pip.AttachAsync(_mediaPlayer);
        // The PiP volume falls back to 80 when there is no slider.
        _pip.SetVolume(VolumeSlider?.Value ?? 80.0);
        NeutralizeVlcOverlay();
        SyncPipWindow();
        UpdatePipButtons();
    }

    /// <summary>
    /// The field order must match Win32 MINMAXINFO, which WM_GETMINMAXINFO fills and reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public NativePoint Reserved;

        public NativePoint MaxSize;

        public NativePoint MaxPosition;

        public NativePoint MinTrackSize;

        public NativePoint MaxTrackSize;
    }

    /// <summary>
    /// Matches Win32 MONITORINFO. Size must hold the struct's byte size before GetMonitorInfo is
    /// called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;

        public NativeRect Monitor;

        public NativeRect Work;

        public int Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;

        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;
    }
}
