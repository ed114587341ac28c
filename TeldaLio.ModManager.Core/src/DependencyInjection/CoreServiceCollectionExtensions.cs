namespace TeldaLio.ModManager.Core.DependencyInjection;

using Microsoft.Extensions.DependencyInjection;

using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Download;
using TeldaLio.ModManager.Core.Game;
using TeldaLio.ModManager.Core.Install;
using TeldaLio.ModManager.Core.Ipa;
using TeldaLio.ModManager.Core.Library;
using TeldaLio.ModManager.Core.Manifest;
using TeldaLio.ModManager.Core.Updates;

/// <summary>
/// Portable, UI-agnostic DI seam — safe to call from tests.
/// </summary>
public static class CoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers every portable core service (manifest store, game locator, IPA manager, catalog service, library service, downloader,
    /// installer, update checker) on <paramref name="services"/>. The catalog service registered here is the mock implementation.
    /// </summary>
    public static IServiceCollection AddModManagerCore(this IServiceCollection services)
    {
        // The manifest store is created by factory because it takes no injected dependencies.
        services.AddSingleton<IManifestStore>(_ => new JsonManifestStore());

        services.AddSingleton<IGameLocator, SteamGameLocator>();
        services.AddSingleton<IIpaManager, IpaManager>();

        // The catalog is the mock implementation, so installs resolve against mock catalog data
        // unless a caller replaces this registration.
        services.AddSingleton<ICatalogService, MockCatalogService>();
        services.AddSingleton<ILibraryService, LibraryService>();
        services.AddSingleton<IDownloader, HttpDownloader>();
        // Singletons share one downloader and installer, so concurrent installs may run against
        // the same game folder.
        services.AddSingleton<IInstaller, ModInstaller>();
        services.AddSingleton<IUpdateChecker, UpdateChecker>();

        return services;
    }
}
