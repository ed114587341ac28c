/*
 * Drives the desktop app's view models, commands and service registrations end to end, against a
 * local catalog site and a fresh game folder that each test starts and lays out for itself. Every
 * test builds its own provider through Services, which points the app at its site through an
 * environment variable before App.ConfigureServices runs. The tests then work through Browse
 * cards, the Downloads and Installed pages, Settings or the main window, and check both view-model
 * state and the files left in the game folder. Background work is awaited by polling with Until,
 * because some commands return before their job ends. Only the last test runs inside the headless
 * Avalonia app that BuildAvaloniaApp configures.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Download;
using TeldaLio.ModManager.Core.Library;
using TeldaLio.ModManager.Services;
using TeldaLio.ModManager.ViewModels;
using TeldaLio.ModManager.Views;

[assembly: AvaloniaTestApplication(typeof(TeldaLio.ModManager.Tests.AppTests))]

namespace TeldaLio.ModManager.Tests;

/// <summary>The app's jobs, through the services App.ConfigureServices registers, against the catalog stand-in.</summary>
public class AppTests
{
    /// <summary>The headless app that [AvaloniaFact] tests run in.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Sets JIMM_API_BASEURL to this site's loopback address before App.ConfigureServices runs, so
    /// the services built here use that site. The variable is process-wide, which is one reason the
    /// tests run one at a time. Each call returns a new provider, so tests share no singletons.
    /// </summary>
    private static ServiceProvider Services(TestSite site)
    {
        Environment.SetEnvironmentVariable("JIMM_API_BASEURL", site.BaseAddress.ToString());
        var services = new ServiceCollection();
        App.ConfigureServices(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Loads the catalog into a new BrowseViewModel and returns it with the one card whose slug
    /// matches. Single throws if that slug is missing or appears twice.
    /// </summary>
    private static async Task<(BrowseViewModel Browse, ModListItemViewModel Card)> CardAsync(ServiceProvider sp, string slug)
    {
        var browse = sp.GetRequiredService<BrowseViewModel>();
        await browse.LoadAsync();
        return (browse, browse.Mods.Single(c => c.Mod.Slug == slug));
    }

    /// <summary>
    /// Checks up to 200 times, 50 ms apart (about 10 s), and stops as soon as the condition holds.
    /// The final Assert checks it once more, so a timeout fails the test instead of passing
    /// silently.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task InstallsFromACardAndUninstallsFromTheInstalledPage()
    {
        string root = TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        var (_, card) = await CardAsync(sp, "fall-damage-bad-mkay");

        // The install queues exactly one job on the Downloads page. Waiting for the card to stop
        // being Busy, and not only for the command, covers a job that finishes after the command
        // returns.
        await card.ToggleInstallCommand.ExecuteAsync(null);
        DownloadJobViewModel job = Assert.Single(sp.GetRequiredService<DownloadsViewModel>().Jobs);
        await Until(() => !card.Busy);

        Assert.Equal(DownloadStatus.Completed, job.Status);
        Assert.True(card.IsInstalled);
        Assert.Equal(20_901, card.DownloadCount);
        Assert.True(File.Exists(Path.Combine(root, "Plugins", "NoFallDamage.dll")));

        var installed = sp.GetRequiredService<InstalledViewModel>();
        await installed.LoadAsync();
        await Assert.Single(installed.Items).UninstallCommand.ExecuteAsync(null);

        // The card may not have changed yet when the uninstall command returns, so IsInstalled is
        // polled instead of asserted at once.
        await Until(() => !card.IsInstalled);
        Assert.True(installed.IsEmpty);
        Assert.False(File.Exists(Path.Combine(root, "Plugins", "NoFallDamage.dll")));
    }

    [Fact]
    public async Task AMaliciousModIsRefusedWithNothingQueued()
    {
        TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        var (_, card) = await CardAsync(sp, "free-boost");

        // CanInstall is false for this mod. Running the command anyway must leave the
        // DownloadManager with no jobs and post a toast that gives the reason.
        Assert.False(card.CanInstall);
        await card.ToggleInstallCommand.ExecuteAsync(null);

        Assert.Empty(sp.GetRequiredService<DownloadManager>().Jobs);
        Assert.Contains("malicious", sp.GetRequiredService<ToastService>().Items.Last().Message);
    }

    [Fact]
    public async Task ASuspiciousModInstallsOnlyAfterConsent()
    {
        TestGame.LayOut();
        // No scan status, or one the app doesn't know, isn't shown as clean either.
        await using var site = await TestSite.StartAsync(data => TestSite.EditCatalog(data, r =>
        {
            // One mod loses its scanStatus and another gets a status outside the known set;
            // neither card may look clean.
            TestSite.Mod(r, "tilt-turn").AsObject().Remove("scanStatus");
            TestSite.Mod(r, "voice-lag-reduce")["scanStatus"] = "Quarantined";
        }));
        using var sp = Services(site);
        var (browse, card) = await CardAsync(sp, "modifier-unlock");
        // The pairs come in browse order. Both edited mods must show a status text and raise the
        // safety banner.
        Assert.Equal([("Queued", true), ("Scan error", true)],
            browse.Mods.Where(c => c.Mod.Slug is "tilt-turn" or "voice-lag-reduce").Select(c => (c.ScanText, c.ShowSafetyBanner)));
        var dialog = (ConfirmationService)sp.GetRequiredService<IConfirmationService>();
        var jobs = sp.GetRequiredService<DownloadManager>().Jobs;

        // The task is left pending because the install waits on the confirmation dialog, which is
        // already open when the command starts. Cancel completes the task with nothing queued;
        // Confirm, on the second try, lets one job through.
        Task declined = card.ToggleInstallCommand.ExecuteAsync(null);
        Assert.True(dialog.IsOpen);
        dialog.CancelCommand.Execute(null);
        await declined;
        Assert.Empty(jobs);

        Task accepted = card.ToggleInstallCommand.ExecuteAsync(null);
        dialog.ConfirmCommand.Execute(null);
        await accepted;
        await Until(() => card.IsInstalled);
        Assert.False(dialog.IsOpen);
        Assert.Single(jobs);
    }

    [Fact]
    public async Task AFailedDownloadShowsItsErrorLine()
    {
        string root = TestGame.LayOut();
        // The --download-delay option slows the download, so the PropertyChanged handler below is
        // attached before HasError turns true.
        await using var site = await TestSite.StartAsync(null, "--download-delay", "0.5");
        // Appending to the served file after the site copied its data puts the bytes out of step
        // with the published digest, so the download must fail its SHA-256 check.
        File.AppendAllText(Path.Combine(site.DataDir, "mods", "voice-lag-reduce", "1.1.0", "VoiceToggle.dll"), "tampered");
        using var sp = Services(site);
        var (_, card) = await CardAsync(sp, "voice-lag-reduce");

        await card.ToggleInstallCommand.ExecuteAsync(null);
        DownloadJobViewModel job = sp.GetRequiredService<DownloadManager>().Jobs.Single();
        List<bool> errorLine = [];
        // Records every HasError change, so the test can check that the error line ended up
        // switched on and was not just read once.
        job.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(job.HasError)) errorLine.Add(job.HasError); };
        await Until(() => !card.Busy);

        Assert.Equal(DownloadStatus.Failed, job.Status);
        Assert.True(errorLine.Last());
        Assert.Contains("SHA-256 mismatch", job.ErrorMessage);
        // After a failed job the card returns to the Install label. No Plugins folder exists,
        // because nothing was placed.
        Assert.Equal("Install", card.InstallLabel);
        Assert.False(Directory.Exists(Path.Combine(root, "Plugins")));
    }

    [Fact]
    public async Task ACancelledJobInstallsNothing()
    {
        string root = TestGame.LayOut();
        // A long download delay keeps the job in flight, so Cancel lands before any file is
        // placed.
        await using var site = await TestSite.StartAsync(null, "--download-delay", "10");
        using var sp = Services(site);
        var (_, card) = await CardAsync(sp, "tilt-turn");
        var downloads = sp.GetRequiredService<DownloadsViewModel>();

        await card.ToggleInstallCommand.ExecuteAsync(null);
        DownloadJobViewModel job = downloads.Jobs.Single();
        job.CancelCommand.Execute(null);
        await Until(() => !card.Busy);

        Assert.Equal(DownloadStatus.Cancelled, job.Status);
        Assert.False(card.IsInstalled);
        Assert.False(Directory.Exists(Path.Combine(root, "Plugins")));
        // Clearing completed jobs also removes the cancelled one, which leaves the Downloads page
        // empty.
        downloads.ClearCompletedCommand.Execute(null);
        Assert.True(downloads.IsEmpty);

        // Cancelled while its package is unpacked and hashed, a job leaves none of its files behind.
        root = TestGame.LayOut();
        // LayOut above rewrote the Steam library file to name a new game folder, so this second
        // site and provider work in a fresh root.
        await using var packageSite = await TestSite.StartAsync(data =>
        {
            string package = Path.Combine(data, "mods", "new-york-city", "0.9.0", "NewYorkCity.zip");
            File.Delete(package);
            using ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create);
            using Stream entry = zip.CreateEntry("newyork.unity3d").Open();
            // 64 << 20 is 67,108,864 zero bytes. A single entry that large keeps unpacking and
            // hashing busy long enough for the cancel to arrive in the middle of the job.
            entry.Write(new byte[64 << 20]);
        });
        using var packageServices = Services(packageSite);
        (_, card) = await CardAsync(packageServices, "new-york-city");
        var jobs = packageServices.GetRequiredService<DownloadManager>().Jobs;
        // The first file created anywhere under the game folder cancels the job, so the cancel
        // comes once extraction has begun. Later events just run the cancel again.
        using var watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true, EnableRaisingEvents = true };
        watcher.Created += (_, _) => jobs[0].CancelCommand.Execute(null);

        await card.ToggleInstallCommand.ExecuteAsync(null);
        await Until(() => !card.Busy);

        Assert.Equal(DownloadStatus.Cancelled, jobs[0].Status);
        // The two files left are the ones LayOut wrote, so the cancelled job left none of its own
        // behind.
        Assert.Equal(2, TestGame.Files(root).Length);
    }

    [Fact]
    public async Task TheMainWindowShowsTheGameAndANewerAppVersion()
    {
        string root = TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        var main = sp.GetRequiredService<MainWindowViewModel>();

        await main.InitializeAsync();
        // The update check may finish after InitializeAsync returns, so UpdateAvailable is polled.
        await Until(() => main.UpdateAvailable);

        Assert.Equal("Update available: v1.1.0", main.UpdateText);
        // GameStatus ends with the located root, which shows the game was found through the Steam
        // files that LayOut wrote.
        Assert.EndsWith(root, main.GameStatus);
        Assert.Equal("IPA: NotInstalled", main.IpaStatus);

        // Update now hands the downloaded installer to the desktop's opener.
        string log = TestOpener.Use();
        // The opener runs as a separate process that appends to the log, so the test polls until
        // the installer path in the temp folder shows up there.
        await main.UpdateAppCommand.ExecuteAsync(null);
        string installer = Path.Combine(Path.GetTempPath(), "TeldaLioModManager-1.1.0-setup.sh");
        await Until(() => TestOpener.Opened(log).Contains(installer));

        // A site build no newer than this one is no update.
        TestSite.EditCatalog(site.DataDir, r => r["app"]!["version"] = "1.0.0");
        // EditCatalog rewrites catalog.json in place and the site reads it again on the next
        // request, so CheckAsync sees version 1.0.0 without a restart.
        Assert.False((await sp.GetRequiredService<SelfUpdateService>().CheckAsync()).Available);
    }

    [Fact]
    public async Task OpenWebsiteHandsTheModsPageToTheDesktop()
    {
        TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        var (_, card) = await CardAsync(sp, "tilt-turn");
        string log = TestOpener.Use();

        card.OpenWebsiteCommand.Execute(null);

        // The log must hold exactly one line, the mod's page address, so the command opened
        // nothing else.
        await Until(() => TestOpener.Opened(log).SequenceEqual(["https://teldalio.example/mods/tilt-turn"]));
    }

    [Fact]
    public async Task BrowseFiltersByCategoryAndSurvivesAnUnreachableCatalog()
    {
        TestGame.LayOut();
        // Plain var and not await using, because the site is disposed partway through to make the
        // catalog unreachable.
        var site = await TestSite.StartAsync();
        using var sp = Services(site);
        var (browse, _) = await CardAsync(sp, "tilt-turn");
        Assert.Equal(6, browse.Mods.Count);

        // "tool" is the server's older word for Utility.
        browse.SelectedCategory = "Utility";
        // Choosing a category filters Mods in place and moves Selected to the first card left.
        Assert.Equal("voice-lag-reduce", Assert.Single(browse.Mods).Mod.Slug);
        Assert.Same(browse.Mods[0], browse.Selected);

        // After disposal nothing listens on the site's port, so the reload must clear Mods and
        // report the failure in a toast instead of throwing.
        await site.DisposeAsync();
        await browse.LoadAsync();
        Assert.Empty(browse.Mods);
        Assert.StartsWith("Couldn't load the catalog", sp.GetRequiredService<ToastService>().Items.Last().Message);
    }

    [Fact]
    public async Task TheInstalledPageUpdatesToANewerCatalogVersion()
    {
        string root = TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        // The mod is installed through ILibraryService directly, at the catalog version current at
        // that point, before the catalog gains a newer one.
        await sp.GetRequiredService<ILibraryService>().InstallAsync(
            (await sp.GetRequiredService<ICatalogService>().GetBySlugAsync("voice-lag-reduce"))!);
        // The catalog gains 1.2.0.
        Directory.CreateDirectory(Path.Combine(site.DataDir, "mods", "voice-lag-reduce", "1.2.0"));
        File.WriteAllText(Path.Combine(site.DataDir, "mods", "voice-lag-reduce", "1.2.0", "VoiceToggle.dll"), "1.2.0");
        TestSite.EditCatalog(site.DataDir, r =>
        {
            var mod = TestSite.Mod(r, "voice-lag-reduce");
            // The new version is a clone of the first listed version, renamed 1.2.0 and given a
            // fresh fileId so its file is distinct from the installed one. The final assertion
            // reads back the text written into that file above.
            var version = mod["versions"]![0]!.DeepClone();
            version["version"] = "1.2.0";
            version["files"]![0]!["fileId"] = Guid.NewGuid().ToString();
            mod["versions"]!.AsArray().Add(version);
            mod["latestVersion"] = "1.2.0";
        });
        var installed = sp.GetRequiredService<InstalledViewModel>();
        await installed.LoadAsync();

        InstalledItemViewModel item = Assert.Single(installed.Items);
        Assert.Equal("Update → v1.2.0", item.UpdateText);
        // After the update the page lists the single item at v1.2.0 with no further update
        // pending.
        await item.UpdateCommand.ExecuteAsync(null);

        Assert.Equal("v1.2.0", Assert.Single(installed.Items).VersionText);
        Assert.False(installed.Items[0].HasUpdate);
        Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(root, "Plugins", "VoiceToggle.dll")));
    }

    [Fact]
    public async Task SettingsInstallsPatchesAndRevertsIpaOnlyWithAGame()
    {
        string root = TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        var settings = sp.GetRequiredService<SettingsViewModel>();
        await settings.LoadAsync();
        // Settings finds the game folder through the same Steam files that LayOut wrote.
        Assert.Equal(root, settings.GameFolder);

        await settings.InstallIpaCommand.ExecuteAsync(null);
        Assert.Equal("Unpatched", settings.IpaStatus);
        await settings.PatchCommand.ExecuteAsync(null);
        Assert.Equal("Patched", settings.IpaStatus);
        await settings.RevertCommand.ExecuteAsync(null);
        Assert.Equal("Unpatched", settings.IpaStatus);

        // Two levels above the game root is the library's steamapps folder. Without its
        // appmanifest the locator finds no game, so Patch is disabled after Settings reloads.
        File.Delete(Path.Combine(root, "..", "..", "appmanifest_587220.acf"));
        await settings.LoadAsync();
        Assert.False(settings.PatchCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public void TheMainWindowOpensAndSwitchesPages()
    {
        // App.Services comes from the App that the headless platform starts, so the window gets
        // the app's own registrations.
        var window = new MainWindow { DataContext = App.Services!.GetRequiredService<MainWindowViewModel>() };
        window.Show();
        // Nav finds a navigation button by its text. Page returns the view inside the
        // ContentPresenter that holds a view model, which is the current page.
        Button Nav(string name) => window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == name);
        Control? Page() => window.GetVisualDescendants().OfType<ContentPresenter>().FirstOrDefault(p => p.Content is ViewModelBase)?.Child;
        Assert.IsType<BrowseView>(Page());

        // The click is a press and release at a point 10,10 inside the Settings button, translated
        // into window coordinates. RunJobs then drains the dispatcher, so the page switch and
        // class changes are applied before the asserts.
        Point settings = Nav("Settings").TranslatePoint(new Point(10, 10), window)!.Value;
        window.MouseDown(settings, MouseButton.Left);
        window.MouseUp(settings, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.IsType<SettingsView>(Page());
        // The active class moves to the Settings button and leaves Browse.
        Assert.Contains("active", Nav("Settings").Classes);
        Assert.DoesNotContain("active", Nav("Browse").Classes);
    }
}
