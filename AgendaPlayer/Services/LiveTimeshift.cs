using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AgendaPlayer.Services;

/// <summary>
/// خط زمني مؤقّت للقنوات M3U المباشرة (حين يكون المصدر HLS).
///
/// الفكرة: بدل إبقاء تأخير 180 ثانية داخل VLC والتضحية بالعمل المباشر،
/// نحتفظ محلياً بالمقاطع فور وصولها (حتى ~20 دقيقة)، ونعرض الصورة من قرص
/// الجهاز؛ والإنترنت يواصل التحميل في الخلفية دون انقطاع.
/// </summary>
internal sealed class LiveTimeshift : IAsyncDisposable
{
    private readonly record struct Segment(int Index, string File, double Duration);

    private readonly HttpClient _http = HttpFactory.CreateDownload();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Segment> _segments = new();
    private readonly string _dir;
    private Task _loop;
    private CancellationTokenSource? _linked;
    private int _index;
    private double _targetDuration = 6;
    private bool _ready;

    public string PlayPath { get; }

    /// <summary>عدد الثواني المخزّنة فعلياً.</summary>
    public double BufferedSeconds { get; private set; }

    public bool IsRunning => _loop != null && !_loop.IsCompleted;

    private LiveTimeshift(string dir)
    {
        _dir = dir;
        PlayPath = Path.Combine(dir, "index.m3u8");
    }

