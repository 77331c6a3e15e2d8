/*
 * Holds the launcher's settings as static properties and derives every install, client, data and
 * manifest path from them on each access, so changing InstallRoot or UpdateBaseUrl moves all
 * dependent paths at once. LoadLauncherConfig fills the properties from launcher.json at most once
 * per process, and SaveLauncherConfig writes them back. Files that stay with the launcher (exe,
 * log, launcher.json) always sit under DefaultInstallRoot, whatever InstallRoot is. The remaining
 * helpers map manifest root names and relative paths onto disk and mark which client files an
 * update must leave alone.
 */
using System.Text.Json;
using FenleDor.Models;
using FenleDor.Services;

namespace FenleDor;

/// <summary>
/// The launcher's settings and the paths derived from them. Saved settings live in
/// launcher.json under <see cref="DefaultInstallRoot"/>.
/// </summary>
internal static class Config
{
    /// <summary>
    /// Set before the read is tried, so a missing or unreadable file is never retried and later
    /// calls keep any values assigned since.
    /// </summary>
    private static bool _loaded;
    // The update address as launcher.json had it; a --url of this run is never written back.
    private static string? _savedUpdateBaseUrl;

    public static string InstallRoot { get; set; } = DefaultInstallRoot;
    public static string UpdateBaseUrl { get; set; } = "https://updates.game-host.example/";
    public static string? PendingRelocateFrom { get; set; }
    public static bool EnableRazor { get; set; }

    public static string DefaultInstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoDor");
    public static string InstalledLauncherExePath => Path.Combine(DefaultInstallRoot, "FenleDor.exe");
    public static string LogPath => Path.Combine(DefaultInstallRoot, "launcher.log");
    private static string LauncherConfigPath => Path.Combine(DefaultInstallRoot, "launcher.json");

    /// <summary>
    /// Paths from here on follow InstallRoot and UpdateBaseUrl, unlike the DefaultInstallRoot-based
    /// ones above.
    /// </summary>
    public static string LocalStatePath => Path.Combine(InstallRoot, "version.json");
    /// <summary>
    /// Trimming first gives exactly one slash whether or not the base ends in one: a base of host/
    /// or host both yield host/manifest.json.
    /// </summary>
    public static string ManifestUrl => UpdateBaseUrl.TrimEnd('/') + "/manifest.json";
    public static string ClientRoot => Path.Combine(InstallRoot, "ClassicUO_NB");
    public static string SourceRoot => Path.Combine(InstallRoot, "Source");
    public static string ClientExe => Path.Combine(ClientRoot, "ClassicUO.exe");
    public static string RazorInstallPath =>
        Path.Combine(ClientRoot, "Data", "Plugins", "RazorEnhanced", "RazorEnhanced.exe");

    /// <summary>Reads launcher.json once per process; later calls keep what was set since.</summary>
    public static void LoadLauncherConfig()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            // A first run has no file; the property initialisers stay in effect.
            if (!File.Exists(LauncherConfigPath))
            {
                Logger.Info("No launcher.json yet; using defaults.");
                return;
            }

            // Deserialize throws on malformed JSON before any property is assigned, so the catch
            // leaves the defaults untouched.
            var saved = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(LauncherConfigPath));
            if (saved is null) return;
            // A blank saved root keeps the current InstallRoot, but PendingRelocateFrom and
            // EnableRazor below are always taken from the file, even when null or false.
            if (!string.IsNullOrWhiteSpace(saved.InstallRoot)) InstallRoot = saved.InstallRoot!;
            _savedUpdateBaseUrl = saved.UpdateBaseUrl;
            if (!string.IsNullOrWhiteSpace(saved.UpdateBaseUrl)) UpdateBaseUrl = saved.UpdateBaseUrl!;
            PendingRelocateFrom = saved.PendingRelocateFrom;
            EnableRazor = saved.EnableRazor;
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read launcher.json; using defaults: " + ex.Message);
        }
    }

    public static void SaveLauncherConfig()
    {
        // UpdateBaseUrl is written from the value last loaded, not the current property, so an
        // address set only for this run never persists.
        var saved = new LauncherConfig
        {
            InstallRoot = InstallRoot,
            UpdateBaseUrl = _savedUpdateBaseUrl,
            PendingRelocateFrom = PendingRelocateFrom,
            EnableRazor = EnableRazor
        };
        // The folder may not exist yet on a first run; any write failure propagates to the caller.
        Directory.CreateDirectory(DefaultInstallRoot);
        File.WriteAllText(LauncherConfigPath,
            JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Case-insensitive; any root other than Client or Source falls back to InstallRoot itself.
    /// </summary>
    public static string ResolveRoot(string root) =>
        string.Equals(root, "Client", StringComparison.OrdinalIgnoreCase) ? ClientRoot
        : string.Equals(root, "Source", StringComparison.OrdinalIgnoreCase) ? SourceRoot
        : InstallRoot;

    /// <summary>The client's saved profiles, which an update never overwrites.</summary>
    public static bool IsProtectedPath(string root, string path) =>
        IsClient(root) && Normalize(path).StartsWith("Data/Profiles/", StringComparison.OrdinalIgnoreCase);

    /// <summary>The client's settings.json, which the launcher rewrites: fetched only when missing.</summary>
    public static bool IsLocallyManagedClientFile(string root, string path) =>
        IsClient(root) && string.Equals(Normalize(path), "settings.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trailing separators are trimmed only for the name test. A folder already named BrinoDor is
    /// returned as given; any other folder gets BrinoDor appended, so picking a parent never
    /// installs straight into it.
    /// </summary>
    public static string ResolveInstallRootFromUserSelection(string selected) =>
        string.Equals(Path.GetFileName(selected.TrimEnd('/', '\\')), "BrinoDor", StringComparison.OrdinalIgnoreCase)
            ? selected
            : Path.Combine(selected, "BrinoDor");

    private static bool IsClient(string root) => string.Equals(root, "Client", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lets backslash and leading-slash forms match the forward-slash prefixes above:
    /// \Data\Profiles\x becomes Data/Profiles/x.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');
}
