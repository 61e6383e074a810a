/*
 * Checks for and fetches application updates. CheckAsync downloads the JSON manifest, validates it
 * and compares its version with the running one, turning network, timeout and parse failures into
 * an offline result. DownloadPackageAsync takes the manifest from a check that found an update. It
 * streams the package into a ".partial" file, checking the pause flag after every chunk and
 * reconnecting with an HTTP Range request after a pause. It then verifies the SHA-256 against the
 * manifest and only then renames the file to its final name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AgendaPlayer.Services;

/// <summary>Vérification du manifeste et téléchargement du paquet.</summary>
internal static class UpdateClient
{
    /// <summary>
    /// Matching property names without regard to case lets manifest keys bind even when their
    /// casing differs from the JsonPropertyName attributes on UpdateManifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Produces one of three outcomes: Offline with a reason when the server or manifest is
    /// unusable, Available carrying the manifest when its version is newer, otherwise UpToDate with
    /// the current short version.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            using var http = HttpFactory.Create();
            HttpFactory.ApplyHeaders(http);
            // When the 25-second timeout expires, HttpClient throws TaskCanceledException, which
            // the catch filter below turns into an offline result instead of letting it propagate.
            http.Timeout = TimeSpan.FromSeconds(25);

            using var response = await http.GetAsync(UpdateServerConfig.ManifestUrl, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return UpdateCheckResult.Offline(Loc.T("Loc.UpdateHttp", (int)response.StatusCode));

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.PackageUrl))
                return UpdateCheckResult.Offline(Loc.T("Loc.UpdateBadManifest"));

            // A mismatch is refused only when the manifest names a non-blank product. A blank
            // product is accepted, and an absent "product" key keeps the ProductId default from
            // UpdateManifest.
            if (!string.Equals(manifest.Product, UpdateServerConfig.ProductId, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(manifest.Product))
            {
                return UpdateCheckResult.Offline(Loc.T("Loc.UpdateWrongProduct"));
            }

            return AppVersion.IsNewerThan(manifest.Version, AppVersion.Number)
                ? UpdateCheckResult.Available(manifest)
                : UpdateCheckResult.UpToDate(AppVersion.Short);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or JsonException)
        {
            // Offline here carries no message, unlike the HTTP and manifest failures above.
            // Exceptions of any other type are not caught and reach the caller.
            return UpdateCheckResult.Offline(null);
        }
    }

    /// <summary>Reprise HTTP range, pause cooperative et contrôle SHA256.</summary>
    public static async Task<string> DownloadPackageAsync(
        UpdateManifest manifest,
        IProgress<UpdateTransfer>? progress,
        UpdateTransferControl control)
    {
        if (string.IsNullOrWhiteSpace(manifest.PackageUrl))
            throw new InvalidOperationException(Loc.T("Loc.PackageUrlMissing"));

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgendaIPTV", "updates");
        Directory.CreateDirectory(folder);
        // Only letters, digits, '-' and '.' survive, so "1.4.0/rc 2" becomes "1.4.0rc2" and the
        // version cannot add directory separators or spaces to the file name.
        var safeVersion = Sanitize(manifest.Version);
        var destination = Path.Combine(folder, $"AGENDA-IPTV-{safeVersion}-win-x64.zip");
        // Bytes land only in the partial file. Destination is written solely by the rename after
        // the hash check, so it never holds an unverified package.
        var partial = destination + ".partial";
        var token = control.Token;

        try
        {
            using var http = HttpFactory.CreateDownload();
            long resumeFrom = 0;
            // -1 means the size is unknown. Percent then reports 0 and StatusText shows only the
            // byte count, until a Content-Length header supplies a real total.
            long contentTotal = manifest.PackageSize > 0 ? manifest.PackageSize : -1;

            // Aucune reprise : on repart de zéro.
            if (File.Exists(partial))
                File.Delete(partial);

            var lastProgressAt = TimeSpan.Zero;
            var stopwatch = Stopwatch.StartNew();

            // Each pass is one HTTP request covering the bytes still missing. The loop repeats
            // only when the inner copy stopped because of a pause, and resumeFrom carries the byte
            // count already on disk into the next Range header.
            while (true)
            {
                token.ThrowIfCancellationRequested();
                await control.WaitIfPausedAsync().ConfigureAwait(false);

                using var request = new HttpRequestMessage(HttpMethod.Get, manifest.PackageUrl);
                if (resumeFrom > 0)
                    request.Headers.Range = new RangeHeaderValue(resumeFrom, null);

                using var response = await http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    token).ConfigureAwait(false);

                // With bytes already on disk, a 200 means the server ignored Range and is sending
                // the whole file, so the count restarts at zero. Any status other than 206 then
                // goes through EnsureSuccessStatusCode. A first request must simply succeed.
                if (resumeFrom > 0 && response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // Serveur sans Range : on reprend du début.
                    resumeFrom = 0;
                }
                else if (resumeFrom > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    response.EnsureSuccessStatusCode();
                }
                else if (resumeFrom == 0)
                {
                    response.EnsureSuccessStatusCode();
                }

                var headerLength = response.Content.Headers.ContentLength;
                // On a 206 reply, Content-Length covers only the remaining bytes, so the total is
                // rebuilt. For example, 3,000,000 bytes on disk plus a header of 7,000,000 gives
                // 10,000,000. Without a positive header, the earlier total is kept.
                if (resumeFrom == 0 && headerLength is > 0)
                    contentTotal = headerLength.Value;
                else if (resumeFrom > 0 && headerLength is > 0)
                    contentTotal = resumeFrom + headerLength.Value;

                await using (var network = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                {
                    // OpenOrCreate keeps the bytes written before a pause. Truncating on a fresh
                    // start discards them when the server fell back to a full 200 response, and
                    // the seek places new data right after the kept bytes.
                    await using var file = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    if (resumeFrom == 0)
                        file.SetLength(0);
                    file.Seek(resumeFrom, SeekOrigin.Begin);

                    var buffer = new byte[81920];
                    var paused = false;

                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        // The pause flag is polled once per buffer of up to 80 KiB, so a pause
                        // takes effect after at most one more chunk is written.
                        if (control.IsPaused)
                        {
                            paused = true;
                            break;
                        }

                        var read = await network.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
                        if (read == 0)
                            break;

                        await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        resumeFrom += read;

                        // Reports are throttled to one every 80 ms, except that the chunk reaching
                        // the known total always reports, so the UI sees 100 % before verification
                        // starts.
                        if (stopwatch.Elapsed - lastProgressAt > TimeSpan.FromMilliseconds(80)
                            || (contentTotal > 0 && resumeFrom >= contentTotal))
                        {
                            lastProgressAt = stopwatch.Elapsed;
                            progress?.Report(new UpdateTransfer(Percent(resumeFrom, contentTotal), StatusText(resumeFrom, contentTotal)));
                        }
                    }

                    // A zero-length read means the body ended, which finishes the download. A
                    // pause instead disposes the stream and response, then loops back to wait and
                    // reconnect.
                    if (!paused)
                        break;
                }

                // Pause : on ferme la connexion HTTP, le fichier partiel est déjà flushé.
            }

            progress?.Report(new UpdateTransfer(100, Loc.T("Loc.DownloadVerified")));
            // ComputeSha256 yields lowercase hex, and the comparison trims the manifest value and
            // ignores case, so an uppercase hash in the manifest still matches.
            var actualSha = ComputeSha256(partial);
            // A manifest without a hash gives nothing to verify against, so the package is refused.
            if (string.IsNullOrWhiteSpace(manifest.PackageSha256)
                || !actualSha.Equals(manifest.PackageSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partial);
                throw new InvalidOperationException(Loc.T("Loc.ChecksumFail"));
            }

            if (File.Exists(destination))
                File.Delete(destination);
            File.Move(partial, destination);
            return destination;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether during a pause wait, a request or a read, removes the partial
            // file before rethrowing to the caller.
            TryDelete(partial);
            throw;
        }
    }

    /// <summary>
    /// The offset is multiplied before dividing, so integer division keeps precision. For example,
    /// 512 of 2048 bytes gives 51200 / 2048 = 25.
    /// </summary>
    private static int Percent(long offset, long total) =>
        total <= 0 ? 0 : (int)Math.Clamp(offset * 100 / total, 0, 100);

    private static string StatusText(long offset, long total) =>
        total <= 0
            ? Loc.T("Loc.DownloadingBytes", FormatBytes(offset))
            : Loc.T("Loc.DownloadingPct", Percent(offset, total), FormatBytes(offset), FormatBytes(total));

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = SHA256.HashData(stream);
        // SHA-256 produces 32 bytes, which become 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string Sanitize(string version) =>
        new(version.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.').ToArray());

    /// <summary>
    /// Below 1024 the raw byte count is shown, below 1 MiB whole kibibytes, and otherwise mebibytes
    /// to one decimal. For example, 1536 rounds to "2" and 5,242,880 gives "5.0", each followed by
    /// its unit label.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} ب";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:0} ك.ب";
        return $"{bytes / (1024.0 * 1024):0.0} م.ب";
    }
}