    public static async Task<LiveTimeshift> StartAsync(string sourceUrl, TimeSpan target, IProgress<float> progress, CancellationToken ct)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgendaPlayer", "timeshift");
        Directory.CreateDirectory(root);
        CleanupOld(root);
        var dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);

        var shift = new LiveTimeshift(dir);
        try
        {
            var linked = shift._linked = CancellationTokenSource.CreateLinkedTokenSource(ct, shift._cts.Token);
            var playlistUrl = await shift.ResolveMediaPlaylistAsync(sourceUrl, linked.Token).ConfigureAwait(false);
            if (playlistUrl == null)
            {
                await shift.DisposeAsync().ConfigureAwait(false);
                return null;
            }

            // The follow loop runs on the linked token, so either the caller's token or
            // DisposeAsync stops it.
            shift._loop = Task.Run(() => shift.FollowAsync(playlistUrl, linked.Token), linked.Token);

            // At least 8 seconds is always buffered before start; with a 3 minute target the bar
            // reaches 100 at 180 seconds.
            var targetSec = Math.Max(8, target.TotalSeconds);
            var started = DateTime.UtcNow;
            while (!ct.IsCancellationRequested)
            {
                var have = shift.BufferedSeconds;
                // Capped at 99 so 100 is reported only on the return paths.
                var pct = (float)Math.Clamp(have * 100.0 / targetSec, 0, 99);
                progress?.Report(pct);

                // Both checks are needed because BufferedSeconds and _ready are set by the
                // background loop.
                if (have >= targetSec && shift._ready)
                {
                    progress?.Report(100);
                    return shift;
                }

                // مهلة أمان: لا ننتظر أكثر من (التخزين المستهدف + 45 ث) ثم نبدأ بما تجمّع
                if (DateTime.UtcNow - started > target + TimeSpan.FromSeconds(45) && have >= Math.Min(8, targetSec * 0.4))
                {
                    progress?.Report(100);
                    return shift;
                }

                // A follow loop that has ended, or a wait past the safety limit with too little
                // buffered, gives up the shift so the caller plays the source directly.
                if (shift._loop.IsCompleted || DateTime.UtcNow - started > target + TimeSpan.FromSeconds(45))
                    break;

                // Cancellation here throws into the first catch, which falls through to dispose
                // and return null.
                await Task.Delay(400, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // إلغاء مقصود
        }
        catch
        {
            await shift.DisposeAsync().ConfigureAwait(false);
            return null;
        }

        // Reached after cancellation or a give-up; the caller always gets either a started shift or
        // null, never a half-built one.
        await shift.DisposeAsync().ConfigureAwait(false);
        return null;
    }

    private async Task FollowAsync(string playlistUrl, CancellationToken ct)
    {
        // Segment URLs already fetched; removed again on a failed download so that segment is
        // retried next pass.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        while (!ct.IsCancellationRequested)
        {
            TimeSpan pause;
            try
            {
                var text = await _http.GetStringAsync(playlistUrl, ct).ConfigureAwait(false);

                // القائمة الرئيسية تتغيّر أحياناً (تبديل الجودة التكيّفي): نلتقط الرابط الذي أعلنه المصدر فعلياً.
                if (LooksLikeMaster(text))
                {
                    var switched = PickVariant(playlistUrl, text);
                    // A master with no usable variant ends the loop; BufferedSeconds then stays
                    // where it was.
                    if (switched == null) return;
                    playlistUrl = switched;
                    continue;
                }

                var added = await AppendNewSegmentsAsync(playlistUrl, text, seen, ct).ConfigureAwait(false);
                if (added > 0)
                {
                    WritePlaylist();
                }
                _ready = _segments.Count > 0;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // خلل إنترنت مؤقّت: إعادة المحاولة لاحقاً
            }

            // Poll at half the target duration, kept between 1 and 4 seconds: 6 s gives 3 s, 10 s
            // gives 4 s.
            pause = TimeSpan.FromSeconds(Math.Clamp(_targetDuration * 0.5, 1.0, 4.0));
            try
            {
                await Task.Delay(pause, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>يقرأ قائمة المقاطع ويحفظ الجديد منها. يُرجع عدد المقاطع المضافة.</summary>
    private async Task<int> AppendNewSegmentsAsync(string playlistUrl, string text,
        HashSet<string> seen, CancellationToken ct)
    {
        var added = 0;
        // Duration used when a URI has no preceding #EXTINF; after each segment it resets to the
        // current target duration.
        double pending = 6;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#EXT-X-ENDLIST", StringComparison.OrdinalIgnoreCase)) continue;

            if (line.StartsWith("#EXT-X-TARGETDURATION:", StringComparison.OrdinalIgnoreCase))
            {
                // 22 is the length of "#EXT-X-TARGETDURATION:".
                if (double.TryParse(line.Substring(22).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var td) && td > 0)
                    _targetDuration = td;
                continue;
            }
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // 8 is the length of "#EXTINF:"; the title after the comma is dropped.
                var v = line.Substring(8);
                var comma = v.IndexOf(',');
                if (double.TryParse((comma >= 0 ? v.Substring(0, comma) : v).Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0)
                    pending = d;
                continue;
            }
            if (line.StartsWith('#')) continue;

            var segUrl = ResolveUri(playlistUrl, line);
            if (segUrl == null || !seen.Add(segUrl)) continue;

            // Names come from a counter that only grows, so files never collide and sort in play
            // order.
            var fileName = $"{_index:000000}.ts";
            var dest = Path.Combine(_dir, fileName);
            try
            {
                await using var resp = await _http.GetStreamAsync(segUrl, ct).ConfigureAwait(false);
                // FileShare.Read lets the player open a file that is still being written.
                await using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Read);
                await resp.CopyToAsync(fs, ct).ConfigureAwait(false);
            }
            catch
            {
                seen.Remove(segUrl); // نحاول مرة أخرى في دورة لاحقة
                // Later segments wait for the next pass too, so the retried one keeps its place.
                break;
            }

            // Counted only after the whole download succeeded, so a failed segment never reaches
            // the playlist.
            _segments.Add(new Segment(_index, fileName, pending));
            _index++;
            BufferedSeconds += pending;
            pending = _targetDuration;
            added++;

            TrimOld();
        }
        return added;
    }

    /// <summary>يحذف أقدم المقاطع إذا تجاوز الحجم المخزّن الهدف.</summary>
    private void TrimOld()
    {
        // نحتفظ بما لا يقل عن 8 مقاطع حتى لا يضيع هامش الأمان.
        while (_segments.Count > 8 && BufferedSeconds - _segments[0].Duration > 20 * 60)
        {
            var old = _segments[0];
            _segments.RemoveAt(0);
            BufferedSeconds = Math.Max(0, BufferedSeconds - old.Duration);
            try { File.Delete(Path.Combine(_dir, old.File)); } catch { /* سيُحذف مع المجلد */ }
        }
    }

    /// <summary>يكتب قائمة التشغيل المحلية (تبقى مفتوحة ما دام البث شغّالاً).</summary>
    private void WritePlaylist()
    {
        if (_segments.Count == 0) return;
        var sb = new StringBuilder();
        sb.AppendLine("#EXTM3U");
        sb.AppendLine("#EXT-X-VERSION:3");
        // EVENT with no ENDLIST tells the player the list is still growing.
        sb.AppendLine("#EXT-X-PLAYLIST-TYPE:EVENT");
        sb.AppendLine("#EXT-X-ALLOW-CACHE:YES");
        sb.AppendLine("#EXT-X-TARGETDURATION:" + Math.Max(1, (int)Math.Ceiling(_targetDuration)).ToString(CultureInfo.InvariantCulture));
        // The sequence number is the first kept segment's index, so it moves forward as old
        // segments are trimmed.
        sb.AppendLine("#EXT-X-MEDIA-SEQUENCE:" + _segments[0].Index.ToString(CultureInfo.InvariantCulture));
        foreach (var s in _segments)
        {
            sb.AppendLine("#EXTINF:" + s.Duration.ToString("0.###", CultureInfo.InvariantCulture) + ",");
            sb.AppendLine(s.File);
        }
        // The full text goes to a temp file first so the player never reads a half-written
        // index.m3u8.
        var tmp = PlayPath + ".tmp";
        File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
        try
        {
            File.Move(tmp, PlayPath, overwrite: true);
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// يطلب رابط الـ HLS إلى ملفه النهائي. بعض المشغلات تقدّم الملف بعنوان استضافة/ترويج
    /// وليس برابط .m3u8 مباشر؛ لا يُفعَّل المخزن المؤقت إلا إذا كان الملف نفسه قائمة HLS.
    /// </summary>
    private async Task<string> ResolveMediaPlaylistAsync(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The URL after redirects is the base for relative segment paths.
        var finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? url;
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
        // Answers larger than 512000 bytes are treated as media, not a playlist, and disable
        // timeshift.
        if (response.Content.Headers.ContentLength is > 512000) return null;

        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (text.Length > 512000) return null;
        if (LooksLikeMaster(text) || LooksLikeMediaPlaylist(text))
            return LooksLikeMaster(text) ? PickVariant(finalUrl, text) : finalUrl;
        // بعض الخوادم تقدّم m3u8 بدون أسطر داخلية واضحة: نعتمد على نوع المحتوى أو امتداد الرابط.
        return mediaType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) ||
               mediaType.Contains("m3u8", StringComparison.OrdinalIgnoreCase) ||
               finalUrl.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ? finalUrl : null;
    }

    private static bool LooksLikeMaster(string text) =>
        text.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeMediaPlaylist(string text) =>
        text.Contains("#EXTINF", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("#EXT-X-TARGETDURATION", StringComparison.OrdinalIgnoreCase);

    /// <summary>يختار من القائمة الرئيسية أعلى جودة (أكبر BANDWIDTH).</summary>
    private static string PickVariant(string playlistUrl, string text)
    {
        string best = null;
        var bestBw = -1;
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (!line.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase)) continue;
            var bw = 0;
            var bi = line.IndexOf("BANDWIDTH=", StringComparison.OrdinalIgnoreCase);
            if (bi >= 0)
            {
                var rest = line[(bi + 10)..];
                var end = rest.IndexOfAny(new[] { ',', ' ' });
                int.TryParse((end >= 0 ? rest[..end] : rest).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out bw);
            }
            string uri = null;
            for (var j = i + 1; j < lines.Length; j++)
            {
                var l = lines[j].Trim();
                if (l.Length == 0 || l.StartsWith('#')) continue;
                uri = l;
                break;
            }
            // Using >= means that among equal bandwidths, and variants with no BANDWIDTH, the last
            // one listed wins.
            if (uri != null && bw >= bestBw)
            {
                bestBw = bw;
                best = ResolveUri(playlistUrl, uri);
            }
        }
        return best;
    }

    private static string ResolveUri(string baseUrl, string reference)
    {
        if (Uri.TryCreate(reference, UriKind.Absolute, out var absolute)) return absolute.ToString();
        // Relative references resolve against the playlist URL, so "seg1.ts" beside a
        // ".../live/index.m3u8" becomes ".../live/seg1.ts".
        if (!Uri.TryCreate(new Uri(baseUrl), reference, out var combined)) return null;
        return combined.ToString();
    }

    private static void CleanupOld(string root)
    {
        // نحذف ما هو أقدم من 6 ساعات فقط، حتى لا يحذف مجلداً لعملية أخرى.
        try
        {
            var cutoff = DateTime.UtcNow.AddHours(-6);
            foreach (var d in Directory.EnumerateDirectories(root))
            {
                if (Directory.GetCreationTimeUtc(d) < cutoff)
                    Directory.Delete(d, recursive: true);
            }
        }
        catch { /* غير حرج */ }
    }

    public async ValueTask DisposeAsync()
    {
        try { _cts.Cancel(); } catch { }
        if (_loop != null)
        {
            // Wait for the loop before disposing the client and deleting the folder, so no
            // download is still writing into it.
            try { await _loop.ConfigureAwait(false); } catch { }
        }
        _http.Dispose();
        _linked?.Dispose();
        _cts.Dispose();
        try
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, recursive: true);
        }
        catch { }
    }
}
