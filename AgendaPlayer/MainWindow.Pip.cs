/*
 * Moves video playback into a picture-in-picture window, replays the categories page slide-in, and
 * matches favorites against playlists and items. EnterPip detaches the player from the main
 * VideoView, routes the PiP window's events back to this window's playback commands, then awaits
 * attaching the player before syncing volume and buttons.
 */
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
        // A newer section animation changes _sectionAnimToken, so a stale callback returns without
        // touching the page.
        if (token != _sectionAnimToken)
        {
            return;
        }
        ShowCategoriesPage();
        // Clearing running animations with null lets the direct Opacity and X assignments below
        // act as start values.
        BrowseViewport.BeginAnimation(UIElement.OpacityProperty, null);
        BrowseSlide.BeginAnimation(TranslateTransform.XProperty, null);
        BrowseViewport.Opacity = 0.0;
        // The page starts offset by -dx, so with dx 40 it fades in while sliding from X -40 to 0.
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
        // A match needs both the playlist id and the kind to agree.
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

    private async void EnterPip()
    {
        // Nothing happens without a player, with PiP already open, or while the video is hidden.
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
        // The window is shown and laid out before AttachAsync hands it the player.
        _pip.Show();
        _pip.UpdateLayout();
        await _pip.AttachAsync(_mediaPlayer);

        // Falls back to a volume of 80 when VolumeSlider is null.
        _pip.SetVolume(VolumeSlider?.Value ?? 80.0);
        NeutralizeVlcOverlay();
        SyncPipWindow();
        UpdatePipButtons();
    }
}
