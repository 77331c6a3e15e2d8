/*
 * Checks how Config persists and resolves settings: what SaveLauncherConfig writes, that a
 * repeated LoadLauncherConfig keeps values set since the first, and the path rules for roots,
 * protected profiles, settings.json, user-picked folders and the manifest address.
 */
using System.Text.Json;
using FenleDor.Models;

namespace FenleDor.Tests;

public class ConfigTests : InstallTest
{
    [Fact]
    public void SavesInstallFolderAndRazorButNotThisRunsUrl()
    {
        // May already have run earlier in this process; either way later loads are no-ops.
        Config.LoadLauncherConfig();
        Config.InstallRoot = Path.Combine(Temp, "Chosen");
        Config.UpdateBaseUrl = "http://127.0.0.1:1/this-run-only/";
        Config.EnableRazor = true;
        Config.SaveLauncherConfig();
        // MainForm loads again after Program.Main applied the command line.
        Config.InstallRoot = Path.Combine(Temp, "This run");
        // Because the first load marked the file as read, this one leaves the in-memory root and
        // URL as set, which the last two asserts confirm.
        Config.LoadLauncherConfig();

        var saved = JsonSerializer.Deserialize<LauncherConfig>(
            File.ReadAllText(Path.Combine(Config.DefaultInstallRoot, "launcher.json")))!;
        Assert.Equal(Path.Combine(Temp, "Chosen"), saved.InstallRoot);
        Assert.True(saved.EnableRazor);
        // The run's URL was never loaded from launcher.json, so nothing is written for it.
        Assert.Null(saved.UpdateBaseUrl);
        Assert.Equal(Path.Combine(Temp, "This run"), Config.InstallRoot);
        Assert.Equal("http://127.0.0.1:1/this-run-only/", Config.UpdateBaseUrl);
    }

    [Fact]
    public void PathRules()
    {
        Assert.Equal(Config.ClientRoot, Config.ResolveRoot("client"));
        Assert.Equal(Config.SourceRoot, Config.ResolveRoot("SOURCE"));
        Assert.Equal(Config.InstallRoot, Config.ResolveRoot("Other"));

        // Backslashes and lowercase still count as the protected Data/Profiles folder.
        Assert.True(Config.IsProtectedPath("Client", @"data\profiles\me.json"));
        Assert.False(Config.IsProtectedPath("Source", "Data/Profiles/me.json"));
        Assert.False(Config.IsProtectedPath("Client", "Data/Client.exe"));

        Assert.True(Config.IsLocallyManagedClientFile("Client", "Settings.JSON"));
        Assert.False(Config.IsLocallyManagedClientFile("Source", "settings.json"));
        // Only the top-level settings.json is managed locally.
        Assert.False(Config.IsLocallyManagedClientFile("Client", "Data/settings.json"));

        // A parent folder gets BrinoDor appended; one already named BrinoDor is kept unchanged.
        Assert.Equal(Path.Combine("/games", "BrinoDor"), Config.ResolveInstallRootFromUserSelection("/games"));
        Assert.Equal("/games/BrinoDor", Config.ResolveInstallRootFromUserSelection("/games/BrinoDor"));

        Config.UpdateBaseUrl = "http://127.0.0.1:1/";
        Assert.Equal("http://127.0.0.1:1/manifest.json", Config.ManifestUrl);
    }
}
