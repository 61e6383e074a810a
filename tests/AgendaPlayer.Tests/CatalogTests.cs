/*
 * Runs the Xtream client and the M3U parser against a local PanelServer fed from panel-data.json,
 * then checks the catalogue they build: session, counts per kind and category, play URLs and
 * episodes. Each test gets its own server and HttpClient, and Dispose releases both.
 */
using AgendaPlayer.Models;
using AgendaPlayer.Services;
using AgendaPlayer.StandIns;
using Xunit;

namespace AgendaPlayer.Tests;

public sealed class CatalogTests : IDisposable
{
    private readonly PanelServer _panel = new(Path.Combine(AppContext.BaseDirectory, "panel-data.json"));
    private readonly HttpClient _http = new();

    public void Dispose()
    {
        _panel.Dispose();
        _http.Dispose();
    }

    [Fact]
    public async Task XtreamLoginAndCatalogueLoad()
    {
        // The film URL check below expects BaseUrl with its scheme back and no doubled slash, so
        // the client has to fix up this typed form.
        var client = new XtreamClient(_http);
        // The server as typed in the dialog: no scheme, a trailing slash.
        var catalog = await client.LoadAsync(_panel.BaseUrl.Replace("http://", "") + "/", "demo", "demo-pass");

        Assert.Equal("Active", catalog.Session!.Status);
        Assert.Equal(2030, catalog.Session.ExpiresAt!.Value.Year);
        Assert.Equal(3, catalog.Live.Count);
        Assert.Equal(2, catalog.LiveCategories.Single(c => c.Name == "News").Count);
        var movie = Assert.Single(catalog.Movies);
        Assert.Equal($"{_panel.BaseUrl}/movie/demo/demo-pass/501.mp4", movie.PlayUrl);
        Assert.True(Assert.Single(catalog.Series).IsSeries);

        // Episodes come from a separate call by series id, in the order 9011 then 9012, and each
        // episode keeps its own extension, here mkv.
        var episodes = await client.GetEpisodesAsync(_panel.BaseUrl, "demo", "demo-pass", "901");
        Assert.Equal(new[] { "9011", "9012" }, episodes.Select(e => e.Id));
        Assert.EndsWith("/series/demo/demo-pass/9012.mkv", episodes[1].PlayUrl);
    }

    [Fact]
    public async Task BadLoginIsRefused()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new XtreamClient(_http).LoginAsync(_panel.BaseUrl, "demo", "wrong"));
        // Loc.T returns its key in the test build, so the message is the key of the text the
        // client chose.
        Assert.Equal("Loc.LoginRefused", error.Message);
    }

    [Fact]
    public async Task M3uListIsParsedIntoCategoriesAndKinds()
    {
        var catalog = await M3uParser.LoadAsync($"{_panel.BaseUrl}/get.php?username=demo&password=demo-pass&type=m3u_plus", _http, default);

        Assert.Equal(new[] { "News", "Sports" }, catalog.LiveCategories.Select(c => c.Name));
        Assert.Equal(3, catalog.Live.Count);
        var movie = Assert.Single(catalog.Movies);
        Assert.Equal("The Long Road", movie.Name);
        Assert.Equal(CatalogKind.Movie, movie.Kind);
        Assert.Equal("mp4", movie.ContainerExtension);
        // A plain M3U list carries no account data, so Session stays null. Text that is not a list
        // throws instead of giving an empty catalogue.
        Assert.Null(catalog.Session);
        Assert.Throws<InvalidDataException>(() => M3uParser.Parse("<html>not a list</html>"));
    }
}
