/*
 * Checks LiveGuard's level table: out-of-range levels clamp, level 0 is off, and each level has
 * its cache, texts, badge and signal bars. It also checks the LibVLC options Apply adds, which the
 * test Media records in order.
 */
using AgendaPlayer.Services;
using LibVLCSharp.Shared;
using Xunit;

namespace AgendaPlayer.Tests;

public sealed class LiveGuardTests
{
    [Fact]
    public void LevelsClampAndEachLevelHasItsDelayTextsAndMark()
    {
        // Out-of-range levels land on the first or last level.
        Assert.Equal(1800, LiveGuard.CachingMs(-5));
        // Level 9 clamps to the last level, whose cache is 180000 ms. ToolTip(7) and Chrome(5)
        // land on level 3 in the same way.
        Assert.Equal(180000, LiveGuard.CachingMs(9));
        // Level 0 is off: no loading text, the plain LIVE badge with its live mark, and no signal
        // bars.
        Assert.False(LiveGuard.IsOn(0));
        Assert.True(LiveGuard.IsOn(1));
        Assert.Equal("", LiveGuard.LoadingText(0));
        Assert.Equal("Loc.GuardLoad2", LiveGuard.LoadingText(2));
        Assert.Equal("Loc.GuardTip3", LiveGuard.ToolTip(7));
        Assert.Equal("Loc.GuardStable", LiveGuard.Label(1));

        var off = LiveGuard.Chrome(0);
        Assert.True(off.LiveMark);
        Assert.Equal("LIVE", off.Badge);
        Assert.Equal(0, off.SignalBars);
        var strong = LiveGuard.Chrome(2);
        Assert.False(strong.LiveMark);
        Assert.Equal(("Loc.GuardBadge2", 2), (strong.Badge, strong.SignalBars));
        Assert.Equal(3, LiveGuard.Chrome(5).SignalBars);
    }

    [Fact]
    public void MediaOptionsFollowLevelSourceAndTimeshift()
    {
        // A fresh Media for each case keeps options from one call out of the next.
        static List<string> Options(int level, bool live, bool local, bool timeshift = false)
        {
            var media = new Media();
            LiveGuard.Apply(media, level, live, local, timeshift);
            return media.Options;
        }

        // A networked live source at level 2 gets 60000 ms caches plus reconnect and clock
        // options. Level 0 and films keep 1800 ms.
        Assert.Equal(new[] { ":network-caching=60000", ":live-caching=60000", ":http-reconnect", ":clock-synchro=0", ":clock-jitter=0" },
            Options(2, live: true, local: false));
        Assert.Equal(new[] { ":network-caching=1800", ":live-caching=1800" }, Options(0, live: true, local: false));
        // Films and episodes keep the short cache whatever the level.
        Assert.Equal(new[] { ":network-caching=1800", ":live-caching=1800" }, Options(3, live: false, local: false));
        // A local live file gets no options at all, unless it is a timeshift buffer, which gets
        // 2500 ms caches and the clock options.
        Assert.Empty(Options(3, live: true, local: true));
        Assert.Equal(new[] { ":file-caching=2500", ":live-caching=2500", ":network-caching=2500", ":clock-synchro=0", ":clock-jitter=0" },
            Options(3, live: true, local: true, timeshift: true));
    }
}
