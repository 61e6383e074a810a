using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AgendaPlayer.Models;
using AgendaPlayer.Services;
using LibVLCSharp.Shared;
using WinForms = System.Windows.Forms;
using PipWindow = AgendaPlayer.Controls.PipWindow;
using Point = System.Windows.Point;

namespace AgendaPlayer;

public partial class MainWindow : Window
{
    private void RevealCategoriesPage(int token, int dx, TimeSpan inTime, CubicEase ease)
    {
        // A newer section animation has started since this one was scheduled; running it would
        // fight the newer one.
        if (token != _sectionAnimToken)
        {
            return;
        }
        ShowCategoriesPage(animate: true);
        // Clearing the running animations first lets the local values below take effect as the
        // start point.
        BrowseViewport.BeginAnimation(UIElement.OpacityProperty, null);
        BrowseSlide.BeginAnimation(TranslateTransform.XProperty, null);
        BrowseViewport.Opacity = 0.0;
        // Slides in from the left by dx, e.g. dx 40 starts at X = -40 and eases to 0.
        BrowseSlide.X = -dx;
        BrowseViewport.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1.0, inTime)
        {
            EasingFunction = ease
        });
        BrowseSlide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0.0, inTime)
        {
            EasingFunction = ease
        });
    }

    private static bool IsPlaylistFavorite(FavoriteEntry f, string pid, CatalogKind kind)
    {
        if (f.PlaylistId == pid)
        {
            return f.Kind == kind;
        }
        return false;
    }

    private static bool IsFavoriteItem(CatalogItem x, FavoriteEntry fav)
    {
        return x.Id == fav.ItemId;
    }

    private void ApplyMediaLoading(bool loading, float? percent)
    {
        // While loading is held, a request to stop loading is ignored; a request to start still
        // goes through.
        if (!loading && _holdMediaLoading)
        {
            return;
        }

        bool wasLoading = _mediaLoading;
        _mediaLoading = loading;
        if (loading)
        {
            // The start time is stamped only on the transition into loading, so repeated progress
            // updates keep the original time.
            if (!wasLoading)
                _loadingShownAt = DateTime.UtcNow;

            // Percent text is shown only for 0 to below 99.5, so a value that would round to 100%
            // never appears; otherwise stream-protection text for live items, else blank.
            if (percent is { } p && p >= 0f && p < 99.5f)
            {
                _mediaBusyText = $"{p:0}%";
            }
            else if (_nowItem?.Kind == CatalogKind.Live && LiveGuard.IsOn(_liveGuardLevel))
            {
                _mediaBusyText = LiveGuard.LoadingText(_liveGuardLevel);
            }
            else
            {
                _mediaBusyText = "";
            }

            if (MediaBusyText != null)
                MediaBusyText.FlowDirection = percent.HasValue && percent.Value >= 0f
                    ? FlowDirection.LeftToRight
                    : Loc.Flow;
        }

        if (MediaBusyTitle != null)
        {
            MediaBusyTitle.Text = loading && _nowItem?.Kind == CatalogKind.Live &&
                LiveGuard.IsOn(_liveGuardLevel)
                ? Loc.T("Loc.StreamProtect")
                : Loc.T("Loc.Loading");
        }

        if (MediaBusyBar != null)
        {
            if (loading && percent.HasValue && percent.Value >= 0f)
            {
                MediaBusyBar.IsIndeterminate = false;
                // Clamped so out-of-range progress cannot push the bar past its limits.
                MediaBusyBar.Value = Math.Clamp(percent.Value, 0f, 100f);
            }
            else
            {
                MediaBusyBar.IsIndeterminate = true;
            }
        }

        if (BusyBar != null && _busy)
            BusyBar.IsIndeterminate = true;

        UpdateBusyVisibility();
    }

    private async void EnterPip()
    {
        // Nothing to move when no player exists, PiP is already open, or the video view is hidden.
        if (_mediaPlayer == null || IsPipOpen || VideoView?.Visibility != Visibility.Visible)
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

        // Hand the player surface over to the PiP window.
        VideoView.MediaPlayer = null;
        // The surface is released from the embedded view before PiP attaches its own; both owning
        // the player at once would contend for the same output.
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
        _pip.Show();
        _pip.UpdateLayout();
        // Attach only after Show and UpdateLayout, so the PiP window has a realised handle and
        // size to render into.
        await _pip.AttachAsync(_mediaPlayer);

        // Volume is copied from the main slider, falling back to 80 when the slider is absent.
        _pip.SetVolume(VolumeSlider?.Value ?? 80.0);
        NeutralizeVlcOverlay();
        SyncPipWindow();
        UpdatePipButtons();
    }

    private struct MinMaxInfo
    {
        public NativePoint Reserved;

        public NativePoint MaxSize;

        public NativePoint MaxPosition;

        public NativePoint MinTrackSize;

        public NativePoint MaxTrackSize;
    }
    private struct MonitorInfo
    {
        public int Size;

        public NativeRect Monitor;

        public NativeRect Work;

        public int Flags;
    }
    private struct NativePoint
    {
        public int X;

        public int Y;
    }
    private struct NativeRect
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;
    }

    // Width of the side panel column.
    public static readonly DependencyProperty AnimSideWidthProperty =
        DependencyProperty.Register(
            "AnimSideWidth",
            typeof(double),
            typeof(MainWindow),
            new PropertyMetadata(400.0, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
                // Negative animated values are clamped to zero, since a grid column cannot have
                // negative width.
                if (d is MainWindow { SideColumn: not null } mainWindow)
                    mainWindow.SideColumn.Width = new GridLength(Math.Max(0.0, (double)e.NewValue));
            }));

    // The blank gap column between player and panel.
    public static readonly DependencyProperty AnimGapWidthProperty =
        DependencyProperty.Register(
            "AnimGapWidth",
            typeof(double),
            typeof(MainWindow),
            new PropertyMetadata(14.0, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
                if (d is MainWindow { SideGap: not null } mainWindow)
                    mainWindow.SideGap.Width = new GridLength(Math.Max(0.0, (double)e.NewValue));
            }));

    /// <summary>
    /// Value -1 is the native topmost z-order handle used for always-on-top placement.
    /// </summary>
    private static readonly IntPtr HwndTopMost = new(-1);

}
