using System.IO;

namespace TeldaLio.ModManager.Core.Install;

using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Download;
using TeldaLio.ModManager.Core.Game;
using TeldaLio.ModManager.Core.Hashing;
using TeldaLio.ModManager.Core.Manifest;

/// <summary>
/// The single file-placement engine. <see cref="InstallAsync"/> downloads every file of the resolved catalog version (verifying
/// its SHA-256 against the catalog digest — a desync/tamper check), extracts any <c>.zip</c> package with the zip-slip + zip-bomb guards
/// (<see cref="SafeArchiveExtractor"/>) while copying plain files directly, computing a SHA-256 digest for each extracted file, and
/// recording the results in the manifest. <see cref="UninstallAsync"/> reverses exactly what that recorded (deleting the placed
/// files and pruning now-empty directories back to, never below, the game root) while <see cref="UpdateAsync"/> uninstalls then installs
/// the newer version.
///
/// <para>All install paths are rooted under the plugins folder (<see cref="GameInstall.PluginsPath"/>), the streaming assets folder
/// (<see cref="GameInstall.StreamingAssetsPath"/>) or the game root itself — nothing is ever written outside
/// <see cref="GameInstall.RootPath"/>.</para>
/// </summary>
public sealed class ModInstaller : IInstaller
{
    private readonly IDownloader _downloader;
    private readonly IManifestStore _manifest;

    public ModInstaller(IDownloader downloader, IManifestStore manifest)
    {
        _downloader = downloader;
        _manifest = manifest;
    }

    /// <summary>
    /// Downloads, extracts and registers every file of version <paramref name="version"/> of <paramref name="mod"/> (SHA-256
    /// verified on download, zip-guarded on extract), records an <see cref="InstalledMod"/> in the manifest and returns it. If
    /// <paramref name="version"/> cannot be found on the catalog entry the install falls back to its <see cref="CatalogMod.Latest"/>
    /// version.
    /// </summary>
    /// <exception cref="InvalidOperationException">If the mod has no version matching <paramref name="version"/> and no latest.</exception>
    public async Task<InstalledMod> InstallAsync(GameInstall game, CatalogMod mod, string version, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(mod);

        // An exact version string wins; a version that is absent (or null) silently falls back to
        // Latest, so callers cannot rely on getting the version they asked for.
        CatalogVersion resolved = mod.Versions.FirstOrDefault(v => v.Version == version)
            ?? mod.Latest
            ?? throw new InvalidOperationException(
                $"Mod '{mod.Slug}' has no version '{version}' and no resolvable latest version.");

        // First pass: download + verify every file.
        List<(CatalogFile File, string TempPath)> downloaded = [];

        // Every file is downloaded and verified before any is placed, so a hash mismatch on the
        // last file leaves the game folder untouched.
        try
        {
            foreach (CatalogFile file in resolved.Files)
            {
                ct.ThrowIfCancellationRequested();

                string tempPath = await _downloader
                    .DownloadAndVerifyAsync(file.FileId, file.Sha256, ct);

                downloaded.Add((file, tempPath));
            }
        }
        catch
        {
            // Only the files that finished downloading are in the list here; the downloader
            // removes its own partial temp file for the one that failed.
            CleanTempFiles(downloaded);
            throw;
        }

        // Second pass: place the files + compute the per-file SHA for the manifest.
        List<PlacedFile> placed = [];

        try
        {
            foreach ((CatalogFile file, string tempPath) in downloaded)
            {
                ct.ThrowIfCancellationRequested();

                string baseDir = TargetPath(game, file);

                // The .zip test uses FileName, not the target, so a package is extracted even when
                // InstallTarget names a single-file destination.
                if (file.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // For a package, TargetRelativePath names the extraction folder under the base
                    // directory; empty or whitespace means extract straight into the base
                    // directory.
                    string outDir = ResolveUnderRoot(game, baseDir, file.TargetRelativePath, isDirectory: true);

                    IReadOnlyList<string> written = SafeArchiveExtractor.ExtractToDirectory(tempPath, outDir);

                    // Every extracted file is recorded before any is hashed, so a cancelled or
                    // failed hash still rolls all of them back; each digest then fills its entry.
                    int at = placed.Count;
                    placed.AddRange(written.Select(path => new PlacedFile(path, string.Empty)));

                    foreach (string path in written)
                    {
                        // Extracted files carry no catalog digest, so their hash is computed after
                        // writing; plain files reuse the catalog digest already checked on
                        // download.
                        string sha = await Sha256Hasher.ComputeFileAsync(path, ct);

                        placed[at++] = new PlacedFile(path, sha);
                    }

                    continue;
                }

                // An empty target path means the file keeps its catalog name inside the base
                // directory, e.g. Plugins plus "Foo.dll" gives Plugins\Foo.dll.
                string relative = string.IsNullOrWhiteSpace(file.TargetRelativePath) ? file.FileName : file.TargetRelativePath;
                string target = ResolveUnderRoot(game, baseDir, relative, isDirectory: false);

                // The file was already checked to lie below the root, so its parent directory is
                // never null here.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                File.Copy(tempPath, target, overwrite: true);
                placed.Add(new PlacedFile(target, file.Sha256));
            }
        }
        catch
        {
            // Rollback deletes only files recorded in placed, and a file overwritten with
            // overwrite true is deleted rather than restored.
            RollBack(placed);
            CleanTempFiles(downloaded);
            throw;
        }

        // The manifest's FileId and Sha256 identify the install by its first catalog file; a
        // version with no files records Guid.Empty and an empty digest.
        CatalogFile? identityFile = resolved.Files.Count > 0 ? resolved.Files[0] : null;
        InstalledMod installed = new(
            Slug: mod.Slug,
            Version: resolved.Version,
            FileId: identityFile?.FileId ?? Guid.Empty,
            Sha256: identityFile?.Sha256 ?? string.Empty,
            PlacedFiles: placed,
            InstalledAt: DateTimeOffset.UtcNow);

        // The manifest is written only after every file is placed, so a failed install never
        // leaves a manifest entry; if the write itself fails, the placed files are rolled back so
        // none is left that uninstall cannot find.
        try
        {
            await _manifest.UpsertAsync(installed, ct);
        }
        catch
        {
            RollBack(placed);
            throw;
        }
        finally
        {
            CleanTempFiles(downloaded);
        }

        return installed;
    }

