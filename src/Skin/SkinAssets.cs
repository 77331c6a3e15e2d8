namespace FenleDor.Skin;

/// <summary>
/// The shell's skin sources, addressed by stem name: the PNG images embedded in the
/// launcher assembly, converted to premultiplied ARGB on first use and cached.
/// </summary>
internal static class SkinAssets
{
    /// <summary>
    /// Misses are cached as null too, so a missing image is looked up only once.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> Sources =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by name and exact size; entries stay until ClearScaled.
    /// </summary>
    private static readonly Dictionary<(string, int, int), Bitmap> ScaledCache = new();

    public static Bitmap? Get(string name)
    {
        if (Sources.TryGetValue(name, out var cached)) return cached;
        Bitmap? image = null;
        try
        {
            var asm = typeof(SkinAssets).Assembly;
            // Matched by suffix so the assembly's resource namespace prefix does not matter.
            var suffix = ".Skin." + name + ".png";
            var resource = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (resource != null)
            {
                using var stream = asm.GetManifestResourceStream(resource);
                if (stream != null)
                {
                    // The decoded stream is disposed here, so the image is copied into a bitmap
                    // that owns its own pixels.
                    using var source = new Bitmap(stream);   // PNG — kept at decoded resolution
                    image = new Bitmap(source.Width, source.Height,
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    using var g = Graphics.FromImage(image);
                    // Source copy writes pixels straight in instead of blending over the empty
                    // canvas.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
                }
            }
        }
        catch { image = null; }
        Sources[name] = image;
        return image;
    }

    /// <summary>
    /// A copy stretched to exactly the given size, cached per size. The wrap mode is
    /// set on the ImageAttributes so the edges don't bleed when resampling.
    /// </summary>
    public static Bitmap? Scaled(string name, int width, int height)
    {
        if (width <= 0 || height <= 0) return null;
        var key = (name, width, height);
        // Returned bitmaps are shared cache entries; callers must not dispose them.
        if (ScaledCache.TryGetValue(key, out var cached)) return cached;
        var source = Get(name);
        if (source == null) return null;
        var output = NewCanvas(width, height, out var g);
        using (g)
        using (var attrs = EdgeClamp())
            g.DrawImage(source, new Rectangle(0, 0, width, height),
                0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attrs);
        ScaledCache[key] = output;
        return output;
    }

    /// <summary>
    /// A three-slice resize, cached per size: the end caps keep their aspect at the new
    /// height; only the middle band stretches.
    /// </summary>
    public static Bitmap? ThreeSlice(string name, int width, int height, int capSourceWidth)
    {
        if (width <= 0 || height <= 0) return null;
        // Suffixed key keeps three-slice results apart from plain scales of the same image and
        // size.
        var key = (name + "#3slice", width, height);
        if (ScaledCache.TryGetValue(key, out var cached)) return cached;
        var source = Get(name);
        if (source == null) return null;
        // Caps scale with height; a 20-pixel source cap on a 40-tall source drawn at 60 becomes 30
        // wide.
        int capW = (int)Math.Round(capSourceWidth * height / (float)source.Height);
        // Capped at half the width so the two caps never overlap; the middle band may then be zero
        // wide.
        capW = Math.Max(1, Math.Min(capW, width / 2));
        var output = NewCanvas(width, height, out var g);
        using (g)
        using (var attrs = EdgeClamp())
        {
            g.DrawImage(source, new Rectangle(0, 0, capW, height),
                0, 0, capSourceWidth, source.Height, GraphicsUnit.Pixel, attrs);
            g.DrawImage(source, new Rectangle(capW, 0, width - 2 * capW, height),
                capSourceWidth, 0, source.Width - 2 * capSourceWidth, source.Height,
                GraphicsUnit.Pixel, attrs);
            g.DrawImage(source, new Rectangle(width - capW, 0, capW, height),
                source.Width - capSourceWidth, 0, capSourceWidth, source.Height,
                GraphicsUnit.Pixel, attrs);
        }
        ScaledCache[key] = output;
        return output;
    }

    /// <summary>
    /// Render a skin PNG stretched to an exact size, uncached — the caller owns the result.
    /// </summary>
    public static Bitmap? Render(string name, Size size)
    {
        var source = Get(name);
        if (source == null || size.Width <= 0 || size.Height <= 0) return null;
        var output = NewCanvas(size.Width, size.Height, out var g);
        using (g)
        using (var attrs = EdgeClamp())
        {
            g.DrawImage(source, new Rectangle(Point.Empty, size),
                0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attrs);
        }
        return output;
    }

    /// <summary>
    /// Drop cached resampled copies.
    /// </summary>
    public static void ClearScaled()
    {
        // Any bitmap still held by a caller becomes invalid after this.
        foreach (var bitmap in ScaledCache.Values) bitmap.Dispose();
        ScaledCache.Clear();
    }

    /// <summary>
    /// A PARgb canvas — source-copy compositing (premultiplied alpha kept intact),
    /// high-quality bicubic interpolation, high-quality pixel offsets and smoothing.
    /// </summary>
    private static Bitmap NewCanvas(int width, int height, out Graphics g)
    {
        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        g = Graphics.FromImage(bitmap);
        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        return bitmap;
    }

    private static System.Drawing.Imaging.ImageAttributes EdgeClamp()
    {
        var attrs = new System.Drawing.Imaging.ImageAttributes();
        // Mirrored tiling gives the resampler edge pixels to read, so borders don't fade into
        // transparency.
        attrs.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        return attrs;
    }
}
