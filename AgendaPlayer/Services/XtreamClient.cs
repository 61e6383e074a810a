/*
 * Reads an Xtream panel through player_api.php and builds play URLs for its streams. Every request
 * goes through GetAsync, which puts the escaped credentials and an optional action into the query
 * and parses the body as JSON. LoadAsync logs in first, then loads the three item lists, and only
 * then the category lists, because each category's count is taken from the items already loaded.
 * Fields are read with Text, so numbers, strings and booleans all come back as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AgendaPlayer.Models;

namespace AgendaPlayer.Services;

/// <summary>Talks to an Xtream panel: player_api.php actions and the panel's stream URLs.</summary>
public sealed class XtreamClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here.
    /// </summary>
    private readonly HttpClient _http;

    public XtreamClient(HttpClient http) => _http = http;

    /// <summary>Logs in; a refused login throws with the panel's answer.</summary>
    public async Task<XtreamSession> LoginAsync(string server, string username, string password, CancellationToken ct = default)
    {
        // A null action sends the bare credentials, which the panel answers with its login
        // information.
        using var doc = await GetAsync(server, username, password, null, ct).ConfigureAwait(false);
        // The login is refused when the root is not an object, has no user_info, or auth is not
        // "1"; true and the number 1 both read as "1".
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("user_info", out var info) || Text(info, "auth") != "1")
            throw new InvalidOperationException(Loc.T("Loc.LoginRefused"));

        // "0", an empty value or non-numeric text leave ExpiresAt null; a positive number of Unix
        // seconds becomes local time.
        var exp = Text(info, "exp_date");
        return new XtreamSession
        {
            Status = Text(info, "status"),
            ExpiresAt = long.TryParse(exp, out var unix) && unix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime
                : null,
        };
    }

    /// <summary>Logs in and loads the live, movie and series catalogue with their categories.</summary>
    public async Task<LoadedCatalog> LoadAsync(string server, string username, string password, CancellationToken ct = default)
    {
        // A refused login throws here, before any list is requested.
        var catalog = new LoadedCatalog { Session = await LoginAsync(server, username, password, ct).ConfigureAwait(false) };
        var root = Root(server);
        catalog.Live = await ItemsAsync(server, username, password, "get_live_streams", CatalogKind.Live, ct, e =>
            $"{root}/live/{username}/{password}/{Text(e, "stream_id")}.ts").ConfigureAwait(false);
        catalog.Movies = await ItemsAsync(server, username, password, "get_vod_streams", CatalogKind.Movie, ct, e =>
            $"{root}/movie/{username}/{password}/{Text(e, "stream_id")}.{Extension(e)}").ConfigureAwait(false);
        // Series carry an empty PlayUrl; their playable URLs come per episode from
        // GetEpisodesAsync.
        catalog.Series = await ItemsAsync(server, username, password, "get_series", CatalogKind.Series, ct, _ => "").ConfigureAwait(false);
        // The category lists must come after the item lists, because their counts are taken from
        // those lists.
        catalog.LiveCategories = await CategoriesAsync(server, username, password, "get_live_categories", CatalogKind.Live, catalog.Live, ct).ConfigureAwait(false);
        catalog.MovieCategories = await CategoriesAsync(server, username, password, "get_vod_categories", CatalogKind.Movie, catalog.Movies, ct).ConfigureAwait(false);
        catalog.SeriesCategories = await CategoriesAsync(server, username, password, "get_series_categories", CatalogKind.Series, catalog.Series, ct).ConfigureAwait(false);
        return catalog;
    }

    /// <summary>A series' episodes in the panel's season order.</summary>
    public async Task<List<EpisodeItem>> GetEpisodesAsync(string server, string username, string password, string seriesId, CancellationToken ct = default)
    {
        // The series id is escaped, and the rest of the action string becomes a second query
        // parameter.
        using var doc = await GetAsync(server, username, password, "get_series_info&series_id=" + Uri.EscapeDataString(seriesId), ct).ConfigureAwait(false);
        var result = new List<EpisodeItem>();
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("episodes", out var seasons) ||
            seasons.ValueKind != JsonValueKind.Object)
            return result;

        // The season's property name serves as the season label when an episode has none, and each
        // season value must be an array or EnumerateArray throws.
        foreach (var season in seasons.EnumerateObject())
        {
            foreach (var e in season.Value.EnumerateArray())
            {
                var id = Text(e, "id");
                result.Add(new EpisodeItem
                {
                    Id = id,
                    Title = Text(e, "title"),
                    Season = Text(e, "season") is { Length: > 0 } s ? s : season.Name,
                    ContainerExtension = Extension(e),
                    PlayUrl = $"{Root(server)}/series/{username}/{password}/{id}.{Extension(e)}",
                });
            }
        }

        return result;
    }

    private async Task<List<CatalogItem>> ItemsAsync(string server, string user, string pass, string action, CatalogKind kind,
        CancellationToken ct, Func<JsonElement, string> playUrl)
    {
        using var doc = await GetAsync(server, user, pass, action, ct).ConfigureAwait(false);
        // ToList runs inside the using block, so every item is built before the document is
        // disposed. A root that is not an array gives an empty list.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return new List<CatalogItem>();
        return doc.RootElement.EnumerateArray().Select(e => new CatalogItem
        {
            Id = Text(e, kind == CatalogKind.Series ? "series_id" : "stream_id"),
            Name = Text(e, "name"),
            Kind = kind,
            Logo = Text(e, kind == CatalogKind.Series ? "cover" : "stream_icon") is { Length: > 0 } logo ? logo : null,
            CategoryId = Text(e, "category_id"),
            Plot = Text(e, "plot") is { Length: > 0 } plot ? plot : null,
            IsSeries = kind == CatalogKind.Series,
            ContainerExtension = kind == CatalogKind.Live ? "ts" : Extension(e),
            PlayUrl = playUrl(e),
        }).ToList();
    }

    private async Task<List<CategoryItem>> CategoriesAsync(string server, string user, string pass, string action, CatalogKind kind,
        List<CatalogItem> items, CancellationToken ct)
    {
        using var doc = await GetAsync(server, user, pass, action, ct).ConfigureAwait(false);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return new List<CategoryItem>();
        // Each category is counted by scanning all items, and items whose category id is missing
        // from this list are counted nowhere.
        return doc.RootElement.EnumerateArray().Select(e => new CategoryItem
        {
            Id = Text(e, "category_id"),
            Name = Text(e, "category_name"),
            Kind = kind,
            Count = items.Count(i => i.CategoryId == Text(e, "category_id")),
        }).ToList();
    }

    private async Task<JsonDocument> GetAsync(string server, string user, string pass, string? action, CancellationToken ct)
    {
        var url = $"{Root(server)}/player_api.php?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(pass)}";
        if (action is not null) url += "&action=" + action;
        using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A blank body parses as JSON null, so callers take their empty or refused path; malformed
        // JSON still throws JsonException.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "null" : json);
    }

    /// <summary>"panel.example:8080/" becomes "http://panel.example:8080".</summary>
    private static string Root(string server)
    {
        var s = server.Trim().TrimEnd('/');
        return s.Contains("://", StringComparison.Ordinal) ? s : "http://" + s;
    }

    /// <summary>
    /// A missing or empty container_extension falls back to "mp4".
    /// </summary>
    private static string Extension(JsonElement e) => Text(e, "container_extension") is { Length: > 0 } ext ? ext : "mp4";

    // Panels send ids and flags as numbers or as strings; both read as text.
    private static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                _ => "",
            }
            : "";
}
