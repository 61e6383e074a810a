/*
 * Hosts a VideoView for a player that the main window hands over, and turns every button press
 * into a plain event, so this window holds no playback state of its own. The main window drives it
 * back through SetTitle, SetPlaying, SetVolume and Configure. AttachAsync binds the player to the
 * view and Detach unbinds it. The _settingVolume and _quiet flags keep those calls from echoing
 * back as events.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AgendaPlayer.Models;
using AgendaPlayer.Services;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace AgendaPlayer.Controls;

/// <summary>
/// The small always-on-top player. It owns a VideoView while open; its buttons only raise events,
/// and the main window does the playback work.
/// </summary>
public sealed class PipWindow : Window
{
    /// <summary>
    /// Filled by AttachAsync and emptied by Detach, which only sets its MediaPlayer to null and
    /// leaves the player itself to the main window.
    /// </summary>
    private readonly VideoView _view = new();
    private readonly TextBlock _title = new() { Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(8, 4, 8, 4), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Button _playPause, _rewind, _forward, _prev, _next;
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 100, Width = 90, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _controls;
    /// <summary>
    /// True only while SetVolume moves the slider, so the change is not reported back as
    /// VolumeChanged.
    /// </summary>
    private bool _settingVolume;
    /// <summary>
    /// Set once by whichever close path runs first, so RestoreRequested fires at most once and
    /// CloseQuietly never calls Close on a window that is already closing.
    /// </summary>
    private bool _quiet;

    public event Action? RestoreRequested;
    public event Action? PlayPauseRequested;
    public event Action<double>? VolumeChanged;
    public event Action? MuteToggleRequested;
    public event Action? RewindRequested;
    public event Action? ForwardRequested;
    public event Action? PrevRequested;
    public event Action? NextRequested;

    public PipWindow()
    {
        Title = "PiP";
        Width = 420;
        Height = 260;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.ToolWindow;
        Background = System.Windows.Media.Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Places the window in the bottom-right corner of the work area with a 24 px gap. With a
        // work area whose right edge is at 1920, Left is 1920 - 420 - 24 = 1476.
        Left = SystemParameters.WorkArea.Right - Width - 24;
        Top = SystemParameters.WorkArea.Bottom - Height - 24;

        // Builds one glyph button in the Segoe MDL2 Assets icon font whose click only raises the
        // given event.
        Button Make(string glyph, Action raise)
        {
            var b = new Button { Content = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Width = 32, Height = 28, Margin = new Thickness(2) };
            b.Click += (_, _) => raise();
            return b;
        }

        _prev = Make("\uE892", () => PrevRequested?.Invoke());
        _rewind = Make("\uED3C", () => RewindRequested?.Invoke());
        _playPause = Make("\uE768", () => PlayPauseRequested?.Invoke());
        _forward = Make("\uED3D", () => ForwardRequested?.Invoke());
        _next = Make("\uE893", () => NextRequested?.Invoke());
        var mute = Make("\uE767", () => MuteToggleRequested?.Invoke());
        var restore = Make("\uE73F", () => RestoreRequested?.Invoke());
        // Only a drag by the user reaches VolumeChanged, because SetVolume raises the guard around
        // its own assignment.
        _volume.ValueChanged += (_, e) => { if (!_settingVolume) VolumeChanged?.Invoke(e.NewValue); };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // The array order is the left-to-right order of the bar.
        foreach (UIElement e in new UIElement[] { _prev, _rewind, _playPause, _forward, _next, mute, _volume, restore })
            bar.Children.Add(e);
        var panel = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top);
        panel.Children.Add(_title);
        panel.Children.Add(bar);
        // A half-transparent strip pinned to the bottom of the window, with the title above the
        // buttons.
        _controls = new Border { Child = panel, VerticalAlignment = VerticalAlignment.Bottom, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(170, 0, 0, 0)) };

        // Both children share the grid's single cell, and the controls are added second so they
        // sit over the video.
        var root = new Grid();
        root.Children.Add(_view);
        root.Children.Add(_controls);
        Content = root;
        MouseEnter += (_, _) => RefreshOpacity();
        MouseLeave += (_, _) => RefreshOpacity();
        // A double-click anywhere on the window asks for a restore, just like the restore button.
        MouseDoubleClick += (_, _) => RestoreRequested?.Invoke();
        // Closing with the window's own button returns playback to the main window; the window is
        // already closing then, so CloseQuietly must not close it again.
        Closing += (_, _) =>
        {
            if (_quiet) return;
            _quiet = true;
            RestoreRequested?.Invoke();
        };
    }

    public async Task AttachAsync(MediaPlayer player)
    {
        // ConfigureAwait(true) brings the continuation back to the window's dispatcher thread.
        await VlcHwnd.BindAsync(_view, player, Dispatcher, false).ConfigureAwait(true);
    }

    public void Detach() => _view.MediaPlayer = null;

    /// <summary>Closes without asking the main window to restore playback.</summary>
    public void CloseQuietly()
    {
        // A second call, or a call made after the user has already closed the window, does
        // nothing.
        if (_quiet) return;
        _quiet = true;
        Close();
    }

    public void SetTitle(string? title) => _title.Text = title ?? "";

    /// <summary>
    /// Swaps the play/pause button's glyph to match the state the main window reports.
    /// </summary>
    public void SetPlaying(bool playing) => _playPause.Content = playing ? "\uE769" : "\uE768";

    public void SetVolume(double volume)
    {
        _settingVolume = true;
        _volume.Value = volume;
        _settingVolume = false;
    }

    /// <summary>The controls show fully while the pointer is over the window and fade otherwise.</summary>
    public void RefreshOpacity() => _controls.Opacity = IsMouseOver ? 1 : 0.35;

    /// <summary>Seek buttons are for films and episodes; episode buttons only for a series.</summary>
    public void Configure(CatalogKind kind, bool episodes, bool hasPrev, bool hasNext)
    {
        // Live channels get no seek buttons. Prev and next are shown or hidden by the episodes
        // flag, and separately enabled or disabled by hasPrev and hasNext.
        var seekable = kind is CatalogKind.Movie or CatalogKind.Series;
        _rewind.Visibility = _forward.Visibility = seekable ? Visibility.Visible : Visibility.Collapsed;
        _prev.Visibility = _next.Visibility = episodes ? Visibility.Visible : Visibility.Collapsed;
        _prev.IsEnabled = hasPrev;
        _next.IsEnabled = hasNext;
    }
}