    /// <summary>
    /// Removes every file a previously-installed mod placed, then prunes any directories that become empty
    /// (walking upward, never reaching <see cref="GameInstall.RootPath"/>), and finally forgets the manifest entry. A no-op if the
    /// mod is not installed.
    /// </summary>
    public async Task UninstallAsync(GameInstall game, string slug, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);

        InstalledMod? existing = await _manifest.GetAsync(slug, ct);

        if (existing is null)
        {
            return; // not installed — no-op
        }

        foreach (PlacedFile placed in existing.PlacedFiles)
        {
            ct.ThrowIfCancellationRequested();

            // A file the user already removed is skipped rather than treated as an error, so
            // uninstall can be repeated after partial manual cleanup.
            if (File.Exists(placed.InstallPath))
            {
                File.Delete(placed.InstallPath);
            }

            // Roll back empty parent directories up to — but never past — the game root.
            PruneEmptyParents(game, Path.GetDirectoryName(placed.InstallPath));
        }

        // The manifest entry is dropped last; if a delete throws, the entry survives and the
        // uninstall can be retried.
        await _manifest.RemoveAsync(slug, ct);
    }

    /// <summary>
    /// Uninstalls the previously-installed mod if present, then installs version <paramref name="version"/> of the (possibly
    /// catalog-fresh) <paramref name="mod"/> in its place and returns the new manifest record.
    /// </summary>
    public async Task<InstalledMod> UpdateAsync(GameInstall game, CatalogMod mod, string version, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(mod);

        InstalledMod? existing = await _manifest.GetAsync(mod.Slug, ct);

        if (existing is not null)
        {
            // Installing over the old version without uninstalling first would leave files the new
            // version no longer ships.
            await UninstallAsync(game, mod.Slug, ct);
        }

        return await InstallAsync(game, mod, version, ct);
    }

    /// <summary>
    /// Maps a file's declared install target (or, for catalog files with no explicit target, a ".dll ⇒ Plugins / else
    /// ⇒ StreamingAssets" extension heuristic) to the absolute directory it should be placed into (or extracted to).
    /// </summary>
    private static string TargetPath(GameInstall game, CatalogFile file) => file.InstallTarget switch
    {
        InstallTarget.Plugins => game.PluginsPath,
        InstallTarget.StreamingAssets => game.StreamingAssetsPath,
        InstallTarget.GameRoot => game.RootPath,
        _ => file.FileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? game.PluginsPath : game.StreamingAssetsPath,
    };

    /// <summary>
    /// Combines <paramref name="baseDir"/> with <paramref name="relative"/> (the catalog-declared
    /// <see cref="CatalogFile.TargetRelativePath"/>) and returns the absolute result PROVIDED it stays rooted under
    /// <see cref="GameInstall.RootPath"/>. Throws <see cref="InvalidOperationException"/> otherwise, so a malformed catalog can never
    /// write outside the game install. For <paramref name="relative"/> that names a <i>directory</i> (e.g. an extraction target),
    /// the root itself is also accepted.
    /// </summary>
    private static string ResolveUnderRoot(GameInstall game, string baseDir, string relative, bool isDirectory)
    {
        string combined = string.IsNullOrWhiteSpace(relative)
            ? baseDir
            : Path.Combine(baseDir, relative);

        // GetFullPath collapses "..", so a relative path such as "..\..\x" is checked by where it
        // really lands, not by its text.
        string full = Path.GetFullPath(combined);
        string root = Path.GetFullPath(game.RootPath);

        // The trailing separator stops a sibling folder such as "GameX" from passing as lying
        // under root "Game".
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;

        // Adding a separator lets a directory equal to the root match the separator-terminated
        // root; a file path is compared without it and so must lie strictly below.
        string normalized = !full.EndsWith(Path.DirectorySeparatorChar)
            ? full + Path.DirectorySeparatorChar
            : full;

        // A relative path naming a DIRECTORY (e.g. an extraction target) may resolve to the root itself; a FILE must lie below it.
        bool underRoot = isDirectory
            ? normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            : full.StartsWith(root, StringComparison.OrdinalIgnoreCase);

        if (!underRoot)
        {
            throw new InvalidOperationException(
                $"Refusing to place file outside the game root: '{relative}' escapes '{game.RootPath}'.");
        }

        return full;
    }

    /// <summary>
    /// Best-effort removal of already-placed files when a later placement step fails — leaves no half-installed state. Parent directories
    /// are not pruned here.
    /// </summary>
    private static void RollBack(IReadOnlyList<PlacedFile> placed)
    {
        foreach (PlacedFile file in placed)
        {
            try
            {
                if (File.Exists(file.InstallPath))
                {
                    File.Delete(file.InstallPath);
                }
            }
            catch
            {
                // Rollback is best-effort; the original exception propagates to the caller.
            }
        }
    }

    /// <summary>
    /// Deletes any temp files produced by <see cref="IDownloader.DownloadAndVerifyAsync"/> — a best-effort cleanup that runs on both
    /// the success and failure path and never raises.
    /// </summary>
    private static void CleanTempFiles(IEnumerable<(CatalogFile File, string TempPath)> downloaded)
    {
        foreach ((_, string tempPath) in downloaded)
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best-effort only — a stray temp file must not mask the real outcome.
            }
        }
    }

    /// <summary>
    /// Walks up from <paramref name="startDir"/> deleting empty directories until the first non-empty one, hitting a filesystem error,
    /// or leaving <see cref="GameInstall.RootPath"/> — the game root itself is never deleted.
    /// </summary>
    private static void PruneEmptyParents(GameInstall game, string? startDir)
    {
        if (string.IsNullOrEmpty(startDir))
        {
            return;
        }

        // The root is compared without a trailing separator, which is why each candidate is
        // trimmed the same way before the equality and prefix checks.
        string root = Path.GetFullPath(game.RootPath).TrimEnd(Path.DirectorySeparatorChar);
        string current = Path.GetFullPath(startDir);

        // The loop stops at the root, outside the root, or at a drive root, so the game folder and
        // anything above it are never deleted.
        while (!string.IsNullOrEmpty(current) &&
               !string.Equals(current.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase) &&
               current.TrimEnd(Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
               current.Length > root.Length)
        {
            try
            {
                // A missing directory also stops the walk, since its parents were not emptied by
                // this delete.
                if (!Directory.Exists(current) || Directory.EnumerateFileSystemEntries(current).Any())
                {
                    break;
                }

                Directory.Delete(current);
            }
            catch
            {
                // Best-effort prune — stop rather than throw if something else is still using the directory.
                break;
            }

            string? parent = Path.GetDirectoryName(current);

            // GetDirectoryName returns null at a filesystem root, ending the walk even if the
            // other guards let it through.
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = parent;
        }
    }
}
