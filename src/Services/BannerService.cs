using System.Text.Json;
using FenleDor.Models;

namespace FenleDor.Services;

/// <summary>A banner ready to show; the receiver owns <see cref="Image"/>.</summary>
internal sealed record BannerPick(string Key, Bitmap Image, bool Forced);

/// <summary>The shuffled deck that <see cref="BannerRotation"/> keeps across launches.</summary>
internal sealed class BannerRotationState
{
    public List<string> Queue { get; set; } = new();
    public List<string> Shown { get; set; } = new();
    public string? Last { get; set; }
}

/// <summary>What the latest manifest asks for: a forced banner, if any, and the active entries.</summary>
internal sealed record BannerPlan(ManifestBanner? Forced, IReadOnlyList<ManifestBanner> Active);

/// <summary>
/// Banner images cached under DefaultInstallRoot/banners, with one state file holding the last
/// active entries, the forced key and the rotation.
/// </summary>
internal sealed class BannerService
{
    private sealed class CacheState
    {
        public List<ManifestBanner> Active { get; set; } = new();
        public string? ForcedKey { get; set; }
        public BannerRotationState Rotation { get; set; } = new();
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly HttpClient _http;
    private readonly Random _rng = new();

    public BannerService(HttpClient http) => _http = http;

    private static string CacheDir => Path.Combine(Config.DefaultInstallRoot, "banners");
    private static string StatePath => Path.Combine(CacheDir, "banners.json");

    public BannerPlan Sync(UpdateManifest? manifest)
    {
        var active = manifest?.Banners ?? new List<ManifestBanner>();
        var forced = active.FirstOrDefault(b => b.Forced);
        var state = LoadState();
        state.Active = active;
        state.ForcedKey = forced?.Key;
        BannerRotation.Sync(state.Rotation, active.Select(b => b.Key).ToList(), _rng);
        SaveState(state);
        return new BannerPlan(forced, active);
    }

    public bool IsCached(ManifestBanner entry) => File.Exists(CachePath(entry));

    /// <summary>True once the image is in the cache; false, logged, on any failure.</summary>
    public async Task<bool> DownloadToCacheAsync(ManifestBanner entry, CancellationToken ct)
    {
        if (IsCached(entry)) return true;
        var path = CachePath(entry);
        var temp = path + ".download";
        try
        {
            Directory.CreateDirectory(CacheDir);
            var url = Uri.TryCreate(entry.Url, UriKind.Absolute, out var abs)
                ? abs.ToString()
                : Config.UpdateBaseUrl.TrimEnd('/') + "/" + entry.Url.TrimStart('/');
            using (var response = await _http.GetAsync(url, ct))
            {
                response.EnsureSuccessStatusCode();
                File.WriteAllBytes(temp, await response.Content.ReadAsByteArrayAsync(ct));
            }

            if (!string.IsNullOrWhiteSpace(entry.Sha256)
                && !HashUtil.EqualsHex(await HashUtil.Sha256FileAsync(temp, ct), entry.Sha256))
                throw new InvalidOperationException("hash mismatch");
            File.Move(temp, path);
            Logger.Info($"Banner cached: {entry.Key}");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"Banner {entry.Key} download failed: {ex.Message}");
            try { File.Delete(temp); } catch { /* best-effort */ }
            return false;
        }
    }

    public async Task<Bitmap?> LoadOrDownloadAsync(ManifestBanner entry, CancellationToken ct) =>
        await DownloadToCacheAsync(entry, ct) ? LoadImage(entry) : null;

    /// <summary>The next cached banner of the rotation, or null when none is cached.</summary>
    public BannerPick? PickNext() => PickNext(LoadState());

    private BannerPick? PickNext(CacheState state)
    {
        var key = BannerRotation.Next(state.Rotation, state.Active.Select(b => b.Key).ToList(),
            k => state.Active.Any(b => b.Key == k && IsCached(b)), _rng);
        SaveState(state);
        var entry = state.Active.FirstOrDefault(b => b.Key == key);
        var image = entry is null ? null : LoadImage(entry);
        return image is null ? null : new BannerPick(entry!.Key, image, false);
    }

    /// <summary>The saved forced banner when it is cached; otherwise the next of the rotation.</summary>
    public BannerPick? PickStartup()
    {
        var state = LoadState();
        var forced = state.Active.FirstOrDefault(b => b.Key == state.ForcedKey);
        var image = forced is not null && IsCached(forced) ? LoadImage(forced) : null;
        return image is null ? PickNext(state) : new BannerPick(forced!.Key, image, true);
    }

    private static string CachePath(ManifestBanner entry) =>
        Path.Combine(CacheDir, entry.Key + Path.GetExtension(entry.Url));

    /// <summary>Copies the image out so the cache file is not kept open.</summary>
    private static Bitmap? LoadImage(ManifestBanner entry)
    {
        try
        {
            using var stream = File.OpenRead(CachePath(entry));
            using var source = new Bitmap(stream);
            return new Bitmap(source);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Banner {entry.Key} could not be loaded: {ex.Message}");
            return null;
        }
    }

    private static CacheState LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<CacheState>(File.ReadAllText(StatePath), JsonOptions) ?? new CacheState();
        }
        catch (Exception ex)
        {
            Logger.Warn("Banner state unreadable: " + ex.Message);
        }

        return new CacheState();
    }

    private static void SaveState(CacheState state)
    {
        Directory.CreateDirectory(CacheDir);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, JsonOptions));
    }
}
