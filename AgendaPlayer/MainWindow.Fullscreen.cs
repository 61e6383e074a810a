/*
 * Runs play, pause and stop, swaps the main stage between the idle surface, the video and a
 * picture-in-picture placeholder, and drives a borderless fullscreen mode with a floating HUD
 * window. EnterFullscreen saves the window's state, bounds and minimum sizes in fields, and
 * ExitFullscreen restores them. WindowProc routes native messages to the maximize limits, the
 * live-resize cover and the HUD. Mouse moves from window messages, the global mouse hook, the VLC
 * window sink and the HUD window all pass through ShowFsBarFromMouse, and each time the bar is
 * shown _hudTimer is restarted. _overlaySuspendCount is shared by these paths: while it is above
 * zero, no HUD is shown.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

using Forms = System.Windows.Forms;

using AgendaPlayer.Controls;
using AgendaPlayer.Models;
using AgendaPlayer.Services;

using LibVLCSharp.Shared;

namespace AgendaPlayer;

public partial class MainWindow
{
    /// <summary>
    /// The branch depends on the player's state. Playing or buffering pauses. Any other state
    /// resumes or starts _currentMedia, and nothing happens when there is no current media. Both
    /// branches refresh the PiP window so its button matches.
    /// </summary>
    private void TogglePlayPause()
    {
        if (_mediaPlayer is null) return;
        VLCState state = _mediaPlayer.State;
        if (state is VLCState.Playing or VLCState.Buffering)
        {
            _mediaPlayer.SetPause(true);
            SetPlayPauseGlyph("\uE768"); // Play
            SyncPipWindow();
        }
        else if (_currentMedia is not null)
        {
            // While PiP is open the video is drawn there, so the main window's surface is left as
            // it is.
            if (!IsPipOpen) ShowVideoSurface();
            // A paused player resumes in place. Any other non-playing state calls Play with the
            // media, which starts it again.
            if (state == VLCState.Paused)
                _mediaPlayer.SetPause(false);
            else
                _mediaPlayer.Play(_currentMedia);
            SetPlayPauseGlyph("\uE769"); // Pause
            SyncPipWindow();
        }
    }

    private void StopClicked(object sender, RoutedEventArgs e) => StopPlayback();

    /// <summary>
    /// Resets every now-playing field to the idle defaults, with the kind set back to Live and no
    /// episodes.
    /// </summary>
    private void StopPlayback()
    {
        // Invalida callbacks tardios de vod/live/timeshift já em voo — evita loadMedia
        // duplicado após Stop ou troca de prelúdio.
        _playSession++;
        _revealTimer.Stop();
        // The hold is cleared before loading is turned off below, because ApplyMediaLoading
        // ignores a stop request while the hold is set.
        _holdMediaLoading = false;

        _timeshiftCts?.Cancel();
        // The discard lets the timeshift teardown finish in the background while the rest of this
        // stop runs synchronously.
        _ = StopTimeshiftAsync();

        _mediaPlayer?.Stop();
        SetMediaLoading(false);
        // The media is disposed only after the player is stopped. Clearing the reference leaves
        // TogglePlayPause nothing to restart.
        _currentMedia?.Dispose();
        _currentMedia = null;
        SetPlayPauseGlyph("\uE768");
        _nowItem = null;
        UpdateNowFavoriteButton();
        ShowIdleSurface();
        _episodes.Clear();
        _episodeIndex = -1;
        _playingKind = CatalogKind.Live;
        ResetSeekUi();
        UpdateTransportUi();
    }

    /// <summary>
    /// The buffer and token source are taken out of the fields before the await, so a timeshift
    /// assigned during the await is not the one disposed. Errors from disposal are swallowed.
    /// </summary>
    private async Task StopTimeshiftAsync()
    {
        _timeshiftCts?.Cancel();
        LiveTimeshift? buf = _timeshift;
        _timeshift = null;
        var cts = _timeshiftCts;
        _timeshiftCts = null;
        if (buf != null)
            try { await buf.DisposeAsync(); } catch { }
        cts?.Dispose();
    }

    /// <summary>
    /// Runs at Loaded priority so the LibVLCSharp.WPF helper windows, found by their title, already
    /// exist. Helpers owned by the PiP window stay visible and clickable. All other helpers are
    /// made transparent, click-through and hidden.
    /// </summary>
    private void NeutralizeVlcOverlay()
    {
        Dispatcher.BeginInvoke(() =>
        {
            foreach (Window w in Application.Current.Windows)
            {
                if (w.Title != "LibVLCSharp.WPF") continue;
                if (_pip is not null && w.Owner == _pip)
                {
                    // Janela "casca" do PiP — mantém viva e transparente.
                    w.Background = Brushes.Transparent;
                    w.IsHitTestVisible = true;
                    w.Focusable = true;
                    w.ShowInTaskbar = false;
                    if (!w.IsVisible) w.Show();
                    continue;
                }
                // These helpers belong to the main view and are made inert and hidden.
                w.Background = Brushes.Transparent;
                w.IsHitTestVisible = false;
                w.Focusable = false;
                w.ShowInTaskbar = false;
                if (w.IsVisible) w.Hide();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ── Superfícies de vídeo: idle ⇄ player ──────────────

    private void ShowIdleSurface()
    {
        // Going idle closes any PiP window without reattaching, because there is nothing left to
        // show.
        ExitPip(reattach: false);
        HidePipAway();
        if (VideoView != null) VideoView.Visibility = Visibility.Collapsed;
        if (PlayerIdle != null)
        {
            PlayerIdle.Visibility = Visibility.Visible;
            PlayerIdle.IsHitTestVisible = true;
        }
        // The brand animates only while the idle surface is up. ShowVideoSurface turns the
        // animation off.
        if (IdleBrand != null) IdleBrand.IsAnimating = true;
        UpdatePipButtons();
    }

    private void ShowVideoSurface()
    {
        // With PiP open, the main stage shows the PipAway placeholder instead of the video.
        if (IsPipOpen) { ShowPipAway(); UpdatePipButtons(); return; }
        HidePipAway();
        if (IdleBrand != null) IdleBrand.IsAnimating = false;
        if (PlayerIdle != null)
        {
            PlayerIdle.Visibility = Visibility.Collapsed;
            PlayerIdle.IsHitTestVisible = false;
        }
        if (VideoView != null) VideoView.Visibility = Visibility.Visible;
        // Helper windows are handled again and the mouse sink reattached each time video is shown,
        // since the VLC window can be created on play.
        NeutralizeVlcOverlay();
        AttachVideoMouseSink();
        UpdatePipButtons();
    }

    // ── Picture-in-picture / mini player ──────────────────

    private bool IsPipOpen => _pip is { IsVisible: true };

    private void PipClicked(object sender, RoutedEventArgs e) => EnterPip();

    private void RestorePipClicked(object sender, RoutedEventArgs e) => ExitPip(reattach: true);

    /// <summary>
    /// Removes the four handlers, detaches the player and clears its HWND before the window closes.
    /// It returns at once when no PiP exists.
    /// </summary>
    private async void ExitPip(bool reattach)
    {
        if (_pip is null) return;
        _pip.RestoreRequested -= OnPipRestore;
        _pip.PlayPauseRequested -= TogglePlayPause;
        _pip.VolumeChanged -= OnPipVolumeChanged;
        _pip.MuteToggleRequested -= ToggleMute;
        _pip.Detach();
        if (_mediaPlayer != null) _mediaPlayer.Hwnd = nint.Zero; // solta o HWND do PiP
        // _pip is set to null before the window closes, so IsPipOpen and UpdatePipButtons already
        // see no PiP.
        PipWindow closing = _pip; _pip = null;
        closing.CloseQuietly();

        // With reattach, the player is bound back to the main VideoView, or the idle surface is
        // shown when nothing is loaded. Without reattach, the surfaces are left to the caller, as
        // ShowIdleSurface does.
        if (reattach && _mediaPlayer is not null && VideoView is not null)
        {
            HidePipAway();
            if (_currentMedia is not null)
            {
                VideoView.Visibility = Visibility.Visible;
                // Layout is forced so the view has its size before VlcHwnd.BindAsync binds the
                // player to it.
                VideoView.UpdateLayout();
                await VlcHwnd.BindAsync(VideoView, _mediaPlayer, Dispatcher, true);
                NeutralizeVlcOverlay();
                AttachVideoMouseSink();
            }
            else ShowIdleSurface();
        }
        UpdatePipButtons();
    }

    private void ShowPipAway()
    {
        // Shows the placeholder in place of the idle surface while the video plays in the PiP
        // window.
        if (PipAway is null) return;
        if (PlayerIdle != null)
        {
            PlayerIdle.Visibility = Visibility.Collapsed;
            PlayerIdle.IsHitTestVisible = false;
        }
        PipAway.Visibility = Visibility.Visible;
    }

    private void HidePipAway()
    {
        if (PipAway != null) PipAway.Visibility = Visibility.Collapsed;
    }

    // Modais/painéis flutuantes somem atrás do vídeo — abertura esconde os overlays.
    internal void SuspendFloatingOverlays()
    {
        // Calls nest. With two modals open the count is 2, and closing one leaves it at 1, so the
        // HUD stays hidden.
        _overlaySuspendCount++;
        HideFsHud();
    }

    internal void ResumeFloatingOverlays()
    {
        // Extra resume calls stop at zero, so the count never goes negative.
        if (_overlaySuspendCount > 0) _overlaySuspendCount--;
        // Nothing is restored while other suspensions remain or before the window has loaded.
        if (_overlaySuspendCount > 0 || !IsLoaded) return;
        UpdatePipButtons();
        if (_fullscreen) ShowFsHud();
    }

    private void UpdatePipButtons()
    {
        // Both PiP buttons are enabled only after the splash is done, when no PiP window exists
        // and the main video view is visible.
        bool hasStage = _splashDone && _pip is null && VideoView?.Visibility == Visibility.Visible;
        if (PipButton != null) PipButton.IsEnabled = hasStage;
        if (FsPipButton != null) FsPipButton.IsEnabled = hasStage;
    }

    private void OnPipRestore() => ExitPip(reattach: true);

    private void SyncPipWindow()
    {
        if (_pip is null) return;
        _pip.SetTitle(NowPlaying?.Text);
        _pip.SetPlaying(_mediaPlayer?.IsPlaying == true);
        _pip.SetVolume(VolumeSlider?.Value ?? 80);
        _pip.RefreshOpacity();
        // For example, with 3 episodes at index 0 this passes: more than one episode true,
        // previous false, next true (0 < 2).
        _pip.Configure(_playingKind, _episodes.Count > 1, _episodeIndex > 0, _episodeIndex >= 0 && _episodeIndex < _episodes.Count - 1);
    }

    // ── Fullscreen (nativo + HUD recolhível) ──────────────

    private void FullscreenClicked(object sender, RoutedEventArgs e) => ToggleFullscreen();

    /// <summary>Guard global: nunca dois toggles em rajada mexem no estado da janela.</summary>
    private void ToggleFullscreen()
    {
        // Toggles within 280 ms of the last accepted one are dropped. After one accepted at tick
        // 10000, a toggle at 10200 is ignored and one at 10300 goes through. Only accepted toggles
        // move _fsToggleTick.
        long now = Environment.TickCount64;
        if (now - _fsToggleTick < 280) return;
        _fsToggleTick = now;
        if (_fullscreen) ExitFullscreen(); else EnterFullscreen();
    }

    private void EnterFullscreen()
    {
        // RestoreBounds keeps a maximized window's normal bounds, so ExitFullscreen can restore
        // them and then maximize again.
        _savedState = WindowState;
        _savedResize = ResizeMode;
        _savedMinWidth = MinWidth;
        _savedMinHeight = MinHeight;
        _savedRect = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, ActualWidth, ActualHeight);

        // bounds em pixels + DPI do monitor
        var interop = new WindowInteropHelper(this);
        // The monitor bounds are in physical pixels. The handle is created if the window has none
        // yet.
        System.Drawing.Rectangle scr = Forms.Screen.FromHandle(interop.Handle != nint.Zero ? interop.Handle : interop.EnsureHandle()).Bounds;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);

        // _fullscreen is set before any resizing so ApplyMinMaxInfo lets the window cover the
        // whole monitor, taskbar included. The minimum sizes are zeroed so they cannot hold the
        // window back.
        _fullscreen = true;
        WindowState = WindowState.Normal;
        ResizeMode = ResizeMode.NoResize;
        MinWidth = 0;
        MinHeight = 0;
        ApplyFullscreenChrome(true);            // título + lateral somem: só o vídeo
        // Pixels are divided by the DPI scale. A 3840×2160 monitor at scale 1.5 gives 2560×1440
        // DIPs.
        Left = scr.X / dpi.DpiScaleX;
        Top = scr.Y / dpi.DpiScaleY;
        Width = scr.Width / dpi.DpiScaleX;
        Height = scr.Height / dpi.DpiScaleY;

        SetFullscreenButton(true);
        // The global mouse hook feeds the HUD only during fullscreen. ExitFullscreen clears it.
        if (_mouseHook != null) _mouseHook.Moved = OnGlobalMouseMoved;
        ShowFsHud();
        AttachVideoMouseSink();   // janela VLC criada no Play entra no hook
    }

    private void ExitFullscreen()
    {
        // The hook is detached first so no mouse move can show the HUD again during the exit.
        if (_mouseHook != null) _mouseHook.Moved = null;
        HideFsHud();
        Cursor = Cursors.Arrow;
        _fullscreen = false;
        Topmost = false;

        // volta com o chrome completo (título, player-bar, lateral)
        ApplyFullscreenChrome(false);
        TitleBar.Height = 48;
        TitleBar.Opacity = 1;
        SidePanel.Opacity = 1;
        // NaN gives the player bar back its automatic height.
        PlayerBar.Height = double.NaN;
        PlayerBar.Opacity = 1;
        MinWidth = _savedMinWidth;
        MinHeight = _savedMinHeight;
        ResizeMode = _savedResize;
        Left = _savedRect.Left;
        Top = _savedRect.Top;
        // The restored size never goes below the restored minimum. A saved width of 600 with
        // MinWidth 800 gives 800.
        Width = Math.Max(_savedRect.Width, MinWidth);
        Height = Math.Max(_savedRect.Height, MinHeight);
        // The state is restored last, so a window that was maximized maximizes again over the
        // bounds just set.
        WindowState = _savedState;
        SetFullscreenButton(false);
        AttachVideoMouseSink();
    }

    /// <summary>
    /// The main bar button and the HUD button get the same glyph and tooltip.
    /// </summary>
    private void SetFullscreenButton(bool fullscreen)
    {
        if (FullscreenButton != null)
        {
            FullscreenButton.Content = fullscreen ? "\uE73F" : "\uE740";
            FullscreenButton.ToolTip = fullscreen ? Loc.T("Loc.ExitFullscreenEsc") : Loc.T("Loc.Fullscreen");
        }
        if (FsFullscreenButton != null)
        {
            FsFullscreenButton.Content = fullscreen ? "\uE73F" : "\uE740";
            FsFullscreenButton.ToolTip = fullscreen ? Loc.T("Loc.ExitFullscreenEsc") : Loc.T("Loc.Fullscreen");
        }
    }

    private void ApplyFullscreenChrome(bool fullscreen)
    {
        // barra de título colapsa para o backdrop preencher o topo
        TitleBar.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
        TitleBar.Height = fullscreen ? 0 : 48;
        PlayerBar.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
        // Painel da lista some na tela cheia — só o vídeo.
        SidePanel.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
        SideGap.Width = new GridLength(fullscreen ? 0 : 14);
        SideColumn.Width = new GridLength(fullscreen ? 0 : 400);
        // The animated properties are kept equal to the column widths, because their change
        // callbacks also resize those columns.
        AnimSideWidth = fullscreen ? 0 : 400;
        AnimGapWidth = fullscreen ? 0 : 14;
        MainBody.Margin = fullscreen ? new Thickness(0) : new Thickness(14, 10, 14, 14);
        WindowShell.BorderThickness = fullscreen ? new Thickness(0) : new Thickness(1);
        PlayerHost.CornerRadius = fullscreen ? new CornerRadius(0) : new CornerRadius(16);
        // The shell corners are rounded only for a normal window, neither fullscreen nor
        // maximized.
        ApplyShellCorners(!fullscreen && WindowState != WindowState.Maximized);

        // sem a borda-resize, o WindowChrome não cobre as bordas no maximizado → moldura grossa branca.
        var chrome = WindowChrome.GetWindowChrome(this);
        if (chrome != null)
        {
            chrome.ResizeBorderThickness = (fullscreen || WindowState == WindowState.Maximized) ? new Thickness(0) : new Thickness(6);
            chrome.CornerRadius = fullscreen ? new CornerRadius(0) : new CornerRadius(16);
        }
    }

    // Cantos arredondados da casca só fora da tela cheia e do maximizado.
    private void ApplyShellCorners(bool rounded)
    {
        int r = rounded ? 16 : 0;
        if (WindowShell != null) WindowShell.CornerRadius = new CornerRadius(r);
        if (TitleBar != null) TitleBar.CornerRadius = rounded
            ? new CornerRadius(16, 16, 0, 0)
            : new CornerRadius(0);
        ApplyWindowRounding(rounded);
    }

    private void ApplyWindowRounding(bool rounded)
    {
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Before the window has a handle there is nothing to set, so the call is skipped.
        if (hwnd == nint.Zero) return;
        int pref = 1; // DWMWCP_DONOTROUND: os cantos são desenhados pela própria casca
        DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref pref, sizeof(int));
    }

    /// <summary>
    /// Converts a pixel rectangle to DIPs. With a scale of 2, (100, 50, 800, 600) becomes (50, 25,
    /// 400, 300).
    /// </summary>
    private static Rect ToDipRect(System.Drawing.Rectangle pixels, DpiScale dpi) => new(
        pixels.X / dpi.DpiScaleX,
        pixels.Y / dpi.DpiScaleY,
        pixels.Width / dpi.DpiScaleX,
        pixels.Height / dpi.DpiScaleY);

    // Mensagens da janela: limites de maximizar, cobertura durante o resize e HUD da tela cheia.
    private nint WindowProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Always returns zero and marks only WM_GETMINMAXINFO as handled, so every other message
        // still gets default processing.
        switch (msg)
        {
            case 0x0024: // WM_GETMINMAXINFO
                ApplyMinMaxInfo(hwnd, lParam);
                handled = true;
                break;
            case 0x0214: // WM_SIZING
                BeginLiveResize();
                break;
            case 0x0232: // WM_EXITSIZEMOVE
                EndLiveResize();
                break;
            case 0x00A0: // WM_NCMOUSEMOVE
            case 0x0200: // WM_MOUSEMOVE
                // The screen position comes from GetCursorPos rather than from lParam, so moves
                // over the client area and over the frame give the same kind of point.
                if (_fullscreen && GetCursorPos(out NativePoint cp))
                    ShowFsBarFromMouse(cp.X, cp.Y);
                break;
        }
        return nint.Zero;
    }

    private void ApplyMinMaxInfo(nint hwnd, nint lParam)
    {
        // The struct is copied out of lParam, changed, and written back at the end.
        var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        nint mon = MonitorFromWindow(hwnd, 2u); // MONITOR_DEFAULTTONEAREST
        if (mon == nint.Zero) return;
        var mi = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfo(mon, ref mi)) return;

        var work = mi.Work; // px
        var area = mi.Monitor;
        // Positions count from the monitor's origin. For a 1920×1080 monitor with a 40-pixel
        // taskbar at the bottom, the maximized size is 1920×1040 at (0,0), and fullscreen gives
        // 1920×1080.
        if (_fullscreen)
        {
            // tela cheia real: cobre o monitor inteiro (sem taskbar)
            info.MaxPosition = new NativePoint { X = 0, Y = 0 };
            info.MaxSize = new NativePoint { X = area.Right - area.Left, Y = area.Bottom - area.Top };
        }
        else
        {
            info.MaxPosition = new NativePoint { X = work.Left - area.Left, Y = work.Top - area.Top };
            info.MaxSize = new NativePoint { X = work.Right - work.Left, Y = work.Bottom - work.Top };
        }
        // The drag size is capped at the maximized size, so a resize cannot go past the monitor or
        // its work area.
        info.MaxTrackSize = info.MaxSize;

        // MinWidth/MinHeight estão em DIPs; o WM_GETMINMAXINFO consome pixels do monitor.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // MinWidth is in DIPs and is rounded up to whole pixels. MinWidth 801 at scale 1.25 gives
        // 1001.25, which becomes 1002.
        info.MinTrackSize = new NativePoint
        {
            X = (int)Math.Ceiling(Math.Max(0, MinWidth) * dpi.DpiScaleX),
            Y = (int)Math.Ceiling(Math.Max(0, MinHeight) * dpi.DpiScaleY)
        };
        Marshal.StructureToPtr(info, lParam, true);
    }

    private void BeginLiveResize()
    {
        // fullscreen cobre o monitor e maximizado vai até as bordas — não há atrito de arraste, cobrir seria só flash.
        if (_liveResizing || _fullscreen || WindowState != WindowState.Normal) return;
        if (VideoView is not { } video || video.Visibility != Visibility.Visible) return;
        if (ResizeCover is null) return;
        _liveResizing = true;
        ResizeCover.Visibility = Visibility.Visible;
    }

    private void EndLiveResize()
    {
        if (!_liveResizing) return;
        _liveResizing = false;
        if (ResizeCover is not null) ResizeCover.Visibility = Visibility.Collapsed;
    }

    private void FilterFullscreenKeys(ref MSG msg, ref bool handled)
    {
        // In fullscreen, key-down messages for Esc and F11 are marked handled here, before normal
        // key routing, and only then is the toggle queued.
        if (!_fullscreen || handled) return;
        int m = msg.message;
        if (m != 0x0100 && m != 0x0104) return; // WM_KEYDOWN / WM_SYSKEYDOWN
        int vk = msg.wParam.ToInt32();
        if (vk != 0x1B && vk != 0x7A) return; // VK_ESCAPE / VK_F11
        handled = true;
        Dispatcher.BeginInvoke(ToggleFullscreen); // não mexe no estado da janela síncrono dentro do PreProcess
    }

    // HUD inferior vive em janela flutuante própria, acima do vídeo.
    private void EnsureFsHudWindow()
    {
        // Built only once. FsBar is taken out of its panel and becomes the content of a topmost
        // transparent window that does not take activation.
        if (_fsHudWindow is not null || FsBar is null) return;
        // An element can have only one logical parent, so FsBar must leave its panel before it can
        // be window content.
        if (FsBar.Parent is Panel p) p.Children.Remove(FsBar);
        FsBar.Margin = new Thickness(0);
        FsBar.VerticalAlignment = VerticalAlignment.Stretch;
        FsBar.HorizontalAlignment = HorizontalAlignment.Stretch;
        FsBar.Visibility = Visibility.Visible;

        _fsHudWindow = new Window
        {
            Title = "",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Content = FsBar,
            SizeToContent = SizeToContent.Height,
            FlowDirection = FlowDirection.LeftToRight,
            Focusable = false
        };
        // The HUD window passes keys to the main window's handler, and mouse moves and clicks on
        // it keep the bar shown.
        _fsHudWindow.PreviewKeyDown += WindowKeyDown;
        _fsHudWindow.MouseMove += FsHudMouseMove;
        _fsHudWindow.MouseLeftButtonDown += FsHudMouseDown;
    }

    /// <summary>
    /// The bar spans the screen width minus 96 DIPs, with at least 560, and sits 48 from the left
    /// and 36 above the bottom. On a 1920×1080 screen at scale 1 with a height of 88, that gives
    /// width 1824, left 48 and top 956.
    /// </summary>
    private void PlaceFsHudWindow()
    {
        if (!_fullscreen || _fsHudWindow is null) return;
        nint hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == nint.Zero) return;
        Forms.Screen scr = Forms.Screen.FromHandle(hwnd);
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double width = Math.Max(560, scr.Bounds.Width / dpi.DpiScaleX - 96);
        _fsHudWindow.Width = width;
        _fsHudWindow.Measure(new Size(width, double.PositiveInfinity));
        double height = Math.Max(88, _fsHudWindow.DesiredSize.Height);
        // Once the window has been shown, its real height is used if it is larger than the
        // measured one.
        if (_fsHudWindow.ActualHeight > 1) height = Math.Max(height, _fsHudWindow.ActualHeight);
        _fsHudWindow.Left = scr.Bounds.X / dpi.DpiScaleX + 48;
        _fsHudWindow.Top = (scr.Bounds.Y + scr.Bounds.Height) / dpi.DpiScaleY - height - 36;
    }

    /// <summary>Sem ativar o MainWindow — só a janela flutuante sobe na Z-order acima do vídeo.</summary>
    private void RaiseHudToFront()
    {
        if (!_fullscreen || _fsHudWindow is null || !_fsHudWindow.IsVisible) return;
        nint hudHwnd = new WindowInteropHelper(_fsHudWindow).Handle;
        if (hudHwnd == nint.Zero) return;
        _fsHudWindow.Topmost = true;
        const uint flags = 0x0001 | 0x0002 | 0x0010; // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
        // The topmost position is set again on the HUD's own handle. The flags keep its size and
        // position and leave the main window active.
        SetWindowPos(hudHwnd, HwndTopMost, 0, 0, 0, 0, flags);
    }

    private void ShowFsHud()
    {
        if (_overlaySuspendCount > 0) return;
        if (FsNowPlaying != null) FsNowPlaying.Text = NowPlaying.Text;
        if (FsVolumeSlider != null)
        {
            // _syncingVolume is true only while the HUD slider takes the main slider's value.
            _syncingVolume = true;
            FsVolumeSlider.Value = VolumeSlider.Value;
            _syncingVolume = false;
        }
        if (FsHud != null) FsHud.IsOpen = false; // sem Popup
        EnsureFsHudWindow();
        ShowFsBar();
        UpdateTransportUi();
    }

    private void HideFsHud()
    {
        _hudTimer.Stop();
        if (FsHud != null) FsHud.IsOpen = false;
        _fsHudWindow?.Hide();
        Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// Places the window twice: before showing it, from a measurement, and again after, when the
    /// real height is known. The timer is restarted, so the hide countdown runs from the latest
    /// show.
    /// </summary>
    private void ShowFsBar()
    {
        if (!_fullscreen || _overlaySuspendCount > 0) return;
        EnsureFsHudWindow();
        PlaceFsHudWindow();
        if (_fsHudWindow is null) return;
        if (!_fsHudWindow.IsVisible) _fsHudWindow.Show();
        PlaceFsHudWindow(); // altura final (já visível dá o medido certo)
        if (FsBar != null) FsBar.Visibility = Visibility.Visible;
        RaiseHudToFront();
        Cursor = Cursors.Arrow;
        if (GetCursorPos(out NativePoint p)) _lastFsCursor = p;
        _hudTimer.Stop();
        _hudTimer.Start();
    }

    /// <summary>
    /// All mouse sources end here. Moves are dropped during the block after a hide, and so are
    /// repeats at the last point and points outside the HUD, the window shell and the video stage.
    /// </summary>
    private void ShowFsBarFromMouse(int x, int y)
    {
        if (!_fullscreen || _overlaySuspendCount > 0) return;
        if (Environment.TickCount64 < _ignoreHudShowUntil) return;
        // A report at the last recorded point is not motion, so it does not show the bar.
        if (x == _lastFsCursor.X && y == _lastFsCursor.Y) return;
        _lastFsCursor = new NativePoint { X = x, Y = y };
        if (!IsPointOverHud(x, y) && !IsPointOverElement(WindowShell, x, y) && !IsPointOverVideoStage(x, y)) return;
        ShowFsBar();
    }

    private void HideFsBar()
    {
        if (!_fullscreen) return;
        // While the cursor rests on the HUD, the timer is restarted instead of hiding the bar.
        if (GetCursorPos(out NativePoint p) && IsPointOverHud(p.X, p.Y))
        {
            _hudTimer.Stop();
            _hudTimer.Start();
            return;
        }

        // The current point is recorded so the next report at the same spot is not taken as
        // motion.
        if (GetCursorPos(out NativePoint np)) _lastFsCursor = np;
        // Shows are blocked for 450 ms. After a hide at tick 5000, moves before 5450 are ignored.
        _ignoreHudShowUntil = Environment.TickCount64 + 450;
        _hudTimer.Stop();
        _fsHudWindow?.Hide();
        Cursor = Cursors.None;
    }

    private void FsHudMouseMove(object sender, MouseEventArgs e)
    {
        if (!GetCursorPos(out NativePoint p)) return;
        ShowFsBarFromMouse(p.X, p.Y);
    }

    private void FsHudMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A click clears the block, so the bar comes back at once.
        _ignoreHudShowUntil = 0;
        ShowFsBar();
    }

    /// <summary>Duplo clique no palco do vídeo alterna a tela cheia.</summary>
    private void VideoStageMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (SettingsPage is { Visibility: Visibility.Visible }) return;

        // Only a left double-click toggles. Single clicks and other buttons pass through.
        if (e.ChangedButton != MouseButton.Left || e.ClickCount != 2) return;
        ToggleFullscreen();
        e.Handled = true;
    }

    private void OnGlobalMouseMoved(int x, int y)
    {
        ShowFsBarFromMouse(x, y);
    }

    /// <summary>Sink no HWND do VLC — ponteiro em cima do vídeo.</summary>
    private void OnVideoSinkMoved()
    {
        if (!_fullscreen || _overlaySuspendCount > 0) return;
        // The atomic exchange lets only one dispatcher callback wait at a time. The flag is
        // cleared when the callback starts, so a later move can queue another.
        if (Interlocked.Exchange(ref _videoMoveQueued, 1) == 1) return;
        Dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref _videoMoveQueued, 0);
            OnVideoHwndMouseMoved();
        });
    }

    private void OnVideoHwndMouseMoved()
    {
        if (!_fullscreen || _overlaySuspendCount > 0) return;
        if (!GetCursorPos(out NativePoint p)) return;
        ShowFsBarFromMouse(p.X, p.Y);
    }

    private void OnVideoDoubleClick()
    {
        // A double-click on the VLC window toggles fullscreen only when no overlay is suspended,
        // no PiP window is open and neither the splash nor the settings page is visible.
        if (_overlaySuspendCount > 0 || IsPipOpen) return;
        if (SplashOverlay is { Visibility: Visibility.Visible }) return;
        if (SettingsPage is { Visibility: Visibility.Visible }) return;
        ToggleFullscreen();
    }
}
