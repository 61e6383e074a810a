namespace AgendaPlayer.Updater;

internal static partial class Program
{
    /// <summary>
    /// Replaces one installed file; a file still held by the closing player is retried for a few
    /// seconds before the error reaches the installer window.
    /// </summary>
    private static void CopyOver(string source, string target)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
                File.Copy(source, target, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < 10)
            {
                Thread.Sleep(300);
            }
        }
    }
}

/// <summary>The start-up settings that newer Windows Forms templates generate, for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
