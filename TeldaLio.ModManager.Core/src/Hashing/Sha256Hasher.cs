using System.Security.Cryptography;

namespace TeldaLio.ModManager.Core.Hashing;

/// <summary>
/// Streaming SHA-256 over files and streams, rendered as lowercase hex — the digest format compared against
/// <c>CatalogFile.Sha256</c>. Used by the downloader to reject a desynced or tampered download before it is placed, and by the
/// installer to record each extracted file's digest in the manifest.
/// </summary>
public static class Sha256Hasher
{
    /// <summary>
    /// Computes the SHA-256 of the file at <paramref name="path"/>.
    /// </summary>
    public static async Task<string> ComputeFileAsync(string path, CancellationToken ct = default)
    {
        // Opened for reading only; the caller's file is never modified or locked against other
        // readers.
        await using FileStream fs = File.OpenRead(path); // FileShare.Read by default — a concurrent probe can open it too.
        return await ComputeStreamAsync(fs, ct);
    }

    /// <summary>
    /// Computes the SHA-256 of <paramref name="stream"/> from its current position and returns the lowercase hex characters.
    /// The caller owns the stream and its lifetime; this never seeks.
    /// </summary>
    public static async Task<string> ComputeStreamAsync(Stream stream, CancellationToken ct = default)
    {
        using SHA256 sha = SHA256.Create();
        byte[] hash = await sha.ComputeHashAsync(stream, ct);
        // Lowercase hex matches the digest format recorded in the manifest; comparison in Matches
        // ignores case anyway.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="actual"/> equals <paramref name="expected"/>, compared case-insensitively and
    /// with surrounding whitespace tolerated. An empty/whitespace <paramref name="expected"/> never matches.
    /// </summary>
    public static bool Matches(string expected, string actual)
    {
        // Without this check an empty expected digest would skip verification; instead every
        // download against it is rejected.
        if (string.IsNullOrWhiteSpace(expected)) return false;

        // A null actual trims to null and so never equals a non-empty expected digest.
        return string.Equals(expected.Trim(), actual?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
