using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace AgendaPlayer.Services;

/// <summary>
/// A low-level mouse hook for the player window. The video is a native child window that WPF
/// never sees input from, so double clicks over it are found here, by time and distance, and
/// pointer moves are handed to <see cref="Moved"/> while fullscreen wants them. Both are posted
/// to the thread that created the hook, in screen pixels, so the hook itself returns at once.
/// </summary>
internal sealed class MouseHook : IDisposable
{
    private const int WhMouseLl = 14;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;

    private readonly Action<int, int> _doubleClick;
    private readonly HookProc _proc;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private bool _movePosted;
    private NativePoint _lastMove;
    private nint _hook;
    private long _lastDownTick;
    private NativePoint _lastDown;

    public MouseHook(Action<int, int> doubleClick)
    {
        _doubleClick = doubleClick;
        // The delegate is kept in a field so the collector cannot take it while Windows calls it.
        _proc = Callback;
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WhMouseLl, _proc, GetModuleHandle(module?.ModuleName), 0);
    }

    public Action<int, int>? Moved { get; set; }

    private nint Callback(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var p = Marshal.PtrToStructure<NativePoint>(lParam);
            var msg = (int)wParam;
            if (msg == WmMouseMove && Moved != null)
            {
                // Moves are folded: only the newest point is delivered when the post runs.
                _lastMove = p;
                if (!_movePosted)
                {
                    _movePosted = true;
                    Post(() =>
                    {
                        _movePosted = false;
                        Moved?.Invoke(_lastMove.X, _lastMove.Y);
                    });
                }
            }
            else if (msg == WmLButtonDown)
            {
                var now = Environment.TickCount64;
                // A second press within the system double-click time and rectangle is a double
                // click; it then resets, so a third press starts a new pair.
                if (now - _lastDownTick <= GetDoubleClickTime()
                    && Math.Abs(p.X - _lastDown.X) <= GetSystemMetrics(36) / 2
                    && Math.Abs(p.Y - _lastDown.Y) <= GetSystemMetrics(37) / 2)
                {
                    _lastDownTick = 0;
                    Post(() => _doubleClick(p.X, p.Y));
                }
                else
                {
                    _lastDownTick = now;
                    _lastDown = p;
                }
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private void Post(Action action)
    {
        if (_context is null) action();
        else _context.Post(_ => action(), null);
    }

    public void Dispose()
    {
        if (_hook == 0) return;
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
