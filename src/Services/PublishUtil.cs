/*
 * Turns manifest and local version strings into one comparable publish id, formats it for display,
 * and decides whether a remote release is newer. GetId picks the id from the manifest, and
 * NormalizeId reduces any string to a bare id or "0". The Format and IsRemoteNewer overloads build
 * on those two, so every id is normalized before it is shown or compared.
 */
using FenleDor.Models;

namespace FenleDor.Services;

/// <summary>
/// Human-facing "publish id" for UI and version checks. Authoritative value is
/// <see cref="UpdateManifest.Publish"/> when the server sets it; otherwise <see cref="UpdateManifest.Version"/>.
/// Empty, <c>0</c>, <c>0.0.0</c>, and <c>unknown</c> all mean no service release yet.
/// </summary>
internal static class PublishUtil
{
    public static string GetId(UpdateManifest manifest)
    {
        // A non-null Publish always wins, even when Version also holds a value.
        if (manifest.Publish is { } pub)
            return pub.ToString();
        return NormalizeId(manifest.Version);
    }

    /// <summary>
    /// Normalize a version or id string for comparison and display.
    /// Returns <c>"0"</c> when there is no real published build.
    /// </summary>
    public static string NormalizeId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)
            || raw == "0.0.0"
            || raw == "0"
            || string.Equals(raw, "unknown", StringComparison.OrdinalIgnoreCase))
            return "0";

        var id = raw.Trim();
        // A leading v is removed only when something follows it, so " v12 " becomes "12" while a
        // lone "v" stays "v".
        if (id.StartsWith("v", StringComparison.OrdinalIgnoreCase) && id.Length > 1)
            id = id[1..].Trim();

        // Already formatted as "Publish X".
        if (id.StartsWith("Publish ", StringComparison.OrdinalIgnoreCase))
            id = id["Publish ".Length..].Trim();

        return string.IsNullOrWhiteSpace(id) ? "0" : id;
    }

    public static string Format(string? raw) => $"Publish {NormalizeId(raw)}";

    public static string Format(UpdateManifest manifest) => Format(GetId(manifest));

    /// <summary>
    /// Remote summary line for the status label, e.g. <c>Publish 11 Adding Housing B</c>
    /// or <c>Publish 0</c> when nothing is published yet.
    /// </summary>
    public static string FormatStatus(UpdateManifest manifest)
    {
        var head = Format(manifest);
        var desc = manifest.Description?.Trim();
        // A blank description yields just the head, such as "Publish 11"; otherwise a single space
        // joins the head and the trimmed description.
        return string.IsNullOrEmpty(desc) ? head : $"{head} {desc}";
    }

    /// <summary>
    /// True when the remote published id is newer than the local id.
    /// </summary>
    public static bool IsRemoteNewer(string? remote, string? local)
    {
        var r = NormalizeId(remote);
        var l = NormalizeId(local);

        // An unpublished local id means any published remote is newer, while an unpublished remote
        // is never newer than a real local id.
        if (l == "0") return r != "0";
        if (r == "0") return false;

        var remoteInt = IsPureInteger(r, out var rNum);
        var localInt = IsPureInteger(l, out var lNum);

        // When both ids are integers they compare numerically, so "9" is older than "10". An
        // integer remote beats a dotted local id outright.
        if (remoteInt && localInt)
            return rNum > lNum;
        if (remoteInt && !localInt)
            return true;

        // Fall back to version comparison for dotted ids (e.g. 2026.5.20).
        if (System.Version.TryParse(r, out var rv) && rv is not null &&
            System.Version.TryParse(l, out var lv) && lv is not null)
            return rv > lv;

        // Otherwise any difference counts as newer. For remote "2026.5.20" and local "18",
        // Version.TryParse rejects "18" and the strings differ, so this returns true.
        return !string.Equals(r, l, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRemoteNewer(UpdateManifest manifest, string? localVersion)
        => IsRemoteNewer(GetId(manifest), localVersion);

    /// <summary>True for <c>18</c>; false for <c>2026.5.20</c>.</summary>
    private static bool IsPureInteger(string id, out long value)
    {
        value = 0;
        // A dot rules out the integer path, so dotted ids reach the Version comparison.
        if (id.Contains('.', StringComparison.Ordinal))
            return false;
        return long.TryParse(id, out value);
    }
}
