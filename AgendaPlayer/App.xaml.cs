/*
 * Drives application startup and exit. After initializing LibVLC, a --build-vlc-cache argument
 * builds the plugin cache and shuts down with code 0 or 1. Otherwise saved state sets theme and
 * language, the usage reporter starts, and, when a license is required, a seat must be opened
 * through the static PlayerLicenseGuard before the main window is created. OnExit closes that seat
 * and disposes the guard and reporter.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AgendaPlayer.Services;
using AgendaPlayer.Services.License;
using LibVLCSharp.Shared;

namespace AgendaPlayer;

public partial class App : Application
{
    public static PlayerLicenseGuard? LicenseGuard { get; private set; }
    public static UsageReporter? UsageReporter { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        Core.Initialize();

        // The cache mode returns before any state, license or window work.
        if (e.Args.Contains("--build-vlc-cache", StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                VlcPluginCache.Build();
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }

            return;
        }

        var state = PlaylistStore.Load();
        // Theme and language are applied before any window, including the activation dialog, is
        // created.
        ThemeService.Apply(state.ThemeId);
        Loc.Apply(state.LanguageId);
        base.OnStartup(e);

        UsageReporter = new UsageReporter();
        UsageReporter.Start();

        // The activation dialog may be the only window for a while; closing it must not end the
        // app, so shutdown is explicit until the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (PlayerLicenseConfig.IsLicenseRequired)
        {
            LicenseGuard = new PlayerLicenseGuard();
            if (!await EnsureLicenseAsync(LicenseGuard))
            {
                // Disposed and nulled here so OnExit finds nothing left to close.
                LicenseGuard.Dispose();
                LicenseGuard = null;
                UsageReporter.Dispose();
                UsageReporter = null;
                Shutdown();
                return;
            }
        }

        var window = new MainWindow();
        MainWindow = window;
        // From here on, closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        // The update check is not awaited; startup continues while it runs.
        _ = UpdateCoordinator.CheckOnStartupAsync(window);

        VlcPluginCache.RefreshInBackgroundIfStale(TimeSpan.FromSeconds(30));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Blocks until the seat is closed, because OnExit cannot await; any failure is
            // swallowed so disposal still runs.
            LicenseGuard?.CloseAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // best effort on shutdown
        }

        LicenseGuard?.Dispose();
        LicenseGuard = null;
        UsageReporter?.Dispose();
        UsageReporter = null;
        base.OnExit(e);
    }

    private static async Task<bool> EnsureLicenseAsync(PlayerLicenseGuard guard)
    {
        var saved = PlayerLicenseLocalStore.LoadKey();
        if (!string.IsNullOrWhiteSpace(saved))
        {
            // A saved key is tried without showing a window; only on failure does the dialog open,
            // prefilled with that key and the mapped error.
            var first = await guard.TryOpenAsync(saved).ConfigureAwait(true);
            if (first.Ok)
            {
                return true;
            }

            var retry = new ActivationWindow(guard, saved, MapStartupError(first));
            return retry.ShowDialog() == true;
        }

        var dialog = new ActivationWindow(guard);
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Same mapping as ActivationWindow.MapMessage, used to seed the retry dialog's error text.
    /// </summary>
    private static string? MapStartupError(PlayerSeatResponse result)
        => result.Status switch
        {
            "already_open" => Loc.T("Loc.LicenseAlreadyOpen"),
            "expired" => Loc.T("Loc.LicenseExpired"),
            "revoked" => Loc.T("Loc.LicenseRevoked"),
            "invalid" => Loc.T("Loc.LicenseInvalid"),
            "offline" => Loc.T("Loc.LicenseOffline"),
            _ when !string.IsNullOrWhiteSpace(result.Message) => result.Message,
            _ => Loc.T("Loc.LicenseActivateFail"),
        };
}
