using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Core.Catalog;

/// <summary>Catalog category — drives the card chip + filtering.</summary>
public enum ModCategory
{
    /// <summary>
    /// Enum values are ordinal, so inserting a member here shifts the numbers of every later one
    /// wherever the category is stored or sent as a number.
    /// </summary>
    Patch,
    Map,
    Utility,
    Cheat,
    Library,
    Other,
}

/// <summary>Scan verdict — drives the verdict pill + gating.</summary>
public enum ScanStatus
{
    /// <summary>
    /// Pending and Scanning are transient states; Clean, Suspicious, Malicious and Error are final
    /// verdicts that gating reads.
    /// </summary>
    Pending,
    Scanning,
    Clean,
    Suspicious,
    Malicious,
    Error,
}

/// <summary>
/// One concrete release of a mod and the files that ship with it.
/// </summary>
public record CatalogVersion(
    string Version,                       // e.g. "1.3.0"
    string? GameVersion,                  // e.g. "2018.09.21"
    DateTimeOffset? ReleaseDate,
    IReadOnlyList<CatalogFile> Files      // the downloads behind this version
);

/// <summary>
/// A mod as shown in CATALOG / INSTALLED / INSPECTOR / game cards.
/// </summary>
public record CatalogMod(
    Guid Id,
    string Slug,
    string DisplayName,
    string Description,                          // short summary
    string? IconUrl,
    string Version,                              // latest version string (e.g. "1.3.0")
    DateTimeOffset? ReleaseDate,                 // latest version's ReleaseDate
    IReadOnlyList<CatalogVersion> Versions,      // version history
    string Author,                               // Author.Handle
    string LongDescription,
    ModCategory Category,
    ScanStatus Scan,
    double Rating,                               // aggregate 0.0–5.0
    int RatingCount,
    long DownloadCount
);
