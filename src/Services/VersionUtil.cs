/*
 * Compares and formats dotted launcher versions. Comparison goes through TryParse, which drops any
 * suffix after a dash or plus before parsing.
 */
namespace FenleDor.Services;

internal static class VersionUtil
{
    public static bool IsRemoteNewer(string? remote, string? local)
    {
        // An unset or placeholder local version always makes the remote count as newer, whatever
        // the remote holds.
        if (string.IsNullOrWhiteSpace(local)
            || local == "0.0.0"
            || local == "0"
            || string.Equals(local, "unknown", StringComparison.OrdinalIgnoreCase))
            return true;

        if (TryParse(remote, out var r) && TryParse(local, out var l))
            return r > l;

        return !string.Equals(remote!.Trim(), local.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;

        var trimmed = value.Trim();
        // "1.2.3-beta" and "1.2.3+abc" both parse as 1.2.3.
        var dash = trimmed.IndexOfAny(new[] { '-', '+' });
        if (dash >= 0) trimmed = trimmed[..dash];

        if (!Version.TryParse(trimmed, out var v) || v is null) return false;
        version = v;
        return true;
    }

    public static string Format(Version v)
    {
        // Version(1,2,3,0) prints "1.2.3", while a two-part Version has Build -1 and prints "1.2".
        return v.Revision > 0
            ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}"
            : v.Build >= 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
    }
}
