using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace AgendaPlayer.Services;

/// <summary>
/// LibVLC reads plugins.dat beside its plugins to start fast. Build rewrites it; the refresh runs
/// the player again with --build-vlc-cache when the file is missing or older than a plugin.
/// </summary>
internal static class VlcPluginCache
{
    private static string PluginsDir => Path.Combine(AppContext.BaseDirectory, "libvlc",
        Environment.Is64BitProcess ? "win-x64" : "win-x86", "plugins");

    public static void Build()
    {
        using var vlc = new LibVLC("--reset-plugins-cache");
    }

    public static bool IsStale(string pluginsDir)
    {
        if (!Directory.Exists(pluginsDir)) return false;
        var cache = Path.Combine(pluginsDir, "plugins.dat");
        if (!File.Exists(cache)) return true;
        var built = File.GetLastWriteTimeUtc(cache);
        return Directory.EnumerateFiles(pluginsDir, "*.dll", SearchOption.AllDirectories)
            .Any(f => File.GetLastWriteTimeUtc(f) > built);
    }

    public static void RefreshInBackgroundIfStale(TimeSpan delay)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay).ConfigureAwait(false);
            try
            {
                if (!IsStale(PluginsDir) || Environment.ProcessPath is not { } exe) return;
                using var p = Process.Start(new ProcessStartInfo(exe, "--build-vlc-cache") { UseShellExecute = false });
            }
            catch
            {
                // a cache that cannot be written only costs start-up time
            }
        });
    }
}
