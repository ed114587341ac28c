/*
 * Sets up the Avalonia application. It loads the XAML, registers core, HTTP, catalog, UI-service
 * and view-model singletons, builds the provider, and binds the main window to the main view model
 * on desktop. The HttpClient factory reads ClientOptions from the same container, so the
 * environment-derived address reaches both the client and the catalog registration.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using TeldaLio.ModManager.Services;
using TeldaLio.ModManager.Core;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.DependencyInjection;
using TeldaLio.ModManager.ViewModels;
using TeldaLio.ModManager.Views;

namespace TeldaLio.ModManager;

public class App : Application
{
    /// <summary>
    /// Stays null until OnFrameworkInitializationCompleted builds the provider.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Only registers services on the given collection and builds nothing.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services)
    {
        services.AddModManagerCore();

        // A variable that is set but blank yields "" rather than null, so it bypasses the default.
        var apiBaseUrl = Environment.GetEnvironmentVariable("JIMM_API_BASEURL")
                         ?? "https://catalog.example/";

        services.AddSingleton(new ClientOptions
        {
            BaseAddress = apiBaseUrl
        });

        services.AddSingleton(sp =>
        {
            var http = new HttpClient();
            var opts = sp.GetRequiredService<ClientOptions>();

            // For a blank address, BaseAddress stays unset, so this client can only send absolute
            // URIs.
            if (!string.IsNullOrWhiteSpace(opts.BaseAddress))
            {
                var baseAddress = opts.BaseAddress.EndsWith('/') ? opts.BaseAddress : opts.BaseAddress + "/";
                http.BaseAddress = new Uri(baseAddress);
            }

            return http;
        });

        // The catalog service is registered only for a non-blank address; otherwise
        // GetRequiredService<ICatalogService> throws.
        if (!string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            services.AddSingleton<ICatalogService, HttpCatalogService>();
        }

        services.AddSingleton<ToastService>();
        services.AddSingleton<IConfirmationService, ConfirmationService>();
        services.AddSingleton<DownloadManager>();
        services.AddSingleton<SelfUpdateService>();

        services.AddSingleton<BrowseViewModel>();
        services.AddSingleton<InstalledViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<DownloadsViewModel>();
        services.AddSingleton<MainWindowViewModel>();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var collection = new ServiceCollection();
        ConfigureServices(collection);
        // Built before the window so view models resolve from it.
        Services = collection.BuildServiceProvider();

        // On other lifetimes no window is created, though Services is still built.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = Services.GetRequiredService<MainWindowViewModel>()
            };
        }

        // Called after MainWindow is assigned.
        base.OnFrameworkInitializationCompleted();
    }
}
