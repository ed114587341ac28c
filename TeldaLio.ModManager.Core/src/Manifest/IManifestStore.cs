/*
 * Declares storage for installed-mod records keyed by slug: load all, fetch one (the result may be
 * null), upsert to add or replace, and remove.
 */
using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Core.Manifest;

/// <summary>
/// Persisted tracker of what's installed.
/// </summary>
public interface IManifestStore
{
    Task<IReadOnlyList<InstalledMod>> LoadAllAsync(CancellationToken ct = default);
    Task<InstalledMod?> GetAsync(string slug, CancellationToken ct = default);
    Task UpsertAsync(InstalledMod mod, CancellationToken ct = default);
    Task RemoveAsync(string slug, CancellationToken ct = default);
}
