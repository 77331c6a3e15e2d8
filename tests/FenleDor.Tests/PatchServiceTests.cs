/*
 * Checks PatchService against the test server and a fresh install root. It covers which files need
 * an update, how plain and zstd-encoded files are downloaded, verified and installed, that a hash
 * mismatch aborts without leaving partial files or a recorded publish id, how verification counts
 * file states, how the client's settings.json is built from a template and merged, and how the
 * client process is started.
 */
using System.Text;
using System.Text.Json;
using FenleDor.Models;
using FenleDor.Services;

namespace FenleDor.Tests;

public class PatchServiceTests : InstallTest
{
    /// <summary>
    /// The client has no base address; file URLs come from Config.UpdateBaseUrl, which InstallTest
    /// points at the test server.
    /// </summary>
    private readonly PatchService _patcher = new(new HttpClient());

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>Serves five files and lays the install out so that they are OK, missing, of the wrong
    /// size, of the wrong hash and a protected profile, in that order.</summary>
    private List<ManifestFile> MixedInstall()
    {
        var files = new List<ManifestFile>
        {
            Publish("Client", "ok.dll", Bytes("same")),
            Publish("Client", "missing.dll", Bytes("new")),
            Publish("Source", "size.mul", Bytes("longer content")),
            Publish("Source", "hash.mul", Bytes("abcd")),
            Publish("Client", "Data/Profiles/me.json", Bytes("{}"))
        };
        // missing.dll is never written and the profile is absent too; it is protected, so its
        // absence must not matter.
        Write(Path.Combine(Config.ClientRoot, "ok.dll"), Bytes("same"));
        // size.mul is shorter than the published file, so a size check alone catches it.
        Write(Path.Combine(Config.SourceRoot, "size.mul"), Bytes("short"));
        // hash.mul has the published length with one byte changed, so only the hash check catches
        // it.
        Write(Path.Combine(Config.SourceRoot, "hash.mul"), Bytes("abce"));
        return files;
    }

    [Fact]
    public async Task UpdatePicksMissingWrongSizeAndWrongHashAndSkipsProtectedAndLocalFiles()
    {
        var files = MixedInstall();
        // settings.json is absent locally, so it is fetched this once.
        var settings = Publish("Client", "settings.json", Bytes("{}"));
        var manifest = new UpdateManifest { Files = files.Append(settings).ToList() };

        var needs = await _patcher.GetFilesNeedingUpdateAsync(manifest, null, default);
        // Needed files come back in manifest order; ok.dll and the protected profile are left out.
        Assert.Equal(new[] { files[1], files[2], files[3], settings }, needs);

        // Once settings.json exists locally it is never replaced, even with different contents and
        // a forced full hash.
        Write(Path.Combine(Config.ClientRoot, "settings.json"), Bytes("{\"local\":1}"));
        manifest.Files = new List<ManifestFile> { settings };
        Assert.Empty(await _patcher.GetFilesNeedingUpdateAsync(manifest, null, default, forceFullHash: true));
    }

