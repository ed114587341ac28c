namespace TeldaLio.ModManager.Core.Install;

/// <summary>
/// The manifest's record of one installed mod: which catalog version and first file it came from,
/// and every file it placed, so uninstall can reverse exactly that.
/// </summary>
public sealed record InstalledMod(
    string Slug,
    string Version,
    Guid FileId,
    string Sha256,
    IReadOnlyList<PlacedFile> PlacedFiles,
    DateTimeOffset InstalledAt);

/// <summary>One file written into the game folder, with the SHA-256 of what was written.</summary>
public sealed record PlacedFile(string InstallPath, string Sha256);
