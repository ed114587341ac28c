/*
 * Declares the installed-mods view: lookups by slug, installing from a catalog mod, uninstalling
 * by slug, and a Changed event that listeners can subscribe to.
 */
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Core.Library;

/// <summary>
/// The installed-mods view the INSTALLED lane binds to.
/// </summary>
public interface ILibraryService
{
    Task<IReadOnlyList<InstalledMod>> GetAllAsync(CancellationToken ct = default);
    Task<InstalledMod?> GetAsync(string slug, CancellationToken ct = default);
    Task<bool> IsInstalledAsync(string slug, CancellationToken ct = default);

    /// <summary>
    /// Unlike the installer, this takes only the catalog mod, with no game or version.
    /// </summary>
    Task<InstalledMod> InstallAsync(CatalogMod mod, CancellationToken ct = default);
    Task UninstallAsync(string slug, CancellationToken ct = default);

    event Action? Changed;
}
