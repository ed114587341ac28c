/*
 * Tests the core services without the desktop app: finding the game through Steam's library files,
 * installing plain files and packages, updates, the update checker, refusing unsafe downloads, and
 * the IPA tool's install, patch and revert cycle. Each test lays out a fresh game folder with
 * TestGame. Where a test needs the catalog, it starts a local site and builds services from
 * AddModManagerCore, with the catalog read over HTTP. Many checks compare the sorted file list
 * under the game root, so any file placed or left behind shows up.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.DependencyInjection;
using TeldaLio.ModManager.Core.Game;
using TeldaLio.ModManager.Core.Install;
using TeldaLio.ModManager.Core.Ipa;
using TeldaLio.ModManager.Core.Library;
using TeldaLio.ModManager.Core.Manifest;
using TeldaLio.ModManager.Core.Updates;

namespace TeldaLio.ModManager.Tests;

/// <summary>The core's jobs, through the services as AddModManagerCore joins them, against the catalog stand-in.</summary>
public class CoreTests
{
    /// <summary>
    /// AddModManagerCore supplies the core services. The catalog service is bound to
    /// HttpCatalogService over an HttpClient whose base address is the site, so catalog reads go to
    /// the local site.
    /// </summary>
    private static ServiceProvider Services(TestSite site)
    {
        var services = new ServiceCollection().AddModManagerCore();
        services.AddSingleton(new HttpClient { BaseAddress = site.BaseAddress });
        services.AddSingleton<ICatalogService, HttpCatalogService>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The null-forgiving operator passes an unknown slug through as null, and the test fails where
    /// that null is first used.
    /// </summary>
    private static async Task<CatalogMod> Mod(ServiceProvider sp, string slug) =>
        (await sp.GetRequiredService<ICatalogService>().GetBySlugAsync(slug))!;

    [Fact]
    public async Task LocatesTheGameThroughSteamLibraries()
    {
        string root = TestGame.LayOut();

        // Built with no arguments, the locator can only find the root through the Steam folder and
        // library file that LayOut wrote.
        GameInstall? game = await new SteamGameLocator().LocateAsync();

        Assert.Equal(root, game?.RootPath);
        Assert.Equal(Path.Combine(root, "JetIsland.exe"), game!.ExecutablePath);
        Assert.Equal(Path.Combine(root, "JetIsland_Data", "StreamingAssets"), game.StreamingAssetsPath);
    }

    [Fact]
    public async Task InstallsAPlainFileAndAPackageThenUninstalls()
    {
        string root = TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        var library = sp.GetRequiredService<ILibraryService>();
        int changes = 0;
        library.Changed += () => changes++;

        await library.InstallAsync(await Mod(sp, "fall-damage-bad-mkay"));
        await library.InstallAsync(await Mod(sp, "new-york-city"));

        // The list is sorted ordinally: the two files LayOut wrote, the package's two entries
        // unpacked under StreamingAssets/NewYorkCity with their subfolder kept, and the plain file
        // under Plugins.
        Assert.Equal(
            ["JetIsland.exe", Path.Combine("JetIsland_Data", "Managed", "Assembly-CSharp.dll"),
             Path.Combine("JetIsland_Data", "StreamingAssets", "NewYorkCity", "newyork.unity3d"),
             Path.Combine("JetIsland_Data", "StreamingAssets", "NewYorkCity", "textures", "skyline.unity3d"),
             Path.Combine("Plugins", "NoFallDamage.dll")],
            TestGame.Files(root));
        // A separate JsonManifestStore reads the record the library wrote in the manifest folder
        // that LayOut set up. The package counts as two placed files, one for each entry.
        InstalledMod? city = (await new JsonManifestStore().LoadAllAsync()).SingleOrDefault(m => m.Slug == "new-york-city");
        Assert.Equal("0.9.0", city?.Version);
        Assert.Equal(2, city!.PlacedFiles.Count);

        await library.UninstallAsync("new-york-city");

        // Uninstalling removes the package's files and the StreamingAssets folder that held them,
        // while the other mod's file stays.
        Assert.False(Directory.Exists(Path.Combine(root, "JetIsland_Data", "StreamingAssets")));
        Assert.True(File.Exists(Path.Combine(root, "Plugins", "NoFallDamage.dll")));
        Assert.False(await library.IsInstalledAsync("new-york-city"));
        // Two installs and one uninstall each raise Changed once: 2 + 1 = 3.
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task AnUpdateReplacesTheOlderVersionsFiles()
    {
        string root = TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        CatalogMod mod = await Mod(sp, "tilt-turn");
        GameInstall game = (await sp.GetRequiredService<IGameLocator>().LocateAsync())!;
        // Installing 1.2.0 through IInstaller directly places a legacy cfg file that version 1.3.0
        // lacks.
        await sp.GetRequiredService<IInstaller>().InstallAsync(game, mod, "1.2.0");
        Assert.True(File.Exists(Path.Combine(root, "Plugins", "TiltTurn.legacy.cfg")));

        await sp.GetRequiredService<ILibraryService>().InstallAsync(mod);

        // The library's install of the latest version removes the older version's files, so only
        // TiltTurn.dll remains under Plugins.
        Assert.Equal([Path.Combine("Plugins", "TiltTurn.dll")], TestGame.Files(root).Where(f => f.StartsWith("Plugins")));
        Assert.Contains("1.3.0", File.ReadAllText(Path.Combine(root, "Plugins", "TiltTurn.dll")));
        Assert.Equal("1.3.0", (await sp.GetRequiredService<ILibraryService>().GetAsync("tilt-turn"))?.Version);
    }

    [Fact]
    public async Task TheUpdateCheckerListsNewerCatalogVersionsOldestFirst()
    {
        TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        GameInstall game = (await sp.GetRequiredService<IGameLocator>().LocateAsync())!;
        await sp.GetRequiredService<IInstaller>().InstallAsync(game, await Mod(sp, "tilt-turn"), "1.2.0");
        await sp.GetRequiredService<IInstaller>().InstallAsync(game, await Mod(sp, "voice-lag-reduce"), "1.1.0");
        // A pre-release of the installed version is older, 1.10.0 is newer than 1.3.0, and "next" doesn't parse.
        TestSite.EditCatalog(site.DataDir, root =>
        {
            foreach (string v in new[] { "1.10.0", "1.2.0-rc1", "next" })
                TestSite.Mod(root, "tilt-turn")["versions"]!.AsArray().Add(new JsonObject { ["version"] = v, ["files"] = new JsonArray() });
        });

        IReadOnlyList<ModUpdate> updates = await sp.GetRequiredService<IUpdateChecker>().CheckAsync();

        ModUpdate update = Assert.Single(updates);
        Assert.Equal("tilt-turn", update.Slug);
        // Versions are ordered by number, not text, so 1.3.0 comes before 1.10.0. Only one update
        // is listed because voice-lag-reduce has nothing newer than its installed 1.1.0.
        Assert.Equal(["1.3.0", "1.10.0"], update.Available.Select(v => v.ToString()));
        Assert.Equal("1.10.0", update.LatestVersion.ToString());
    }

    [Fact]
    public async Task RefusesUnsafeDownloadsAndPlacesNothing()
    {
        string root = TestGame.LayOut();
        string[] before = TestGame.Files(root);
        await using var site = await TestSite.StartAsync(data =>
        {
            // A package entry that climbs out of its folder, and a target path that leaves the game root.
            string package = Path.Combine(data, "mods", "new-york-city", "0.9.0", "NewYorkCity.zip");
            File.Delete(package);
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
                zip.CreateEntry("../../../escaped.txt");
            // The first file of voice-lag-reduce's first version gets a target path that climbs
            // two levels above its base.
            TestSite.EditCatalog(data, r => TestSite.Mod(r, "voice-lag-reduce")["versions"]![0]!["files"]![0]!["targetRelativePath"] = "../../escaped.dll");
        });
        // Bytes changed after the site published their digest.
        File.AppendAllText(Path.Combine(site.DataDir, "mods", "fall-damage-bad-mkay", "2.0.1", "NoFallDamage.dll"), "tampered");
        using var sp = Services(site);
        var library = sp.GetRequiredService<ILibraryService>();

        // A digest mismatch and an entry that escapes its folder each throw InvalidDataException.
        // A target outside the game root throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await library.InstallAsync(await Mod(sp, "fall-damage-bad-mkay")));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await library.InstallAsync(await Mod(sp, "new-york-city")));
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await library.InstallAsync(await Mod(sp, "voice-lag-reduce")));

        // The file list must match the one taken before the site started, and the library must
        // record no installs.
        Assert.Equal(before, TestGame.Files(root));
        Assert.False(File.Exists(Path.Combine(root, "..", "escaped.dll")));
        Assert.Empty(await library.GetAllAsync());
    }

    [Fact]
    public async Task IpaInstallsPatchesAndRevertsThroughTheTool()
    {
        string root = TestGame.LayOut();
        await using var site = await TestSite.StartAsync();
        using var sp = Services(site);
        var ipa = sp.GetRequiredService<IIpaManager>();
        GameInstall game = (await sp.GetRequiredService<IGameLocator>().LocateAsync())!;
        // A fresh game has no IPA tool. EnsureInstalledAsync brings it to Unpatched, and patching
        // leaves a backup of Assembly-CSharp.dll under IPA/Backups.
        Assert.Equal(IpaState.NotInstalled, await ipa.DetectAsync(game));

        await ipa.EnsureInstalledAsync(game);
        Assert.Equal(IpaState.Unpatched, await ipa.DetectAsync(game));
        await ipa.PatchAsync(game);
        Assert.Equal(IpaState.Patched, await ipa.DetectAsync(game));
        Assert.True(File.Exists(Path.Combine(root, "IPA", "Backups", "Assembly-CSharp.dll")));
        // A forced reinstall keeps the backups of the patched game's files.
        await ipa.EnsureInstalledAsync(game, force: true);
        Assert.Equal(IpaState.Patched, await ipa.DetectAsync(game));
        // Reverting the patched game brings it back to Unpatched.
        await ipa.RevertAsync(game);
        Assert.Equal(IpaState.Unpatched, await ipa.DetectAsync(game));
    }

    [Fact]
    public async Task AnIpaArchiveWithTheWrongDigestIsNotExtracted()
    {
        string root = TestGame.LayOut();
        await using var site = await TestSite.StartAsync(data => File.Copy(
            Path.Combine(data, "mods", "new-york-city", "0.9.0", "NewYorkCity.zip"), Path.Combine(data, "public", "tools", "IPA.zip"), overwrite: true));
        using var sp = Services(site);
        GameInstall game = (await sp.GetRequiredService<IGameLocator>().LocateAsync())!;

        // The site's IPA.zip has been replaced by a package archive whose bytes do not match the
        // published digest, so EnsureInstalledAsync throws InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => sp.GetRequiredService<IIpaManager>().EnsureInstalledAsync(game));

        // Only the two files LayOut wrote remain, so nothing from the archive was extracted.
        Assert.Equal(2, TestGame.Files(root).Length);
    }
}
