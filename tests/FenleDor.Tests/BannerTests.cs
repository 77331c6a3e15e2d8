/*
 * Exercises banner rotation and the banner service that caches and picks images. BannerRotation is
 * driven with a seeded Random, so each run picks the same sequence, and with a predicate that
 * decides which keys are available. BannerService is checked end to end against the test server:
 * syncing a manifest, downloading into the cache, picking cached banners in turn, honouring a
 * forced banner and rejecting bad hashes.
 */
using FenleDor.Models;
using FenleDor.Services;

namespace FenleDor.Tests;

public class BannerTests : InstallTest
{
    /// <summary>
    /// Three keys, so one rotation cycle is three picks.
    /// </summary>
    private static readonly string[] Keys = { "a", "b", "c" };

    [Fact]
    public void RotationShowsEachKeyOnceACycleWithoutImmediateRepeats()
    {
        var state = new BannerRotationState();
        var rng = new Random(1);
        // Thirty picks are ten full cycles with every key available.
        var shown = Enumerable.Range(0, 30).Select(_ => BannerRotation.Next(state, Keys, _ => true, rng)!).ToList();

        // No key may appear twice in a row, even across a cycle boundary.
        for (int i = 1; i < shown.Count; i++) Assert.NotEqual(shown[i - 1], shown[i]);
        // Every aligned block of three is a permutation of Keys; Keys is already sorted, so
        // sorting the block makes the comparison exact.
        for (int cycle = 0; cycle < shown.Count; cycle += 3)
            Assert.Equal(Keys, shown.Skip(cycle).Take(3).OrderBy(k => k));
        // With a still queued but shown last, b must come next, so the no-repeat rule overrides
        // queue order.
        Assert.Equal("b", BannerRotation.Next(new BannerRotationState { Queue = { "a", "b" }, Last = "a" }, new[] { "a", "b" }, _ => true, rng));
    }

    [Fact]
    public void RotationSkipsUnavailableKeysRepeatsALoneKeyAndDropsRemovedOnes()
    {
        var rng = new Random(2);
        var state = new BannerRotationState();
        // Six picks span two cycles, and the unavailable b is never chosen.
        for (int i = 0; i < 6; i++) Assert.NotEqual("b", BannerRotation.Next(state, Keys, k => k != "b", rng));
        // No available key gives null rather than an exception.
        Assert.Null(BannerRotation.Next(state, Keys, _ => false, rng));

        state = new BannerRotationState();
        // With a single available key the no-repeat rule yields and the same key is returned
        // twice.
        Assert.Equal("a", BannerRotation.Next(state, Keys, k => k == "a", rng));
        Assert.Equal("a", BannerRotation.Next(state, Keys, k => k == "a", rng));

        // After Sync to a new key set, removed keys leave both Queue and Shown and the new key d
        // joins the queue.
        state = new BannerRotationState { Queue = { "a", "b" }, Shown = { "c", "b" } };
        BannerRotation.Sync(state, new[] { "a", "d" }, rng);
        Assert.Equal(new[] { "a", "d" }, state.Queue.OrderBy(k => k));
        Assert.Empty(state.Shown);
    }

    /// <summary>
    /// Renders a small solid-colour PNG, serves it under banners/&lt;key&gt;.png and returns an
    /// entry whose hash matches the served bytes.
    /// </summary>
    private ManifestBanner Serve(string key, Color color)
    {
        using var image = new Bitmap(8, 4);
        using (var g = Graphics.FromImage(image)) g.Clear(color);
        using var png = new MemoryStream();
        image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        Server.Files[$"banners/{key}.png"] = png.ToArray();
        return new ManifestBanner { Key = key, Url = $"banners/{key}.png", Sha256 = Sha(png.ToArray()) };
    }

    [Fact]
    public async Task ServicePicksCachedBannersInTurnAndHonoursAForcedOne()
    {
        // The banner cache sits under DefaultInstallRoot, which InstallTest does not redirect, so
        // earlier runs could leave cached files here.
        var cache = Path.Combine(Config.DefaultInstallRoot, "banners");
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
        var service = new BannerService(new HttpClient());
        var red = Serve("red", Color.Red);
        var blue = Serve("blue", Color.Blue);

        // No banner is marked forced, and nothing is cached yet, so PickNext has nothing to
        // return.
        var plan = service.Sync(new UpdateManifest { Banners = new() { red, blue } });
        Assert.Null(plan.Forced);
        Assert.Null(service.PickNext());
        Assert.True(await service.DownloadToCacheAsync(red, default));
        // Only cached banners can be picked: with red alone cached, red comes up.
        Assert.Equal("red", service.PickNext()!.Key);
        Assert.True(await service.DownloadToCacheAsync(blue, default));
        // Once blue is cached too, the pick moves on to it rather than repeating red.
        var next = service.PickNext()!;
        Assert.Equal("blue", next.Key);
        // The pixel check shows the picked image was decoded from the served blue PNG.
        Assert.Equal(Color.Blue.ToArgb(), next.Image.GetPixel(0, 0).ToArgb());

        red.Forced = true;
        Assert.Equal("red", service.Sync(new UpdateManifest { Banners = new() { red, blue } }).Forced!.Key);
        // A fresh service, holding none of the first one's in-memory state, still starts with the
        // forced red banner.
        var startup = new BannerService(new HttpClient()).PickStartup()!;
        Assert.Equal(("red", true), (startup.Key, startup.Forced));
        File.Delete(Path.Combine(cache, "red.png"));
    }

    [Fact]
    public async Task DownloadWithWrongHashFails()
    {
        var bad = Serve("bad", Color.Green);
        // The hash of a single zero byte, which cannot match the served PNG.
        bad.Sha256 = Sha(new byte[] { 0 });
        var service = new BannerService(new HttpClient());

        // A failed check returns false, leaves nothing in the cache, and makes LoadOrDownload
        // yield null.
        Assert.False(await service.DownloadToCacheAsync(bad, default));
        Assert.False(service.IsCached(bad));
        Assert.Null(await service.LoadOrDownloadAsync(bad, default));
    }
}
