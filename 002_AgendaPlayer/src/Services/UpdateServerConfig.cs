namespace AgendaPlayer.Services;

/// <summary>Endpoint du manifeste ; vérif automatique via <see cref="AutoCheckEnabled"/>.</summary>
internal static class UpdateServerConfig
{
    public const string BaseUrl = "https://updates.vendor.example";
    public const string ManifestPath = "/player/latest.json";

    public const string ProductId = "AGENDA-IPTV";

    /// <summary>Vérification silencieuse au démarrage.</summary>
    public static bool AutoCheckEnabled { get; set; } = true;

    public static string ManifestUrl => BaseUrl.TrimEnd('/') + ManifestPath;
}
