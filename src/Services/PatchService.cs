using System.Net.Http.Json;
using System.Text.Json;
using FenleDor.Models;

namespace FenleDor.Services;

internal sealed class PatchService
{
    private readonly HttpClient _http;

    public PatchService(HttpClient http)
    {
        _http = http;
    }

    public LocalState LoadLocalState()
    {
        try
        {
            if (File.Exists(Config.LocalStatePath))
            {
                var json = File.ReadAllText(Config.LocalStatePath);
                return JsonSerializer.Deserialize<LocalState>(json, JsonOptions) ?? new LocalState();
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Failed to read local state: " + ex.Message);
        }

        return new LocalState();
    }

    public void SaveLocalState(LocalState state)
    {
        Directory.CreateDirectory(Config.InstallRoot);
        var json = JsonSerializer.Serialize(state, JsonOptions);
        File.WriteAllText(Config.LocalStatePath, json);
    }

    public async Task<UpdateManifest> FetchManifestAsync(CancellationToken ct)
    {
        Logger.Info($"Fetching manifest: {Config.ManifestUrl}");
        using var response = await _http.GetAsync(Config.ManifestUrl, ct);
        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(JsonOptions, ct)
                       ?? throw new InvalidOperationException("Manifest JSON was empty.");

        manifest.Files ??= new List<ManifestFile>();
        Logger.Info(
            $"Manifest version={manifest.Version}, publish={manifest.Publish?.ToString() ?? "(null)"}, " +
            $"description={(manifest.Description is null ? "(null)" : $"\"{manifest.Description}\"")}, " +
            $"{manifest.Files.Count} file(s).");
        return manifest;
    }

    public async Task<List<ManifestFile>> GetFilesNeedingUpdateAsync(
        UpdateManifest manifest,
        IProgress<PatchProgress>? progress,
        CancellationToken ct,
        bool forceFullHash = false)
    {
        var needed = new List<ManifestFile>();
        var total = manifest.Files.Count;
        var index = 0;

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            index++;
            if (Config.IsProtectedPath(file.Root, file.Path))
            {
                Logger.Info($"Skipping protected path: {file.Root}/{file.Path}");
                progress?.Report(new PatchProgress($"Skipping protected {file.Path}", index, total, 0, 0));
                continue;
            }

            var localPath = GetLocalPath(file);
            if (Config.IsLocallyManagedClientFile(file.Root, file.Path) && File.Exists(localPath))
            {
                progress?.Report(new PatchProgress($"Skipping local {file.Path}", index, total, 0, 0));
                continue;
            }

            progress?.Report(new PatchProgress(
                forceFullHash ? $"Verifying {file.Path}" : $"Checking {file.Path}",
                index,
                total,
                0,
                0));

            if (!File.Exists(localPath))
            {
                needed.Add(file);
                continue;
            }

            var info = new FileInfo(localPath);
            if (file.Size > 0 && info.Length != file.Size)
            {
                needed.Add(file);
                continue;
            }

            // Quick-check mode: trust file size and skip SHA scan.
            if (string.IsNullOrWhiteSpace(file.Sha256))
            {
                if (file.Size > 0 && info.Length != file.Size)
                {
                    needed.Add(file);
                }
                continue;
            }

            var hash = await HashUtil.Sha256FileAsync(localPath, ct);
            if (!HashUtil.EqualsHex(hash, file.Sha256))
            {
                needed.Add(file);
            }
        }

        Logger.Info($"{needed.Count} file(s) need update (forceFullHash={forceFullHash}).");
        return needed;
    }

    /// <summary>
    /// Read-only scan that re-hashes installed files and reports drift vs the manifest.
    /// Never deletes or downloads.
    /// </summary>
    public async Task<VerifyResult> VerifyInstallationAsync(
        UpdateManifest manifest,
        IProgress<PatchProgress>? progress,
        CancellationToken ct)
    {
        var ok = 0;
        var missing = 0;
        var mismatch = 0;
        var skipped = 0;
        var bad = new List<string>();
        var total = manifest.Files.Count;
        var i = 0;

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            i++;

            if (Config.IsProtectedPath(file.Root, file.Path))
            {
                skipped++;
                progress?.Report(new PatchProgress($"Skipping protected {file.Path}", i, total, 0, 0));
                continue;
            }

            var localPath = GetLocalPath(file);
            progress?.Report(new PatchProgress($"Verifying {file.Path}", i, total, 0, 0));

            if (!File.Exists(localPath))
            {
                missing++;
                bad.Add($"[missing] {file.Root}/{file.Path}");
                continue;
            }

            if (Config.IsLocallyManagedClientFile(file.Root, file.Path))
            {
                ok++;
                continue;
            }

            var info = new FileInfo(localPath);
            if (file.Size > 0 && info.Length != file.Size)
            {
                mismatch++;
                bad.Add($"[size] {file.Root}/{file.Path} (local {info.Length}, expected {file.Size})");
                continue;
            }

            if (string.IsNullOrWhiteSpace(file.Sha256))
            {
                ok++;
                continue;
            }

            var hash = await HashUtil.Sha256FileAsync(localPath, ct);
            if (!HashUtil.EqualsHex(hash, file.Sha256))
            {
                mismatch++;
                bad.Add($"[hash] {file.Root}/{file.Path}");
                continue;
            }

            ok++;
        }

        return new VerifyResult(ok, missing, mismatch, skipped, bad);
    }
    public async Task DownloadAndApplyAsync(
        UpdateManifest manifest,
        List<ManifestFile> files,
        IProgress<PatchProgress>? progress,
        CancellationToken ct)
    {
        var total = files.Count;
        var index = 0;

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            index++;

            var localPath = GetLocalPath(file);
            var url = ResolveFileUrl(file, manifest);
            var dir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var zstd = IsZstdEncoded(file, manifest);
            var wirePath = localPath + (zstd ? ".download.zst" : ".download");
            var tempPath = localPath + ".download";
            var downloadExpected = zstd && file.CompressedSize > 0 ? file.CompressedSize : file.Size;

            Logger.Info($"Downloading [{file.Root}] {file.Path} <- {url}{(zstd ? " (zstd)" : string.Empty)}");
            progress?.Report(new PatchProgress(
                $"Downloading {file.Path}",
                index,
                total,
                0,
                downloadExpected));

            try
            {
                DeleteIfExists(wirePath);
                if (zstd)
                {
                    DeleteIfExists(tempPath);
                }

                using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    var expected = response.Content.Headers.ContentLength ?? downloadExpected;
                    using var remote = await response.Content.ReadAsStreamAsync(ct);
                    using var local = File.Create(wirePath);

                    var buffer = new byte[81920];
                    long written = 0;
                    int read;
                    while ((read = await remote.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await local.WriteAsync(buffer.AsMemory(0, read), ct);
                        written += read;
                        progress?.Report(new PatchProgress(
                            $"Downloading {file.Path}",
                            index,
                            total,
                            written,
                            expected));
                    }
                }

                if (zstd)
                {
                    if (!string.IsNullOrWhiteSpace(file.CompressedSha256))
                    {
                        var wireHash = await HashUtil.Sha256FileAsync(wirePath, ct);
                        if (!HashUtil.EqualsHex(wireHash, file.CompressedSha256))
                        {
                            throw new InvalidOperationException(
                                $"Compressed hash mismatch for {file.Path}. " +
                                $"Expected {file.CompressedSha256}, got {wireHash}.");
                        }
                    }

                    progress?.Report(new PatchProgress(
                        $"Decompressing {file.Path}",
                        index,
                        total,
                        0,
                        file.Size > 0 ? file.Size : 1));
                    await DecompressZstdFileAsync(wirePath, tempPath, ct);
                    DeleteIfExists(wirePath);
                }
                else if (!string.Equals(wirePath, tempPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }

                    File.Move(wirePath, tempPath);
                }

                if (!string.IsNullOrWhiteSpace(file.Sha256))
                {
                    var hash = await HashUtil.Sha256FileAsync(tempPath, ct);
                    if (!HashUtil.EqualsHex(hash, file.Sha256))
                    {
                        throw new InvalidOperationException(
                            $"Hash mismatch for {file.Path}. Expected {file.Sha256}, got {hash}.");
                    }
                }

                if (file.Size > 0)
                {
                    var info = new FileInfo(tempPath);
                    if (info.Length != file.Size)
                    {
                        throw new InvalidOperationException(
                            $"Size mismatch for {file.Path}. Expected {file.Size}, got {info.Length}.");
                    }
                }

                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }

                File.Move(tempPath, localPath);
                Logger.Info($"Applied {file.Root}/{file.Path}");
            }
            catch
            {
                DeleteIfExists(wirePath);
                DeleteIfExists(tempPath);
                throw;
            }
        }

        var state = LoadLocalState();
        state.Version = PublishUtil.GetId(manifest);
        state.LastSuccessUtc = DateTimeOffset.UtcNow;
        state.LastCheckUtc = DateTimeOffset.UtcNow;
        SaveLocalState(state);
    }

    private static bool IsZstdEncoded(ManifestFile file, UpdateManifest manifest)
    {
        var encoding = file.Encoding;
        if (string.IsNullOrWhiteSpace(encoding))
        {
            encoding = manifest.Encoding;
        }

        if (string.Equals(encoding, "zstd", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(file.Url) &&
            file.Url.EndsWith(".zst", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static async Task DecompressZstdFileAsync(
        string compressedPath,
        string outputPath,
        CancellationToken ct)
    {
        using var input = File.OpenRead(compressedPath);
        using var output = File.Create(outputPath);
        await using var zstd = new ZstdSharp.DecompressionStream(
            input,
            leaveOpen: false);
        await zstd.CopyToAsync(output, ct);
        await output.FlushAsync(ct);
    }

    private static void DeleteIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort cleanup
        }
    }

    public static string GetLocalPath(ManifestFile file)
    {
        var root = Config.ResolveRoot(file.Root);
        var relative = file.Path.Replace('/', Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, relative));

        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? Directory.GetCurrentDirectory() : root);
        if (!Path.EndsInDirectorySeparator(baseDir))
        {
            baseDir += Path.DirectorySeparatorChar;
        }

        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Manifest path {file.Root}/{file.Path} resolves outside its install root.");
        }

        return full;
    }

    public string ResolveFileUrl(ManifestFile file, UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(file.Url))
        {
            var rel = file.Path.Replace('\\', '/');
            if (IsZstdEncoded(file, manifest)
                && !rel.EndsWith(".zst", StringComparison.OrdinalIgnoreCase))
            {
                rel += ".zst";
            }

            var relative = $"files/{file.Root.ToLowerInvariant()}/{rel}";
            return Config.UpdateBaseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }

        if (Uri.TryCreate(file.Url, UriKind.Absolute, out var absolute))
        {
            return absolute.ToString();
        }

        return Config.UpdateBaseUrl.TrimEnd('/') + "/" + file.Url.TrimStart('/');
    }

    public static void EnsureInstallLayout()
    {
        Directory.CreateDirectory(Config.InstallRoot);
        Directory.CreateDirectory(Config.ClientRoot);
        Directory.CreateDirectory(Config.SourceRoot);
    }

    public static bool CanLaunch()
    {
        return File.Exists(Config.ClientExe);
    }

    public static System.Diagnostics.Process LaunchClient()
    {
        if (!CanLaunch())
        {
            throw new FileNotFoundException("ClassicUO.exe not found.", Config.ClientExe);
        }

        var tiledata = Path.Combine(Config.SourceRoot, "tiledata.mul");
        if (!File.Exists(tiledata))
        {
            throw new FileNotFoundException(
                "Ultima Online data was not found (tiledata.mul).\n\n" +
                $"Expected it in:\n{Config.SourceRoot}\n\n" +
                "Click Install to download the game files.",
                tiledata);
        }

        var settingsPath = Path.Combine(Config.ClientRoot, "settings.json");
        TryNormalizeSettingsPath();

        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = Config.ClientExe,
            WorkingDirectory = Config.ClientRoot,
            UseShellExecute = true,
            Arguments = string.Join(" ",
                "-settings", QuoteProcessArg(settingsPath),
                "-ip", QuoteProcessArg("play.game-host.example"),
                "-port", 2593.ToString(),
                "-uopath", QuoteProcessArg(Config.SourceRoot))
        };

        Logger.Info($"Launching {Config.ClientExe} {startInfo.Arguments}");
        return System.Diagnostics.Process.Start(startInfo)
               ?? throw new InvalidOperationException("Failed to start ClassicUO.");
    }

    private static string QuoteProcessArg(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static void WritePlugins(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WritePropertyName("plugins");
        writer.WriteStartArray();
        if (Config.EnableRazor)
        {
            writer.WriteStringValue("RazorEnhanced/RazorEnhanced.exe");
        }

        writer.WriteEndArray();
    }

    public static void TryNormalizeSettingsPath()
    {
        var settingsPath = Path.Combine(Config.ClientRoot, "settings.json");
        EnsureSettingsFile(settingsPath);

        try
        {
            var json = File.ReadAllText(settingsPath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            bool hasIp = false;
            bool hasPort = false;
            bool hasUoPath = false;
            bool hasPlugins = false;

            using var stream = new MemoryStream();
            using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.NameEquals("ip"))
                    {
                        writer.WriteString(prop.Name, "play.game-host.example");
                        hasIp = true;
                    }
                    else if (prop.NameEquals("port"))
                    {
                        writer.WriteNumber(prop.Name, 2593);
                        hasPort = true;
                    }
                    else if (prop.NameEquals("ultimaonlinedirectory"))
                    {
                        writer.WriteString(prop.Name, Config.SourceRoot);
                        hasUoPath = true;
                    }
                    else if (prop.NameEquals("plugins"))
                    {
                        WritePlugins(writer);
                        hasPlugins = true;
                    }
                    else
                    {
                        prop.WriteTo(writer);
                    }
                }

                if (!hasIp)
                {
                    writer.WriteString("ip", "play.game-host.example");
                }

                if (!hasPort)
                {
                    writer.WriteNumber("port", 2593);
                }

                if (!hasUoPath)
                {
                    writer.WriteString("ultimaonlinedirectory", Config.SourceRoot);
                }

                if (!hasPlugins)
                {
                    WritePlugins(writer);
                }

                writer.WriteEndObject();
            }

            File.WriteAllBytes(settingsPath, stream.ToArray());
            Logger.Info(
                "settings.json → ip=play.game-host.example, port=2593, " +
                $"ultimaonlinedirectory={Config.SourceRoot}, razor={(Config.EnableRazor ? "on" : "off")}");
        }
        catch (Exception ex)
        {
            Logger.Warn($"Could not update settings.json: {ex.Message}");
        }

        EnsureDefaultProfile();
    }

    private static void EnsureDefaultProfile()
    {
        // ClassicUO saves in-game settings to <prefix>/Data/Profiles. On a fresh
        // install Profiles is empty, so the client writes nothing and appears to
        // "lose" settings when the game is closed.  Seed a default profile so
        // one-time UI changes (e.g. Status Gump style) are written to disk.
        var path = Path.Combine(Config.ClientRoot, "Data", "Profiles", "default.json");
        if (File.Exists(path))
        {
            return;
        }

        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Minimal profile that enables persistence of UI/gameplay prefs.
            // enable_music:false keeps launch quiet/less disruptive for new installs.
            File.WriteAllText(path,
                "{\n" +
                "  \"enable_music\": false,\n" +
                "  \"enable_combat_music\": false,\n" +
                "  \"use_old_status_gump\": true,\n" +
                "  \"save_healthbars\": true,\n" +
                "  \"enable_mousewheel_scale_zoom\": true,\n" +
                "  \"use_circle_of_transparency\": true,\n" +
                "  \"circle_of_transparency_radius\": 50\n" +
                "}");
            Logger.Info($"Created default profile → {path}");
        }
        catch (Exception ex)
        {
            Logger.Warn($"Could not create default profile: {ex.Message}");
        }
    }

    private static void EnsureSettingsFile(string settingsPath)
    {
        if (File.Exists(settingsPath))
        {
            return;
        }

        var settingsDir = Path.GetDirectoryName(settingsPath);
        if (!string.IsNullOrEmpty(settingsDir))
        {
            Directory.CreateDirectory(settingsDir);
        }

        var assembly = typeof(PatchService).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("settings.template.json", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("settings.template.json is not embedded in the launcher.");

        using var source = assembly.GetManifestResourceStream(resourceName)
                         ?? throw new InvalidOperationException("Could not read the embedded settings template.");
        using var file = File.Create(settingsPath);
        source.CopyTo(file);
        Logger.Info("Created settings.json from template.");
    }

    public static bool CanWriteInstallRoot(out string? error)
    {
        error = null;
        try
        {
            Directory.CreateDirectory(Config.InstallRoot);
            var probe = Path.Combine(Config.InstallRoot, ".nb_write_test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}

internal readonly record struct PatchProgress(
    string Message,
    int FileIndex,
    int FileCount,
    long BytesReceived,
    long BytesTotal);
