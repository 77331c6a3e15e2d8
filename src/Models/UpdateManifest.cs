/*
 * Data shapes that System.Text.Json reads from the update server's manifest: the manifest itself,
 * one entry per installable file, an optional launcher self-update and optional banner images.
 * Each property's JSON name comes from its attribute, so renaming a C# property does not change
 * the wire format. Absent numbers default to zero and absent strings to null or empty string, as
 * each initialiser shows.
 */
using System.Text.Json.Serialization;

namespace FenleDor.Models;

/// <summary>
/// The update server's manifest.json.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// A free-form release id, used only when Publish is absent.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>Published id; takes precedence over <see cref="Version"/> when set.</summary>
    [JsonPropertyName("publish")]
    public long? Publish { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Lowest launcher version that may apply this manifest; compared against the running launcher.
    /// </summary>
    [JsonPropertyName("minLauncher")]
    public string? MinLauncher { get; set; }

    /// <summary>Default encoding for files that name none (<c>zstd</c> or null).</summary>
    [JsonPropertyName("encoding")]
    public string? Encoding { get; set; }

    [JsonPropertyName("launcher")]
    public LauncherUpdateInfo? Launcher { get; set; }

    /// <summary>
    /// A manifest with no files key yields an empty list rather than null.
    /// </summary>
    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new();

    [JsonPropertyName("banners")]
    public List<ManifestBanner>? Banners { get; set; }
}

/// <summary>
/// One file to install: Root and Path locate it on disk, Size and Sha256 describe the decoded
/// bytes, and the Compressed fields describe the bytes actually downloaded when an encoding
/// applies.
/// </summary>
public sealed class ManifestFile
{
    /// <summary><c>Client</c> or <c>Source</c>.</summary>
    [JsonPropertyName("root")]
    public string Root { get; set; } = "";

    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>Absolute, or relative to the update address; by default files/&lt;root&gt;/&lt;path&gt;.</summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>
    /// Size of the decoded file, checked against the file on disk.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("encoding")]
    public string? Encoding { get; set; }

    /// <summary>
    /// Used only when the file is fetched encoded; zero when it is sent plain.
    /// </summary>
    [JsonPropertyName("compressedSize")]
    public long CompressedSize { get; set; }

    [JsonPropertyName("compressedSha256")]
    public string? CompressedSha256 { get; set; }
}

/// <summary>
/// The launcher's own update; no offer is made when Url is missing or the version is not newer than
/// the running one.
/// </summary>
public sealed class LauncherUpdateInfo
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("encoding")]
    public string? Encoding { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("compressedSize")]
    public long CompressedSize { get; set; }

    [JsonPropertyName("compressedSha256")]
    public string? CompressedSha256 { get; set; }
}

/// <summary>
/// A banner image; Key names it in the rotation and in the local cache.
/// </summary>
public sealed class ManifestBanner
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    /// <summary>
    /// Compared with the downloaded bytes; a mismatch leaves the banner uncached.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    /// <summary>Shown instead of the rotation while the server marks it.</summary>
    [JsonPropertyName("forced")]
    public bool Forced { get; set; }
}
