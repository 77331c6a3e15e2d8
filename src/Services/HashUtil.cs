/*
 * Hashes a file with SHA-256 into lowercase hex and compares hex digests ignoring case and
 * surrounding whitespace.
 */
using System.Security.Cryptography;

namespace FenleDor.Services;

internal static class HashUtil
{
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        using var fs = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Two nulls count as equal; a null never equals a string.
    /// </summary>
    public static bool EqualsHex(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
