namespace TeldaLio.ModManager.Core.Catalog;

/// <summary>
/// Seam over the catalog API.
/// </summary>
public interface ICatalogService
{
    /// <summary>
    /// The mock returns the same list instance on every call, so callers must not cast it back to
    /// an array and mutate it.
    /// </summary>
    Task<IReadOnlyList<CatalogMod>> GetIndexAsync(CancellationToken ct = default);
    Task<CatalogMod> GetBySlugAsync(string slug, CancellationToken ct = default);
}
