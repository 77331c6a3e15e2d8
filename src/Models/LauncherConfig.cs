/*
 * Holds the launcher's persisted settings as JSON with camelCase keys. Every setting is optional,
 * and EnableRazor stays false unless the file sets it.
 */
using System.Text.Json.Serialization;

namespace FenleDor.Models;

/// <summary>
/// Persistent launcher config.
/// </summary>
public sealed class LauncherConfig
{
    [JsonPropertyName("installRoot")]
    public string? InstallRoot { get; set; }

    [JsonPropertyName("updateBaseUrl")]
    public string? UpdateBaseUrl { get; set; }

    [JsonPropertyName("pendingRelocateFrom")]
    public string? PendingRelocateFrom { get; set; }

    /// <summary>
    /// Off by default.
    /// </summary>
    [JsonPropertyName("enableRazor")]
    public bool EnableRazor { get; set; }
}
