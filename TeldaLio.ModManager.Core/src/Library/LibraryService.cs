using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Game;
using TeldaLio.ModManager.Core.Install;
using TeldaLio.ModManager.Core.Manifest;

namespace TeldaLio.ModManager.Core.Library;

/// <summary>
/// The installed set as the UI sees it: reads come from the manifest, and installs and uninstalls
/// go through the installer against the located game.
/// </summary>
public sealed class LibraryService : ILibraryService
{
    private readonly IManifestStore _manifest;
    private readonly IInstaller _installer;
    private readonly IGameLocator _locator;

    public LibraryService(IManifestStore manifest, IInstaller installer, IGameLocator locator)
    {
        _manifest = manifest;
        _installer = installer;
        _locator = locator;
    }

    public event Action? Changed;

    public Task<IReadOnlyList<InstalledMod>> GetAllAsync(CancellationToken ct = default) => _manifest.LoadAllAsync(ct);

    public Task<InstalledMod?> GetAsync(string slug, CancellationToken ct = default) => _manifest.GetAsync(slug, ct);

    public async Task<bool> IsInstalledAsync(string slug, CancellationToken ct = default) =>
        await _manifest.GetAsync(slug, ct) is not null;

    /// <summary>
    /// Installs the catalog's latest version through <see cref="IInstaller.UpdateAsync"/>, so an
    /// installed older version's files are removed first.
    /// </summary>
    public async Task<InstalledMod> InstallAsync(CatalogMod mod, CancellationToken ct = default)
    {
        GameInstall game = await LocateGameAsync(ct);
        InstalledMod installed = await _installer.UpdateAsync(game, mod, mod.LatestVersion, ct);
        Changed?.Invoke();
        return installed;
    }

    public async Task UninstallAsync(string slug, CancellationToken ct = default)
    {
        GameInstall game = await LocateGameAsync(ct);
        await _installer.UninstallAsync(game, slug, ct);
        Changed?.Invoke();
    }

    private async Task<GameInstall> LocateGameAsync(CancellationToken ct) =>
        await _locator.LocateAsync(ct)
        ?? throw new InvalidOperationException("Jet Island was not found. Install it through Steam, then try again.");
}
