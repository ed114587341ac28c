using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Install;
using TeldaLio.ModManager.Core.Manifest;

namespace TeldaLio.ModManager.Core.Updates;

/// <summary>
/// Compares each installed mod's version with the catalog's versions of the same slug.
/// </summary>
public sealed class UpdateChecker : IUpdateChecker
{
    private readonly IManifestStore _manifest;
    private readonly ICatalogService _catalog;

    public UpdateChecker(IManifestStore manifest, ICatalogService catalog)
    {
        _manifest = manifest;
        _catalog = catalog;
    }

    public async Task<IReadOnlyList<ModUpdate>> CheckAsync(CancellationToken ct = default)
    {
        IReadOnlyList<InstalledMod> installed = await _manifest.LoadAllAsync(ct);
        if (installed.Count == 0) return [];

        // One index fetch serves every installed mod.
        var index = (await _catalog.GetIndexAsync(ct))
            .ToDictionary(m => m.Slug, StringComparer.OrdinalIgnoreCase);

        List<ModUpdate> updates = [];
        foreach (InstalledMod mod in installed)
        {
            // Mods gone from the catalog, or whose installed version does not parse, are skipped.
            if (!index.TryGetValue(mod.Slug, out CatalogMod? entry)
                || !SemanticVersion.TryParse(mod.Version, out SemanticVersion? current))
                continue;

            List<SemanticVersion> newer = entry.Versions
                .Select(v => SemanticVersion.TryParse(v.Version, out SemanticVersion? sv) ? sv : null)
                .OfType<SemanticVersion>()
                .Where(v => v.CompareTo(current) > 0)
                .Order()
                .ToList();

            if (newer.Count > 0)
                updates.Add(new ModUpdate(entry.Slug, entry.Name, entry.IconUrl, newer));
        }

        return updates;
    }
}
