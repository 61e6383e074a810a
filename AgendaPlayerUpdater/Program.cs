/*
 * Updates an installed program from a zip package, running with admin rights if needed and showing
 * a small progress window with pause, resume and stop buttons. Main parses the command line,
 * relaunches itself through UAC when the install folder is not writable, then runs Run on a worker
 * thread. Run waits for the old process to exit, stops other player processes, extracts the
 * package into a temp staging folder, then copies the files over the install with a backup for
 * rollback. Afterwards it fixes matching shortcuts and starts the program. PauseSignal and a
 * CancellationTokenSource are shared between the UI buttons and the worker, which checks them
 * between files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Principal;

namespace AgendaPlayer.Updater;

/// <summary>
/// Minimal elevated installer. It waits for the running app instance to exit,
/// stops leftover player processes, replaces installed files and reopens the app.
/// </summary>
internal static partial class Program
{
    /// <summary>
    /// This overload takes the item as a Unicode path string and is used with SHCNF_PATHW for a
    /// single shortcut.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string? item, nint item2);

    /// <summary>
    /// This overload takes raw pointers, so both items can be passed as zero when no item is named,
    /// as with SHCNE_ASSOCCHANGED.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item, nint item2);

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Options opts;
        // A missing flag, a flag with no value after it, or a non-numeric pid ends here with an
        // error box and exit code 1.
        try { opts = Options.Parse(args); }
        catch (Exception ex)
        {
            MessageBox.Show("تعذّر بدء المثبّت:\n" + ex.Message, "تحديث AGENDA IPTV", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        // Without an interactive admin context, request UAC before showing any
        // installation UI. If the directory is already writable, do not re-prompt.
        if (!IsAdministrator() && !CanWriteDirectory(opts.InstallDir))
        {
            // The relaunched copy gets "--elevated" appended, so seeing it here means elevation
            // already happened and the folder is still not writable; stopping here prevents an
            // endless chain of UAC prompts.
            if (args.Any(a => string.Equals(a, "--elevated", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("تعذّر الحصول على إذن الكتابة داخل مجلد التثبيت.\n" + opts.InstallDir,
                    "تحديث AGENDA IPTV", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            try
            {
                // The current instance exits with 0 right after starting the elevated copy, which
                // takes over the install. A declined UAC prompt surfaces as an exception and leads
                // to exit code 1.
                RelaunchElevated(args);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("يلزم إذن المدير لاستبدال ملفات البرنامج.\n" + ex.Message,
                    "تحديث AGENDA IPTV", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        var pause = new PauseSignal();
        using var cancel = new CancellationTokenSource();
        var form = new Form
        {
            Text = "تحديث AGENDA IPTV",
            ClientSize = new Size(440, 150), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false,
            TopMost = true, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true
        };
        var status = new Label
        {
            Left = 16, Top = 16, Width = 408, Height = 40, TextAlign = ContentAlignment.MiddleCenter,
            Text = "جاري تثبيت " + opts.Version + "..."
        };
        var bar = new ProgressBar { Left = 16, Top = 62, Width = 408, Height = 18, Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
        var pauseBtn = new Button { Text = "إيقاف مؤقت", Left = 16, Top = 100, Width = 124, Height = 32 };
        var resumeBtn = new Button { Text = "استكمال", Left = 152, Top = 100, Width = 124, Height = 32, Enabled = false };
        var stopBtn = new Button { Text = "إيقاف كامل", Left = 288, Top = 100, Width = 136, Height = 32 };
        // While paused, the worker's progress callbacks leave this label text unchanged, so the
        // paused message stays visible.
        pauseBtn.Click += (_, _) => { pause.Pause(); pauseBtn.Enabled = false; resumeBtn.Enabled = true; status.Text = "متوقف مؤقتاً"; };
        resumeBtn.Click += (_, _) => { pause.Resume(); resumeBtn.Enabled = false; pauseBtn.Enabled = true; };
        stopBtn.Click += (_, _) =>
        {
            // Resume runs before Cancel so the paused state is cleared and progress messages show
            // again; the worker then meets the cancelled token either in PauseSignal.Wait or at
            // its next check and throws OperationCanceledException.
            pause.Resume();
            cancel.Cancel();
            pauseBtn.Enabled = resumeBtn.Enabled = stopBtn.Enabled = false;
            status.Text = "جاري إيقاف التحديث...";
        };
        form.Controls.AddRange([status, bar, pauseBtn, resumeBtn, stopBtn]);

        // Exit codes: 0 after a full install, 2 after a user stop, and 1 after a failure or if the
        // window is closed before the work finishes.
        int exit = 1;
        form.Shown += async (_, _) =>
        {
            try
            {
                // The callback runs on the worker thread, so it marshals to the UI thread with
                // BeginInvoke; the percent is clamped to 0..100 because ProgressBar.Value rejects
                // values outside its range.
                await Task.Run(() => Run(opts, pause, cancel.Token,
                    (percent, msg) => form.BeginInvoke(new Action(() =>
                    {
                        if (!pause.IsPaused) status.Text = msg;
                        bar.Value = Math.Min(Math.Max(percent, 0), 100);
                    }))));
                status.Text = "اكتمل التحديث. جاري فتح البرنامج...";
                bar.Value = 100;
                await Task.Delay(700);
                exit = 0;
                form.Close();
            }
            catch (OperationCanceledException)
            {
                // After a stop, any copied files have already been rolled back, so this reopens
                // the existing program.
                TryStart(opts.ExePath, opts.InstallDir);
                exit = 2;
                form.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل تثبيت التحديث:\n" + ex.Message, "تحديث AGENDA IPTV", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                TryStart(opts.ExePath, opts.InstallDir);
                exit = 1;
                form.Close();
            }
        };
        Application.Run(form);
        return exit;
    }

    /// <summary>
    /// A pause gate that the worker polls between steps. A non-null _hold means paused, and every
    /// waiter blocks on its task until Resume completes it.
    /// </summary>
    private sealed class PauseSignal
    {
        private readonly object _gate = new();
        private TaskCompletionSource<bool>? _hold;
        public bool IsPaused { get { lock (_gate) return _hold != null; } }
        /// <summary>
        /// Repeated Pause calls keep the same pending task, so one Resume releases every waiter.
        /// </summary>
        public void Pause() { lock (_gate) _hold ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); }
        public void Resume() { lock (_gate) { _hold?.TrySetResult(true); _hold = null; } }
        public void Wait(CancellationToken cancel)
        {
            // The loop re-reads _hold after waking, so if a new pause began right after a resume
            // the worker blocks again instead of continuing. Cancelling the token makes hold.Wait
            // throw OperationCanceledException.
            while (true)
            {
                Task? hold;
                lock (_gate) hold = _hold?.Task;
                if (hold == null) return;
                hold.Wait(cancel);
            }
        }
    }

    private static void Run(Options opts, PauseSignal pause, CancellationToken cancel, Action<int, string?> status)
    {
        status(2, "انتظار إغلاق البرنامج...");
        // Waiting is capped at two minutes; a timeout throws TimeoutException, which Main reports
        // as a failure.
        WaitForExit(opts.Pid, TimeSpan.FromMinutes(2), pause, cancel);
        cancel.ThrowIfCancellationRequested();
        StopLeftoverPlayers();
        // The package is checked only after the old process has exited and leftover players are
        // stopped, so a missing package leaves no files changed.
        if (!File.Exists(opts.PackagePath)) throw new FileNotFoundException("ملف التحديث غير موجود.", opts.PackagePath);
        Directory.CreateDirectory(opts.InstallDir);
        status(5, "استخراج الملفات...");
        ApplyPackage(opts.PackagePath, opts.InstallDir, pause, cancel, status);
        status(100, "تشغيل AGENDA IPTV...");
        // Shortcuts are updated before launch so the program starts from shortcuts that already
        // point at the install folder.
        RefreshShortcuts(opts.ExePath, opts.InstallDir);
        TryStart(opts.ExePath, opts.InstallDir);
    }

    /// <summary>
    /// Refreshes the working directory and icon of desktop/Start Menu shortcuts
    /// that already point to this installation's executable.
    /// </summary>
    private static void RefreshShortcuts(string exePath, string installDir)
    {
        try
        {
            // WScript.Shell is late-bound through COM; if its ProgID is not registered, shortcut
            // repair is skipped.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
            };
            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                foreach (string shortcutPath in Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories))
                {
                    try
                    {
                        dynamic shortcut = shell.CreateShortcut(shortcutPath);
                        string currentTarget = (string)shortcut.TargetPath;
                        // Only shortcuts whose target equals the installed executable (ignoring
                        // case) are changed; all others are left as they are.
                        if (!string.Equals(currentTarget, exePath, StringComparison.OrdinalIgnoreCase))
                            continue;
                        shortcut.WorkingDirectory = installDir;
                        // ",0" selects the first icon resource inside the executable.
                        shortcut.IconLocation = exePath + ",0";
                        shortcut.Save();
                        SHChangeNotify(0x00002000 /* SHCNE_UPDATEITEM */, 0x0005 /* SHCNF_PATHW */,
                            shortcutPath, IntPtr.Zero);
                    }
                    catch
                    {
                        // A locked personal shortcut must not block a successful
                        // file update.
                    }
                }
            }
            // This broadcast after the loop asks the shell to refresh associations and icons.
            SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // Shortcut repair is secondary: files were already installed and we
            // must still reopen AGENDA IPTV.
        }
    }

    private static void TryStart(string exePath, string installDir)
    {
        // Both the success path and the failure paths call this, so a missing executable returns
        // quietly instead of throwing.
        if (!File.Exists(exePath)) return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = installDir,
                UseShellExecute = true
            });
        }
        catch
        {
            // Launch is best-effort; the user can reopen the installed shortcut.
        }
    }

    private static void ApplyPackage(string packagePath, string installDir, PauseSignal pause,
        CancellationToken cancel, Action<int, string?> status)
    {
        // Staging and backup folders get a GUID name in the temp folder so parallel or leftover
        // runs never collide; the finally block removes both.
        string staging = Path.Combine(Path.GetTempPath(), "agenda-iptv-update-" + Guid.NewGuid().ToString("N"));
        string backup = staging + "-backup";
        Directory.CreateDirectory(staging);
        try
        {
            using (var archive = ZipFile.OpenRead(packagePath))
            {
                // Entries with an empty Name are directory entries and are skipped; their folders
                // are created from file paths below.
                var files = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested(); pause.Wait(cancel);
                    var entry = files[i];
                    string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string extractRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                    string destination = Path.GetFullPath(Path.Combine(staging, relative));
                    // An entry whose resolved path leaves the staging folder, for example one
                    // containing "..", is skipped instead of written outside it.
                    if (!destination.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, overwrite: true);
                    // Extraction covers 5 to 50 percent and is reported every 20 files. With 100
                    // files, i = 20 reports 5 + (int)(45 * 21 / 100) = 5 + 9 = 14. The Math.Max
                    // keeps the divisor at least 1.
                    if (i % 20 == 0) status(5 + (int)(45.0 * (i + 1) / Math.Max(files.Count, 1)), "استخراج الملفات...");
                }
            }

            var stagedFiles = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).ToList();
            // Each installed file is saved before it is replaced, so a stop or a failure part-way
            // puts the old install back instead of leaving old and new files mixed.
            var replaced = new List<string>();
            try
            {
                for (int i = 0; i < stagedFiles.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested(); pause.Wait(cancel);
                    string source = stagedFiles[i];
                    // Each staged path starts with the staging folder path, so cutting that prefix
                    // and the leading separator gives the path relative to the install.
                    string relative = source.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar);
                    // Any plugins.dat in the package is never copied; the installed copies under
                    // libvlc are deleted after the copy instead.
                    if (relative.EndsWith(Path.DirectorySeparatorChar + "plugins.dat", StringComparison.OrdinalIgnoreCase)
                        || relative.Equals("plugins.dat", StringComparison.OrdinalIgnoreCase)) continue;
                    string target = Path.Combine(installDir, relative);
                    string? targetDir = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(targetDir)) Directory.CreateDirectory(targetDir);
                    string saved = Path.Combine(backup, relative);
                    // Only files that already exist are backed up; a file with no backup counts as
                    // new and is deleted on rollback.
                    if (File.Exists(target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                        File.Copy(target, saved, overwrite: true);
                    }
                    // The path is recorded before CopyOver, so a copy that fails part-way is still
                    // rolled back.
                    replaced.Add(relative);
                    CopyOver(source, target);
                    // Copying covers 50 to 98 percent; with 100 files, i = 40 reports 50 +
                    // (int)(48 * 41 / 100) = 50 + 19 = 69.
                    if (i % 20 == 0) status(50 + (int)(48.0 * (i + 1) / Math.Max(stagedFiles.Count, 1)), "نسخ الملفات...");
                }
            }
            catch
            {
                foreach (string relative in replaced)
                {
                    string saved = Path.Combine(backup, relative), target = Path.Combine(installDir, relative);
                    // Rollback errors are ignored so that one locked file does not stop the rest
                    // from being restored; the original exception is then rethrown.
                    try { if (File.Exists(saved)) CopyOver(saved, target); else TryDelete(target); } catch { }
                }
                throw;
            }
            TryDelete(Path.Combine(installDir, "libvlc", "win-x64", "plugins", "plugins.dat"));
            TryDelete(Path.Combine(installDir, "libvlc", "win-x86", "plugins", "plugins.dat"));
        }
        finally
        {
            try { Directory.Delete(staging, recursive: true); } catch { }
            try { Directory.Delete(backup, recursive: true); } catch { }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // Clearing attributes first lets read-only files be deleted too.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        catch { }
    }

    private static void StopLeftoverPlayers()
    {
        // Each process with this name gets up to 15 seconds to exit on its own before it is
        // killed; errors such as access denied are ignored per process.
        foreach (var p in Process.GetProcessesByName("AgendaIptv"))
        {
            try
            {
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                if (!p.WaitForExit(15000)) p.Kill();
            }
            catch { }
            finally { p.Dispose(); }
        }
        // A short pause after the processes are gone, before files are touched.
        Thread.Sleep(400);
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static bool CanWriteDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The probe name includes this process id, so two updater instances do not use the
            // same file.
            string probe = Path.Combine(directory, ".write-probe-" + Process.GetCurrentProcess().Id);
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    private static void RelaunchElevated(string[] args)
    {
        string? exe = Application.ExecutablePath;
        if (string.IsNullOrWhiteSpace(exe)) throw new InvalidOperationException("تعذّر تحديد مسار المثبّت.");
        // Arguments are requoted because ProcessStartInfo.Arguments takes one command-line string
        // rather than an array.
        var quoted = args.Concat(["--elevated"]).Select(Quote);
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            Arguments = string.Join(" ", quoted),
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        });
        // Process.Start can return null, and that is treated as elevation not granted.
        if (process == null) throw new InvalidOperationException("لم تُقبل صلاحية المدير.");
    }

    /// <summary>
    /// Values without spaces, tabs or quotes pass unchanged; others are wrapped in quotes, embedded
    /// quotes are escaped, and trailing backslashes are doubled so they do not escape the closing
    /// quote. For example, a value "C:\My App\" becomes "C:\My App\\" inside quotes.
    /// </summary>
    private static string Quote(string value) => value.Length == 0 ? "\"\""
        : value.IndexOfAny([' ', '\t', '"']) < 0 ? value
        : "\"" + value.Replace("\"", "\\\"") + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";

    private static void WaitForExit(int pid, TimeSpan timeout, PauseSignal pause, CancellationToken cancel)
    {
        // A pid of zero or below means there is no process to wait for.
        if (pid <= 0) return;
        try
        {
            using var process = Process.GetProcessById(pid);
            var wait = Stopwatch.StartNew();
            while (!process.HasExited)
            {
                cancel.ThrowIfCancellationRequested(); pause.Wait(cancel);
                if (wait.Elapsed > timeout) throw new TimeoutException("انتهت مهلة انتظار إغلاق البرنامج.");
                // Waiting in 400 ms slices lets pause and stop take effect while the old process
                // is still running.
                process.WaitForExit(400);
            }
        }
        catch (ArgumentException) { }
    }

    private sealed class Options
    {
        public int Pid { get; init; }
        public string InstallDir { get; init; } = "";
        public string ExePath    { get; init; } = "";
        public string Version    { get; init; } = "";
        public string PackagePath { get; init; } = "";
        public static Options Parse(string[] args)
        {
            string Get(string name)
            {
                // Each flag is matched exactly and case-sensitively at its first occurrence, and
                // its value is the next argument.
                int i = Array.IndexOf(args, name);
                if (i < 0 || i + 1 >= args.Length) throw new InvalidOperationException("المعامل ناقص: " + name);
                return args[i + 1];
            }
            return new Options
            {
                Pid         = int.Parse(Get("--pid")),
                InstallDir  = Get("--install"),
                ExePath     = Get("--exe"),
                Version     = Get("--version"),
                PackagePath = Get("--package")
            };
        }
    }
}