    [Fact]
    public async Task InstallAppliesPlainAndZstdFilesAndRecordsThePublishId()
    {
        var plain = Publish("Client", "ClassicUO.exe", Bytes("client"));
        // Five thousand identical bytes, compressed with zstd and served at the default path plus
        // .zst.
        var data = Bytes(new string('x', 5000));
        var packed = new ZstdSharp.Compressor().Wrap(data).ToArray();
        Server.Files["files/source/tiledata.mul.zst"] = packed;
        // Size and Sha256 describe the decoded bytes; the Compressed fields describe the bytes
        // downloaded.
        var zstd = new ManifestFile
        {
            Root = "Source", Path = "tiledata.mul", Size = data.Length, Sha256 = Sha(data),
            Encoding = "zstd", CompressedSize = packed.Length, CompressedSha256 = Sha(packed)
        };
        var manifest = new UpdateManifest { Publish = 12, Files = { plain, zstd } };

        await _patcher.DownloadAndApplyAsync(manifest, manifest.Files, null, default);

        Assert.Equal("client", File.ReadAllText(Path.Combine(Config.ClientRoot, "ClassicUO.exe")));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Config.SourceRoot, "tiledata.mul")));
        // The manifest's publish id is recorded in local state as the string 12.
        Assert.Equal("12", _patcher.LoadLocalState().Version);
        // No temporary download files remain after the files are applied.
        Assert.Empty(Directory.GetFiles(Config.SourceRoot, "*.download*"));

        // A file without its own encoding takes the manifest's, for its URL too.
        Server.Files["files/source/art.mul.zst"] = packed;
        // art.mul names no encoding, so it takes the manifest's zstd and is fetched from its .zst
        // URL.
        var art = new ManifestFile { Root = "Source", Path = "art.mul", Size = data.Length, Sha256 = Sha(data) };
        await _patcher.DownloadAndApplyAsync(new UpdateManifest { Encoding = "zstd" }, new() { art }, null, default);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Config.SourceRoot, "art.mul")));
    }

    [Fact]
    public async Task DownloadWithWrongHashThrowsAndLeavesNoPartialFile()
    {
        // The server sends bytes whose hash differs from the one the entry expects.
        var file = Publish("Client", "ClassicUO.exe", Bytes("tampered"));
        file.Sha256 = Sha(Bytes("expected"));
        var manifest = new UpdateManifest { Publish = 3, Files = { file } };

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _patcher.DownloadAndApplyAsync(manifest, manifest.Files, null, default));
        // The client root holds no file, not even a partial one, and no version.json means no
        // publish id was recorded.
        Assert.Empty(Directory.GetFiles(Config.ClientRoot));
        Assert.False(File.Exists(Config.LocalStatePath));
    }

    [Fact]
    public async Task VerifyCountsOkMissingMismatchAndProtected()
    {
        var result = await _patcher.VerifyInstallationAsync(
            new UpdateManifest { Files = MixedInstall() }, null, default);

        // ok.dll is OK, missing.dll is missing, size.mul and hash.mul are mismatches and the
        // profile is skipped as protected.
        Assert.Equal((1, 1, 2, 1), (result.Ok, result.Missing, result.Mismatch, result.SkippedProtected));
        Assert.False(result.IsHealthy);
        // Problems cover the missing file and both mismatches; the skipped profile is not a
        // problem.
        Assert.Equal(3, result.Problems.Count);
    }

    [Fact]
    public void PlayWritesSettingsFromTheTemplate()
    {
        // With no settings.json present, the call writes one from the template, pointing the
        // client at SourceRoot with no plugins, and creates a default profile.
        PatchService.TryNormalizeSettingsPath();
        var settingsPath = Path.Combine(Config.ClientRoot, "settings.json");
        using (var doc = JsonDocument.Parse(File.ReadAllText(settingsPath)))
        {
            var root = doc.RootElement;
            Assert.Equal("play.game-host.example", root.GetProperty("ip").GetString());
            Assert.Equal(2593, root.GetProperty("port").GetInt32());
            Assert.Equal(Config.SourceRoot, root.GetProperty("ultimaonlinedirectory").GetString());
            Assert.Equal(0, root.GetProperty("plugins").GetArrayLength());
        }
        Assert.True(File.Exists(Path.Combine(Config.ClientRoot, "Data", "Profiles", "default.json")));

        // A user's own keys survive, but the plugin list is replaced by the Razor plugin alone
        // when EnableRazor is set, and the server address is set again.
        File.WriteAllText(settingsPath, "{\"username\":\"me\",\"plugins\":[\"Other.dll\"]}");
        Config.EnableRazor = true;
        PatchService.TryNormalizeSettingsPath();
        using (var doc = JsonDocument.Parse(File.ReadAllText(settingsPath)))
        {
            var root = doc.RootElement;
            Assert.Equal("me", root.GetProperty("username").GetString());
            Assert.Equal("RazorEnhanced/RazorEnhanced.exe", root.GetProperty("plugins")[0].GetString());
            Assert.Equal(1, root.GetProperty("plugins").GetArrayLength());
            Assert.Equal("play.game-host.example", root.GetProperty("ip").GetString());
        }
    }

    [Fact]
    public void PlayStartsTheClientWithItsArguments()
    {
        // Copies the ClassicUO.exe from the test's base directory into ClientExe; launching
        // without tiledata.mul in SourceRoot must fail with FileNotFoundException.
        Write(Config.ClientExe, File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClassicUO.exe")));
        Assert.Throws<FileNotFoundException>(() => PatchService.LaunchClient());

        Write(Path.Combine(Config.SourceRoot, "tiledata.mul"), Bytes("tiles"));
        // The returned process is disposed after waiting up to thirty seconds for it to exit.
        using (var client = PatchService.LaunchClient())
            Assert.True(client.WaitForExit(30000));

        // The assertions expect launched.txt to hold the client's command line on its first line
        // and its working directory on its second.
        var launched = File.ReadAllLines(Path.Combine(Config.ClientRoot, "launched.txt"));
        Assert.Equal($"-settings {Path.Combine(Config.ClientRoot, "settings.json")} -ip play.game-host.example " +
                     $"-port 2593 -uopath {Config.SourceRoot}", launched[0]);
        Assert.Equal(Config.ClientRoot, launched[1]);
    }
}
