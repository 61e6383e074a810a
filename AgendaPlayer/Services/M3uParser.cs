/*
 * Turns an M3U playlist, fetched from an http or https link or read from a file path, into a
 * catalogue split into live, movie and series. Parse reads the text line by line and keeps the
 * latest #EXTINF line as the description of the next URL line, then forgets it. Each URL line
 * becomes one item, filed by its path and grouped by its group-title, and a category is created
 * the first time its group is seen and counted for every item in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AgendaPlayer.Models;

namespace AgendaPlayer.Services;

/// <summary>Reads an #EXTM3U list (a link or a local file) into a catalogue: groups become categories.</summary>
public static class M3uParser
{
    /// <summary>
    /// Matches key="value" pairs such as tvg-logo="a.png"; keys may hold only letters and dashes.
    /// </summary>
    private static readonly Regex Attribute = new("([a-zA-Z-]+)=\"([^\"]*)\"", RegexOptions.Compiled);

    public static async Task<LoadedCatalog> LoadAsync(string url, HttpClient http, CancellationToken ct)
    {
        var source = url.Trim();
        // Any other text, whether relative or not an http(s) URI, is read from disk as a path.
        var text = Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? await http.GetStringAsync(uri, ct).ConfigureAwait(false)
            : await File.ReadAllTextAsync(source, ct).ConfigureAwait(false);
        return Parse(text);
    }

    public static LoadedCatalog Parse(string text)
    {
        // A byte-order mark and leading blank space are skipped before the header is checked.
        if (!text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Loc.T("Loc.NotM3u"));

        var catalog = new LoadedCatalog();
        string? info = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // The #EXTINF line is kept and then skipped by the next test, like every other line
            // that starts with '#'.
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase)) info = line;
            if (line.Length == 0 || line.StartsWith('#')) continue;

            // Keys are lower-cased, so TVG-LOGO and tvg-logo both count; a name repeated within
            // one line makes ToDictionary throw.
            var attrs = Attribute.Matches(info ?? "").ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Value);
            // The title is the text after the last comma: `#EXTINF:-1 group-title="News",BBC One`
            // gives "BBC One"; with no #EXTINF the URL itself is the name.
            var comma = info is null ? -1 : info.LastIndexOf(',');
            var kind = KindOf(line);
            var group = attrs.GetValueOrDefault("group-title") is { Length: > 0 } g ? g : Loc.T("Loc.All");
            var item = new CatalogItem
            {
                Id = line,
                Name = comma >= 0 ? info![(comma + 1)..].Trim() : line,
                Kind = kind,
                Logo = attrs.GetValueOrDefault("tvg-logo") is { Length: > 0 } logo ? logo : null,
                CategoryId = $"{kind}:{group}",
                PlayUrl = line,
                ContainerExtension = Path.GetExtension(new Uri(line, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(line).AbsolutePath : line).TrimStart('.'),
            };
            var (items, categories) = kind switch
            {
                CatalogKind.Movie => (catalog.Movies, catalog.MovieCategories),
                CatalogKind.Series => (catalog.Series, catalog.SeriesCategories),
                _ => (catalog.Live, catalog.LiveCategories),
            };
            items.Add(item);
            // The category key joins kind and group, so one group title under live and movie makes
            // two categories.
            var category = categories.FirstOrDefault(c => c.Id == item.CategoryId);
            if (category is null) categories.Add(category = new CategoryItem { Id = item.CategoryId, Name = group, Kind = kind });
            category.Count++;
            info = null;
        }

        return catalog;
    }

    // Panels put movies under /movie/ and series episodes under /series/; anything else is live.
    private static CatalogKind KindOf(string url) =>
        url.Contains("/movie/", StringComparison.OrdinalIgnoreCase) ? CatalogKind.Movie
        : url.Contains("/series/", StringComparison.OrdinalIgnoreCase) ? CatalogKind.Series
        : CatalogKind.Live;
}
