/*
 * Drives the update flow on the WPF side. A check goes through UpdateClient and caches its result.
 * When an update is found, the user confirms, and UpdateProgressWindow downloads the package.
 * After a second confirmation, the updater runs from a copied location and the application shuts
 * down. A lock-guarded busy flag lets only one check or download run at a time. The startup check
 * prompts at most once per process, while the manual check always reports its outcome in a dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AgendaPlayer.Services;

/// <summary>Orchestration : fenêtre compacte → confirmation → progression → updater.</summary>
internal static class UpdateCoordinator
{
    /// <summary>
    /// _busy is read and written only under Gate through TryBegin and End. A check holds it only
    /// while the request runs, while a download holds it until the user backs out, an error occurs,
    /// or the app shuts down.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _busy;
    /// <summary>
    /// Set before the first automatic prompt, so later startup checks in the same process stay
    /// silent even when an update is still available.
    /// </summary>
    private static bool _autoPromptShown;

    public static DateTimeOffset? LastCheckUtc { get; private set; }
    /// <summary>
    /// Updated after every completed check. When a check or download is already running,
    /// CheckInternalAsync returns this cached result instead.
    /// </summary>
    public static UpdateCheckResult? LastResult { get; private set; }

    public static async Task CheckOnStartupAsync(Window? owner = null)
    {
        if (!UpdateServerConfig.AutoCheckEnabled)
            return;

        var result = await CheckInternalAsync().ConfigureAwait(true);
        // A silent startup check shows nothing when it is offline or up to date. Only an available
        // update with a manifest leads to a prompt.
        if (!result.UpdateAvailable || result.Manifest is null || _autoPromptShown)
            return;

        _autoPromptShown = true;

        var dispatcher = Application.Current.Dispatcher;
        // Awaiting the dispatcher would not move this method onto the UI thread, so off it the
        // prompt and the download it starts run through the dispatcher.
        if (!dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(async () =>
            {
                if (PromptInstall(result.Manifest, owner))
                    await DownloadAndApplyAsync(result.Manifest, owner, null).ConfigureAwait(true);
            }).Task.Unwrap().ConfigureAwait(true);
            return;
        }

        if (PromptInstall(result.Manifest, owner))
            await DownloadAndApplyAsync(result.Manifest, owner, null).ConfigureAwait(true);
    }

    public static async Task CheckManualAsync(Window? owner = null, IProgress<string>? progress = null)
    {
        progress?.Report(Loc.T("Loc.CheckingUpdates"));
        var result = await CheckInternalAsync().ConfigureAwait(true);

        if (!result.Reachable)
        {
            AppDialog.Info(result.Message, Loc.T("Loc.UpdateApp"), owner);
            return;
        }

        if (!result.UpdateAvailable || result.Manifest is null)
        {
            AppDialog.Info(result.Message, Loc.T("Loc.UpdateApp"), owner);
            return;
        }

        if (PromptInstall(result.Manifest, owner))
            await DownloadAndApplyAsync(result.Manifest, owner, progress);
    }

    public static async Task<UpdateCheckResult> CheckInternalAsync()
    {
        // While another operation holds the flag, this returns the previous result, or a busy
        // message when no check has completed yet, without contacting the server.
        if (!TryBegin())
            return LastResult ?? UpdateCheckResult.Offline(Loc.T("Loc.UpdateBusy"));

        try
        {
            var result = await UpdateClient.CheckAsync().ConfigureAwait(true);
            LastCheckUtc = DateTimeOffset.UtcNow;
            LastResult = result;
            return result;
        }
        finally
        {
            // Releasing the flag in finally keeps a faulted check from blocking every later check
            // and download.
            End();
        }
    }

    private static bool PromptInstall(UpdateManifest manifest, Window? owner)
    {
        var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? Loc.T("Loc.UpdateNotes") : manifest.Notes.Trim();
        // The size line appears only for a positive manifest size, shown in MiB. For example,
        // 15,728,640 bytes becomes "15.0".
        var size = manifest.PackageSize > 0
            ? "\n" + Loc.T("Loc.UpdateSizeLine", (manifest.PackageSize / (1024.0 * 1024)).ToString("0.0"))
            : string.Empty;

        return AppDialog.Confirm(
            Loc.T("Loc.UpdatePrompt", AppVersion.Short, AppVersion.Display(manifest.Version), size, notes),
            Loc.T("Loc.UpdateAvailable"),
            Loc.T("Loc.UpdateNow"),
            Loc.T("Loc.Later"),
            owner,
            informational: true);
    }

    private static async Task DownloadAndApplyAsync(
        UpdateManifest manifest,
        Window? owner,
        IProgress<string>? progress = null)
    {
        // From here the flag stays taken through download and install confirmation. Every path
        // that does not launch the updater calls End. After a successful launch, the flag stays
        // set while the application shuts down.
        if (!TryBegin())
        {
            AppDialog.Info(Loc.T("Loc.UpdateBusy"), Loc.T("Loc.UpdateApp"), owner);
            return;
        }

        progress?.Report(Loc.T("Loc.UpdateProgressBody"));
        // A null path is treated as a download that produced no package, and the flag is released
        // with a stopped status.
        var packagePath = UpdateProgressWindow.Download(manifest, owner);
        if (packagePath is null)
        {
            End();
            progress?.Report(Loc.T("Loc.UpdateStopped"));
            return;
        }

        try
        {
            if (!AppDialog.Confirm(
                    Loc.T("Loc.InstallPrompt"),
                    Loc.T("Loc.InstallUpdate"),
                    Loc.T("Loc.Install"),
                    Loc.T("Loc.Cancel"),
                    owner,
                    informational: true))
            {
                End();
                return;
            }

            // Shutdown runs only after the updater process has started. If LaunchUpdater throws,
            // for example because the updater is missing, the catch reports it and the application
            // keeps running.
            LaunchUpdater(packagePath, manifest.Version);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            End();
            AppDialog.Info(Loc.T("Loc.UpdaterStartFail") + "\n" + ex.Message, Loc.T("Loc.UpdateApp"), owner);
        }
    }

    private static void LaunchUpdater(string packagePath, string version)
    {
        // Trailing separators are removed so the install directory is passed without a final
        // slash.
        var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Falls back to the expected executable name in the install directory when the process
        // exposes no main module path.
        var appExe = Process.GetCurrentProcess().MainModule?.FileName
                     ?? Path.Combine(installDir, "AgendaIptv.exe");
        var updaterExe = Path.Combine(installDir, "AgendaIptv.Updater.exe");

        if (!File.Exists(updaterExe))
            throw new FileNotFoundException(Loc.T("Loc.UpdaterMissing"), updaterExe);

        // Copie hors du dossier d'installation : l'updater remplace les fichiers du dossier cible.
        var runnerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgendaIPTV", "updates", "runner");
        Directory.CreateDirectory(runnerDir);
        // Every file whose name starts with "AgendaIptv.Updater." is copied and overwritten, so
        // the copy matches the installed updater on each run.
        foreach (var file in Directory.EnumerateFiles(installDir, "AgendaIptv.Updater.*"))
            File.Copy(file, Path.Combine(runnerDir, Path.GetFileName(file)), overwrite: true);

        var runnerExe = Path.Combine(runnerDir, "AgendaIptv.Updater.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = runnerExe,
            UseShellExecute = false,
            CreateNoWindow = false,
            WorkingDirectory = runnerDir
        };
        // ArgumentList passes each value as its own argument and handles the quoting, so install,
        // executable and package paths containing spaces arrive intact as flag-value pairs.
        startInfo.ArgumentList.Add("--pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--install");
        startInfo.ArgumentList.Add(installDir);
        startInfo.ArgumentList.Add("--exe");
        startInfo.ArgumentList.Add(appExe);
        startInfo.ArgumentList.Add("--version");
        startInfo.ArgumentList.Add(version);
        startInfo.ArgumentList.Add("--package");
        startInfo.ArgumentList.Add(packagePath);

        Process.Start(startInfo);
    }

    private static bool TryBegin()
    {
        lock (Gate)
        {
            if (_busy)
                return false;
            _busy = true;
            return true;
        }
    }

    private static void End()
    {
        lock (Gate)
            _busy = false;
    }
}
