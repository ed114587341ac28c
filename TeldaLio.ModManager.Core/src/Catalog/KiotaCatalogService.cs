namespace TeldaLio.ModManager.Core.Catalog;

/// <summary>
/// Placeholder for the real catalog client; every call fails until the API client is wired.
/// </summary>
public sealed class KiotaCatalogService : ICatalogService
{
    /// <summary>
    /// Both members throw synchronously rather than returning a faulted task, so the exception
    /// surfaces at the call site before any await.
    /// </summary>
    private const string NotWired = "CatalogService is not wired yet. Generate the Kiota client from /openapi/v1.json and map its DTOs to CatalogMod.";

    public Task<IReadOnlyList<CatalogMod>> GetIndexAsync(CancellationToken ct = default)
        => throw new NotImplementedException(NotWired);

    public Task<CatalogMod> GetBySlugAsync(string slug, CancellationToken ct = default)
        => throw new NotImplementedException(NotWired);
}
