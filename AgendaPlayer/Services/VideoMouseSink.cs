using System;
using Forms = System.Windows.Forms;

namespace AgendaPlayer.Services;

/// <summary>
/// Listens on the native video window (found by <see cref="VlcHwnd.Find"/>) for pointer moves and
/// double clicks, which WPF does not receive from a hosted window. Attaching again moves the
/// listener to the new window.
/// </summary>
internal sealed class VideoMouseSink : Forms.NativeWindow, IDisposable
{
    private readonly Action _moved;
    private readonly Action _doubleClick;

    public VideoMouseSink(Action moved, Action doubleClick)
    {
        _moved = moved;
        _doubleClick = doubleClick;
    }

    public void Attach(nint hwnd)
    {
        if (Handle == hwnd) return;
        if (Handle != 0) ReleaseHandle();
        AssignHandle(hwnd);
    }

    protected override void WndProc(ref Forms.Message m)
    {
        if (m.Msg == 0x0200) _moved();            // WM_MOUSEMOVE
        else if (m.Msg == 0x0203) _doubleClick(); // WM_LBUTTONDBLCLK
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        if (Handle != 0) ReleaseHandle();
    }
}
