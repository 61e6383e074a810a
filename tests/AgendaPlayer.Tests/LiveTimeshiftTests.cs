/*
 * Checks LiveTimeshift against the local panel. An HLS channel is buffered into a temporary folder
 * with its own playlist, progress ends at 100, and disposing deletes the folder. A .ts stream or a
 * missing playlist gives null.
 */
using AgendaPlayer.Services;
using AgendaPlayer.StandIns;
using Xunit;

namespace AgendaPlayer.Tests;

public sealed class LiveTimeshiftTests : IDisposable
{
    private readonly PanelServer _panel = new(Path.Combine(AppContext.BaseDirectory, "panel-data.json"));

    public void Dispose() => _panel.Dispose();

    private sealed class Reports : IProgress<float>
    {
        public List<float> Values { get; } = new();
        public void Report(float value) => Values.Add(value);
    }

    [Fact]
    public async Task HlsLiveChannelIsBufferedIntoALocalPlaylist()
    {
        var progress = new Reports();
        var shift = await LiveTimeshift.StartAsync($"{_panel.BaseUrl}/live/demo/demo-pass/101.m3u8",
            TimeSpan.FromSeconds(8), progress, CancellationToken.None);

        Assert.NotNull(shift);
        // With 8 seconds requested, StartAsync returns only once at least 8 seconds are buffered.
        Assert.True(shift.BufferedSeconds >= 8);
        Assert.Equal(100, progress.Values[^1]);
        var dir = Path.GetDirectoryName(shift.PlayPath)!;
        var local = File.ReadAllText(shift.PlayPath);
        // The local playlist is an EVENT list starting at sequence 0, and segments are named by a
        // six-digit index from 000000.ts.
        Assert.Contains("#EXT-X-PLAYLIST-TYPE:EVENT", local);
        Assert.Contains("#EXT-X-MEDIA-SEQUENCE:0", local);
        Assert.Equal(PanelServer.Media, File.ReadAllBytes(Path.Combine(dir, "000000.ts")));

        await shift.DisposeAsync();
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public async Task NonHlsOrFailingSourcesGetNoTimeshift()
    {
        // Both cases expect null rather than an exception.
        Assert.Null(await LiveTimeshift.StartAsync($"{_panel.BaseUrl}/live/demo/demo-pass/101.ts",
            TimeSpan.FromSeconds(8), new Reports(), CancellationToken.None));
        Assert.Null(await LiveTimeshift.StartAsync($"{_panel.BaseUrl}/nothing/here.m3u8",
            TimeSpan.FromSeconds(8), new Reports(), CancellationToken.None));
    }
}
