// STAND-IN for the LibVLCSharp.WPF package, which the package registry does not serve: a plain
// HwndHost that creates a child window and hands its handle to MediaPlayer.Hwnd, so VLC draws
// into it. It is not the package's own control.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : HwndHost
{
    private nint _hwnd;
    private MediaPlayer? _mediaPlayer;

    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (_mediaPlayer is not null) _mediaPlayer.Hwnd = IntPtr.Zero;
            _mediaPlayer = value;
            if (_mediaPlayer is not null && _hwnd != 0) _mediaPlayer.Hwnd = _hwnd;
        }
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS
        _hwnd = CreateWindowEx(0, "static", "LibVLCSharp.WPF", 0x40000000 | 0x10000000 | 0x02000000 | 0x04000000,
            0, 0, (int)Math.Max(ActualWidth, 1), (int)Math.Max(ActualHeight, 1), hwndParent.Handle, 0, 0, 0);
        if (_mediaPlayer is not null) _mediaPlayer.Hwnd = _hwnd;
        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        if (_mediaPlayer is not null) _mediaPlayer.Hwnd = IntPtr.Zero;
        DestroyWindow(hwnd.Handle);
        _hwnd = 0;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);
}
