// STAND-IN: a local update server for the player's update check and download. It serves
// /player/latest.json, computed from the package zip it was given, and the zip itself (with
// range requests). It is not the vendor's update server.
using System.Net;
using System.Security.Cryptography;

namespace AgendaPlayer.StandIns;

public sealed class UpdateServer : StandInServer
{
    private const string PackagePath = "/player/package.zip";
    private readonly byte[] _package;

    public UpdateServer(string packageZip, string version, int port = 0) : base(port)
    {
        _package = File.ReadAllBytes(packageZip);
        Version = version;
    }

    /// <summary>The version the manifest announces.</summary>
    public string Version { get; set; }

    /// <summary>Overrides the manifest's hash, for serving a package that does not match it.</summary>
    public string? Sha256Override { get; set; }

    protected override Task HandleAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        if (path == "/player/latest.json")
        {
            return WriteJsonAsync(context.Response, new
            {
                product = "AGENDA-IPTV",
                version = Version,
                packageUrl = BaseUrl + PackagePath,
                packageSha256 = Sha256Override ?? Convert.ToHexString(SHA256.HashData(_package)).ToLowerInvariant(),
                packageSize = _package.LongLength,
                notes = "Local stand-in release " + Version,
                publishedUtc = DateTimeOffset.UtcNow,
                mandatory = false,
            });
        }

        if (path == PackagePath) return WriteBytesAsync(context, _package, "application/zip");
        context.Response.StatusCode = 404;
        return Task.CompletedTask;
    }
}
