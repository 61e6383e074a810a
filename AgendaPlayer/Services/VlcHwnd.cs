using System;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace AgendaPlayer.Services;

/// <summary>Finds the native window a VideoView renders into and binds a player to it.</summary>
internal static class VlcHwnd
{
    /// <summary>The child window handle of the view, or zero while it has none.</summary>
    public static nint Find(VideoView view) => view.Handle;

    /// <summary>
    /// Waits (up to about a second) until the view has its window, then hands the player to it.
    /// With <paramref name="rebind"/> the player is first released so the new handle is taken.
    /// </summary>
    public static async Task BindAsync(VideoView view, MediaPlayer player, Dispatcher dispatcher, bool rebind)
    {
        for (var i = 0; i < 20 && Find(view) == nint.Zero; i++)
            await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded).Task.ConfigureAwait(true);
        if (rebind) view.MediaPlayer = null;
        view.MediaPlayer = player;
        player.Hwnd = Find(view);
    }
}
