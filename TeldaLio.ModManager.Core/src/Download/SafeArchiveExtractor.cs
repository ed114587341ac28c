using System.IO.Compression;

namespace TeldaLio.ModManager.Core.Download;

/// <summary>
/// Extracts a mod <c>.zip</c> safely: resolves every entry's full path and refuses any that escapes the destination root
/// (zip-slip), and caps the number of entries and the total declared uncompressed bytes (zip-bomb). Used by the installer when a
/// catalog file's <c>FileName</c> ends in <c>.zip</c>. Implemented by hand (rather than <c>ZipFile.ExtractToDirectory</c>) so the
/// entry and byte caps are explicit.
/// </summary>
public static class SafeArchiveExtractor
{
    /// <summary>Default extraction cap: 512 MiB of total uncompressed bytes.</summary>
    public const long DefaultMaxTotalBytes = 512L * 1024 * 1024;

    /// <summary>Default extraction cap: 10,000 entries.</summary>
    public const int DefaultMaxEntryCount = 10_000;

    /// <summary>
    /// Extracts <paramref name="archivePath"/> into <paramref name="destinationRoot"/> (created if missing), returning the absolute
    /// paths of every file (not directory) written, so the caller can hash, verify and roll back on failure without re-scanning.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// An entry would resolve outside <paramref name="destinationRoot"/> (zip-slip), the archive's entry count exceeds
    /// <paramref name="maxEntryCount"/>, or the total uncompressed size exceeds <paramref name="maxTotalBytes"/> (zip-bomb guard).
    /// </exception>
    public static IReadOnlyList<string> ExtractToDirectory(
        string archivePath,
        string destinationRoot,
        long maxTotalBytes = DefaultMaxTotalBytes,
        int maxEntryCount = DefaultMaxEntryCount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);

        // Creating the destination first lets GetFullPath and containment checks run against a
        // real directory.
        Directory.CreateDirectory(destinationRoot);

        string destFull = Path.GetFullPath(destinationRoot);
        // The trailing separator prevents a sibling like "outX" from passing the prefix test for
        // "out".
        if (!destFull.EndsWith(Path.DirectorySeparatorChar)) destFull += Path.DirectorySeparatorChar;

        using ZipArchive archive = ZipFile.OpenRead(archivePath);

        // Entry count is checked from the central directory before any file is written.
        if (archive.Entries.Count > maxEntryCount)
        {
            throw new InvalidDataException($"Archive has {archive.Entries.Count} entries (cap {maxEntryCount}).");
        }

        List<string> written = [];
        long totalBytes = 0;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Directory entries carry no data; their path is created implicitly by the file entries that live under them below.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                continue;
            }

            // Zip-slip guard: resolve this entry's FULL path, THEN verify containment under the destination root before any
            // bytes are written (a relative "../" tail resolves outside the root).
            string fullOut = Path.GetFullPath(Path.Combine(destFull, entry.FullName));

            // Ordinal comparison is stricter than the installer's case-insensitive root check, so
            // a case-differing path is rejected here.
            if (!fullOut.StartsWith(destFull, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"Zip-slip blocked: entry '{entry.FullName}' escapes the destination root.");
            }

            // Zip-bomb guard: add this entry's declared uncompressed size to the running total before writing it, so an
            // oversized archive is rejected before the offending entry is extracted.
            totalBytes += entry.Length;

            if (totalBytes > maxTotalBytes)
            {
                throw new InvalidDataException(
                    $"Archive exceeds {maxTotalBytes} uncompressed bytes (zip-bomb guard).");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(fullOut)!);
            // Overwrite replaces files from an earlier install of the same package instead of
            // failing.
            entry.ExtractToFile(fullOut, overwrite: true);

            // Files written before a later entry throws are not in a returned list, so they are
            // not recorded for rollback.
            written.Add(fullOut);
        }

        return written;
    }
}
