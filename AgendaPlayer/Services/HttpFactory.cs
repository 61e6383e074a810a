using System;
using System.Net;
using System.Net.Http;

namespace AgendaPlayer.Services;

/// <summary>HTTP clients for panel requests, update checks and downloads.</summary>
internal static class HttpFactory
{
    /// <summary>A client for short requests (logins, catalogues, manifests).</summary>
    public static HttpClient Create()
    {
        var http = new HttpClient(NewHandler()) { Timeout = TimeSpan.FromSeconds(60) };
        ApplyHeaders(http);
        return http;
    }

    /// <summary>A client for large transfers: no overall timeout, the caller's token stops it.</summary>
    public static HttpClient CreateDownload()
    {
        var http = new HttpClient(NewHandler()) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        ApplyHeaders(http);
        return http;
    }

    /// <summary>Sets the player's own request headers; calling it again replaces them.</summary>
    public static void ApplyHeaders(HttpClient http)
    {
        http.DefaultRequestHeaders.UserAgent.Clear();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("AgendaPlayer/" + AppVersion.Number);
    }

    private static HttpClientHandler NewHandler() => new()
    {
        AllowAutoRedirect = true,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
    };
}
