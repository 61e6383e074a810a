/*
 * Exercises the update path end to end against a local UpdateServer. The constructor zips a
 * package holding a new AgendaIptv.dll and a plugins cache, serves it as version 99.0.0 and points
 * AGENDA_UPDATE_URL at the server. UpdateClient tests then check, download, verify and pause
 * transfers, and a final test runs the real updater executable under Mono to unpack the same zip.
 * xUnit builds a new instance per test, so each test gets its own temp folder and server, which
 * Dispose tears down.
 */
using System.Diagnostics;
using System.IO.Compression;
using AgendaPlayer.Services;
using AgendaPlayer.StandIns;
using Xunit;

// The tests set process-wide environment variables (data folder, server addresses).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgendaPlayer.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Unique temp folder per test instance, holding the data folder, the package source, the zip
    /// and the install target.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("agenda-update-test").FullName;
    private readonly UpdateServer _server;

    public UpdateTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        var zip = Path.Combine(_dir, "package.zip");
        Directory.CreateDirectory(Path.Combine(_dir, "pkg", "plugins"));
        File.WriteAllText(Path.Combine(_dir, "pkg", "AgendaIptv.dll"), "new build");
        // The cache is packaged on purpose so the updater test can prove it is left out of the
        // install.
        File.WriteAllText(Path.Combine(_dir, "pkg", "plugins", "plugins.dat"), "stale cache");
        ZipFile.CreateFromDirectory(Path.Combine(_dir, "pkg"), zip);
        // 99.0.0 is above the running version, so a check reports an update unless a test lowers
        // it.
        _server = new UpdateServer(zip, "99.0.0");
        Environment.SetEnvironmentVariable("AGENDA_UPDATE_URL", _server.BaseUrl);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("AGENDA_UPDATE_URL", null);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task CheckFindsNewerVersionThenDownloadsAndVerifiesIt()
    {
        var result = await UpdateClient.CheckAsync();
        Assert.True(result.Reachable);
        Assert.True(result.UpdateAvailable);
        Assert.Equal("99.0.0", result.Manifest!.Version);

        var path = await UpdateClient.DownloadPackageAsync(result.Manifest, null, new UpdateTransferControl());
        // The downloaded file must match the served zip byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "package.zip")), File.ReadAllBytes(path));
    }

    [Fact]
    public async Task CheckAgainstSameVersionIsUpToDate()
    {
        // Advertising the running version makes the versions equal, which must count as up to
        // date.
        _server.Version = AppVersion.Number;
        var result = await UpdateClient.CheckAsync();
        Assert.True(result.Reachable);
        Assert.False(result.UpdateAvailable);
        Assert.Equal("Loc.UpToDate", result.Message);
    }

    [Fact]
    public async Task CheckWithServerDownIsOffline()
    {
        // With the server stopped the request fails, which must read as unreachable rather than as
        // an error.
        _server.Dispose();
        var result = await UpdateClient.CheckAsync();
        Assert.False(result.Reachable);
        Assert.False(result.UpdateAvailable);
    }

    [Theory]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000")]
    [InlineData("")]
    public async Task DownloadWithWrongOrMissingHashIsRefused(string hash)
    {
        // Both a wrong hash and an empty one must be refused with the checksum message.
        _server.Sha256Override = hash;
        var manifest = (await UpdateClient.CheckAsync()).Manifest!;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdateClient.DownloadPackageAsync(manifest, null, new UpdateTransferControl()));
        Assert.Equal("Loc.ChecksumFail", error.Message);
    }

    [Fact]
    public async Task PausedDownloadWaitsForResumeThenCompletes()
    {
        var manifest = (await UpdateClient.CheckAsync()).Manifest!;
        var control = new UpdateTransferControl();
        control.Pause();
        var download = UpdateClient.DownloadPackageAsync(manifest, null, control);
        // The delay gives an unpaused download time to finish, so an incomplete task shows the
        // pause held.
        await Task.Delay(200);
        Assert.False(download.IsCompleted);
        control.Resume();
        Assert.True(File.Exists(await download));
    }

    /// <summary>
    /// Cases: a leading v is accepted and 10 beats 9 numerically; 1.2.0 equals 1.2; unparsable
    /// input is never newer.
    /// </summary>
    [Theory]
    [InlineData("v1.10.0", "1.9.3", true)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("garbage", "1.0.0", false)]
    public void VersionComparison(string candidate, string current, bool newer) =>
        Assert.Equal(newer, AppVersion.IsNewerThan(candidate, current));

    [Fact]
    public void UpdaterAppliesPackageUnderMono()
    {
        // Climbs from the test output folder to the updater's net48 Debug build.
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../AgendaPlayerUpdater/bin/Debug/net48/AgendaIptv.Updater.exe"));
        var install = Path.Combine(_dir, "install");
        // With no DISPLAY set, xvfb-run supplies a virtual X server; -a makes it pick a free
        // server number.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } ? "mono" : "xvfb-run")
        {
            UseShellExecute = false,
        };
        if (start.FileName == "xvfb-run") { start.ArgumentList.Add("-a"); start.ArgumentList.Add("mono"); }
        foreach (var a in new[] { exe, "--pid", "0", "--install", install, "--exe", Path.Combine(install, "none.exe"),
                     "--version", "99.0.0", "--package", Path.Combine(_dir, "package.zip") })
            start.ArgumentList.Add(a);

        using var process = Process.Start(start)!;
        // WaitForExit returns false if the updater is still running after 120 seconds.
        Assert.True(process.WaitForExit(120_000));
        Assert.Equal(0, process.ExitCode);
        Assert.Equal("new build", File.ReadAllText(Path.Combine(install, "AgendaIptv.dll")));
        // A packaged plugin cache is never copied over the installed one.
        Assert.False(File.Exists(Path.Combine(install, "plugins", "plugins.dat")));
    }
}
