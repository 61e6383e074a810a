using System;

namespace AgendaPlayer.Services;

/// <summary>Endpoint du manifeste ; vérif automatique via <see cref="AutoCheckEnabled"/>.</summary>
internal static class UpdateServerConfig
{
    /// <summary>The update server; the AGENDA_UPDATE_URL environment variable points it elsewhere.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("AGENDA_UPDATE_URL") is { Length: > 0 } url ? url : "https://updates.vendor.example";
    public const string ManifestPath = "/player/latest.json";

    public const string ProductId = "AGENDA-IPTV";

    /// <summary>Vérification silencieuse au démarrage.</summary>
    public static bool AutoCheckEnabled { get; set; } = true;

    public static string ManifestUrl => BaseUrl.TrimEnd('/') + ManifestPath;
}
