using System.IO;
using System.Linq;

namespace AgendaPlayer.Services.License;

/// <summary>The activated key, kept beside the player's saved state.</summary>
public static class PlayerLicenseLocalStore
{
    public static string KeyPath => Path.Combine(PlaylistStore.DataDirectory, "license.key");

    public static string? LoadKey()
    {
        try
        {
            return File.Exists(KeyPath) ? NormalizeKey(File.ReadAllText(KeyPath)) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static void SaveKey(string key)
    {
        Directory.CreateDirectory(PlaylistStore.DataDirectory);
        File.WriteAllText(KeyPath, NormalizeKey(key));
    }

    /// <summary>
    /// Upper case, no white space, typographic dashes read as '-', and no dash at either end:
    /// " abcd – efgh " becomes "ABCD-EFGH".
    /// </summary>
    public static string NormalizeKey(string? text)
    {
        var chars = (text ?? "")
            .Where(c => !char.IsWhiteSpace(c))
            .Select(c => c is '\u2010' or '\u2011' or '\u2012' or '\u2013' or '\u2014' or '\u2212' ? '-' : char.ToUpperInvariant(c))
            .ToArray();
        return new string(chars).Trim('-');
    }
}
