using System;

namespace AgendaPlayer.Services.License;

/// <summary>Licence settings: the check is always required.</summary>
public static class PlayerLicenseConfig
{
    public static bool IsLicenseRequired => true;

    /// <summary>The licence server; the AGENDA_LICENSE_URL environment variable points it elsewhere.</summary>
    public static string ServerUrl =>
        Environment.GetEnvironmentVariable("AGENDA_LICENSE_URL") is { Length: > 0 } url ? url : "https://license.vendor.example";

    /// <summary>The page where a customer sees the state of a key.</summary>
    public static string StatusPageUrl => ServerUrl.TrimEnd('/') + "/status";
}
