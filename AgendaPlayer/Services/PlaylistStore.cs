using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AgendaPlayer.Models;

namespace AgendaPlayer.Services;

/// <summary>
/// The saved state as one JSON file in the user's data folder. Passwords are stored encrypted
/// with a key of this user's own, kept beside the state, so they never stand there as plain text.
/// </summary>
public static class PlaylistStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgendaIPTV");

    private static string StatePath => Path.Combine(DataDirectory, "state.json");
    private static string KeyPath => Path.Combine(DataDirectory, "state.key");

    /// <summary>The saved state, or a new one when none is saved or the file cannot be read.</summary>
    public static AppState Load()
    {
        lock (Gate)
        {
            try
            {
                return File.Exists(StatePath)
                    ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(StatePath), Json) ?? new AppState()
                    : new AppState();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return new AppState();
            }
        }
    }

    /// <summary>Writes the whole state; a crash mid-write leaves the previous file in place.</summary>
    public static void Save(AppState state)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(DataDirectory);
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
            File.Move(tmp, StatePath, overwrite: true);
        }
    }

    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        using var aes = Aes.Create();
        aes.Key = Key();
        var iv = aes.IV;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), iv);
        return Convert.ToBase64String([.. iv, .. cipher]);
    }

    /// <summary>The plain password, or "" when the value is empty or was protected with another key.</summary>
    public static string Unprotect(string protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return "";
        try
        {
            var data = Convert.FromBase64String(protectedValue);
            using var aes = Aes.Create();
            aes.Key = Key();
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return "";
        }
    }

    private static byte[] Key()
    {
        lock (Gate)
        {
            if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
            Directory.CreateDirectory(DataDirectory);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(KeyPath, key);
            return key;
        }
    }
}
