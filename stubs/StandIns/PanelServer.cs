// STAND-IN: a local Xtream-style panel. It answers player_api.php (login, categories, streams,
// series and series info) and get.php (an M3U list) from panel-data.json, and serves a short
// generated media payload for every stream URL (a live HLS window for ".m3u8" live links). It is
// not a real panel.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace AgendaPlayer.StandIns;

public sealed class PanelServer : StandInServer
{
    private readonly JsonObject _data;

    public PanelServer(string dataFile, int port = 0) : base(port) =>
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();

    /// <summary>The bytes served for any stream: 256 KiB of a repeating pattern, the same every time.</summary>
    public static byte[] Media { get; } = Enumerable.Range(0, 256 * 1024).Select(i => (byte)(i * 7 % 251)).ToArray();

    protected override Task HandleAsync(HttpListenerContext context)
    {
        var q = context.Request.QueryString;
        var path = context.Request.Url!.AbsolutePath;
        var user = _data["user"]!;
        if (path is "/player_api.php" or "/get.php" &&
            (q["username"] != (string?)user["username"] || q["password"] != (string?)user["password"]))
        {
            // Panels answer a bad login with auth 0 on the login call and 401 on the others.
            if (path == "/player_api.php" && q["action"] is null)
                return WriteJsonAsync(context.Response, new { user_info = new { auth = 0 } });
            context.Response.StatusCode = 401;
            return Task.CompletedTask;
        }

        if (path == "/get.php") return WriteTextAsync(context.Response, M3u(), "audio/x-mpegurl");
        if (path != "/player_api.php")
        {
            var parts = path.Trim('/').Split('/');
            if (parts.Length == 4 && parts[0] == "live" && parts[3].EndsWith(".m3u8"))
                return WriteTextAsync(context.Response, LiveHls(parts[3][..^5]), "application/vnd.apple.mpegurl");
            if (parts.Length == 4 && parts[0] is "live" or "movie" or "series")
                return WriteBytesAsync(context, Media, "video/mp2t");
            context.Response.StatusCode = 404;
            return Task.CompletedTask;
        }

        JsonNode? answer = q["action"] switch
        {
            null => new JsonObject
            {
                ["user_info"] = new JsonObject { ["auth"] = 1, ["status"] = user["status"]!.DeepClone(), ["exp_date"] = user["exp_date"]!.DeepClone() },
                ["server_info"] = new JsonObject { ["url"] = context.Request.Url.Host, ["port"] = context.Request.Url.Port.ToString() },
            },
            "get_live_categories" => _data["live_categories"],
            "get_vod_categories" => _data["vod_categories"],
            "get_series_categories" => _data["series_categories"],
            "get_live_streams" => _data["live"],
            "get_vod_streams" => _data["vod"],
            "get_series" => _data["series"],
            "get_series_info" => new JsonObject { ["episodes"] = _data["episodes"]![q["series_id"] ?? ""]?.DeepClone() ?? new JsonObject() },
            _ => new JsonArray(),
        };
        return WriteTextAsync(context.Response, answer!.ToJsonString(), "application/json");
    }

    private readonly DateTime _started = DateTime.UtcNow;

    /// <summary>
    /// A live HLS window as panels give for ".m3u8" stream links: three 4-second segments whose
    /// sequence moves on with the clock; each segment answers the media payload.
    /// </summary>
    private string LiveHls(string id)
    {
        var seq = (int)(DateTime.UtcNow - _started).TotalSeconds / 4;
        var sb = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:4\n#EXT-X-MEDIA-SEQUENCE:{seq}\n");
        for (var n = seq; n < seq + 3; n++) sb.Append($"#EXTINF:4.0,\n{id}_{n}.ts\n");
        return sb.ToString();
    }

    private string M3u()
    {
        var sb = new StringBuilder("#EXTM3U\n");
        string u = (string)_data["user"]!["username"]!, p = (string)_data["user"]!["password"]!;
        void Add(string list, string cats, string folder, string idName, Func<JsonNode, string> ext)
        {
            foreach (var item in _data[list]!.AsArray())
            {
                var group = _data[cats]!.AsArray().First(c => (string?)c!["category_id"] == (string?)item!["category_id"])!["category_name"];
                sb.Append($"#EXTINF:-1 tvg-logo=\"\" group-title=\"{group}\",{item!["name"]}\n");
                sb.Append($"{BaseUrl}/{folder}/{u}/{p}/{item[idName]}.{ext(item)}\n");
            }
        }

        Add("live", "live_categories", "live", "stream_id", _ => "ts");
        Add("vod", "vod_categories", "movie", "stream_id", i => (string)i["container_extension"]!);
        return sb.ToString();
    }
}
