/*
 * Checks the launcher's self-update decisions against the running version: when an update is
 * offered, when the manifest demands a newer launcher, and that a download whose hash differs is
 * refused.
 */
using System.Text;
using FenleDor.Models;
using FenleDor.Services;

namespace FenleDor.Tests;

public class SelfUpdateTests : InstallTest
{
    [Fact]
    public void LauncherUpdateAndMinimumFollowTheRunningVersion()
    {
        // The assertions below rely on the running version being 1.0.0.
        Assert.Equal("1.0.0", SelfUpdateService.CurrentVersion);
        bool Offered(string? version, string? url) => SelfUpdateService.IsLauncherUpdateAvailable(
            new UpdateManifest { Launcher = new LauncherUpdateInfo { Version = version, Url = url, Sha256 = "ab" } });
        // An update is offered only for a newer version that also has a Url; no launcher section
        // means none.
        Assert.True(Offered("1.0.1", "FenleDor.exe"));
        Assert.False(Offered("1.0.0", "FenleDor.exe"));
        Assert.False(Offered("1.0.1", null));
        Assert.False(SelfUpdateService.IsLauncherUpdateAvailable(new UpdateManifest()));

        // 1.1 is above 1.0.0, an equal minimum is met, and no minimum is never unmet.
        Assert.True(SelfUpdateService.IsBelowMinLauncher(new UpdateManifest { MinLauncher = "1.1" }));
        Assert.False(SelfUpdateService.IsBelowMinLauncher(new UpdateManifest { MinLauncher = "1.0.0" }));
        Assert.False(SelfUpdateService.IsBelowMinLauncher(new UpdateManifest()));
    }

    [Fact]
    public async Task SelfUpdateRefusesAHashMismatch()
    {
        Server.Files["FenleDor.exe"] = Encoding.UTF8.GetBytes("not the launcher");
        // The expected hash is that of a single byte 1, so the served bytes cannot match.
        var info = new LauncherUpdateInfo { Version = "1.0.1", Url = "FenleDor.exe", Sha256 = Sha(new byte[] { 1 }) };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new SelfUpdateService(new HttpClient()).ApplyAndRestartAsync(info, null, default));
        Assert.StartsWith("Launcher hash mismatch", error.Message);
    }
}
