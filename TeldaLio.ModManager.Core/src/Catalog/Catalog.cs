/*
 * Immutable records that describe a mod catalog: each mod holds its versions, and each version
 * lists installable files with their size, SHA-256 hash and install target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Core.Catalog;

public sealed record CatalogFile(
    Guid FileId,
    string FileName,
    long SizeBytes,
    string Sha256,
    InstallTarget InstallTarget,
    string TargetRelativePath);

public sealed record CatalogVersion(
    string Version,
    string GameVersion,
    DateTimeOffset PublishedUtc,
    IReadOnlyList<CatalogFile> Files);

public sealed record CatalogMod(
    Guid Id,
    string Slug,
    string Name,
    string Summary,
    string IconUrl,
    string LatestVersion,
    DateTimeOffset UpdatedUtc,
    IReadOnlyList<CatalogVersion> Versions,
    string? Author = null,
    string? Description = null,
    ModCategory Category = ModCategory.Other,
    ScanStatus ScanStatus = ScanStatus.Clean,
    double AverageRating = 0,
    int ReviewCount = 0,
    long DownloadCount = 0)
{
    /// <summary>
    /// Picks the version whose string equals LatestVersion exactly, or else the list's last entry,
    /// or null when Versions is empty; e.g. LatestVersion "2.0" over "1.0","1.5" gives "1.5".
    /// </summary>
    public CatalogVersion? Latest =>
        Versions.FirstOrDefault(v => v.Version == LatestVersion) ?? Versions.LastOrDefault();
}
