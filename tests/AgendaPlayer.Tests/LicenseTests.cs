/*
 * Checks PlayerLicenseGuard against a local LicenseServer reached through AGENDA_LICENSE_URL. A
 * refused key reads invalid and is not saved, and an unreachable server reads offline. It also
 * checks key normalization.
 */
using AgendaPlayer.Services.License;
using AgendaPlayer.StandIns;
using Xunit;

namespace AgendaPlayer.Tests;

public sealed class LicenseTests
{
    [Fact]
    public async Task KeyRefusedByServerIsInvalidAndNotSaved()
    {
        var data = Directory.CreateTempSubdirectory("agenda-licence-test").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        using var server = new LicenseServer();
        Environment.SetEnvironmentVariable("AGENDA_LICENSE_URL", server.BaseUrl);
        using var guard = new PlayerLicenseGuard();

        var result = await guard.TryOpenAsync("abcd-efgh");

        Assert.False(result.Ok);
        Assert.Equal("invalid", result.Status);
        Assert.Null(PlayerLicenseLocalStore.LoadKey());

        // With the server disposed, the same key reports offline rather than invalid.
        server.Dispose();
        var offline = await guard.TryOpenAsync("abcd-efgh");
        Assert.False(offline.Ok);
        Assert.Equal("offline", offline.Status);
        Environment.SetEnvironmentVariable("AGENDA_LICENSE_URL", null);
    }

    /// <summary>
    /// Both cases expect surrounding spaces, inner spaces and the leading dash to be dropped, the
    /// en dash to become a hyphen, and the letters to be upper-cased.
    /// </summary>
    [Theory]
    [InlineData(" abcd - efgh ", "ABCD-EFGH")]
    [InlineData("-abcd\u2013efgh\n", "ABCD-EFGH")]
    public void NormalizeKey(string input, string expected) =>
        Assert.Equal(expected, PlayerLicenseLocalStore.NormalizeKey(input));
}
