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
