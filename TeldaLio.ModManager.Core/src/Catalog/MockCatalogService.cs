/*
 * Serves a fixed set of six sample mods through the catalog service contract, entirely in memory
 * and without any network calls. The static list is built once by Build, which calls the Version
 * helper to give every version exactly one file with a fresh id, the given file name, size and
 * install target. GetIndexAsync hands out that list as is, and GetBySlugAsync scans it for a slug,
 * so both methods read the same shared state and need no setup call first. Because the list is
 * created in the type's static initialiser, it already exists before either method can run. Two
 * mods show cases the user interface must handle: one is marked Suspicious, and the New York City
 * map has a second version whose file targets StreamingAssets rather than Plugins.
 */
using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Core.Catalog;

/// <summary>
/// In-memory catalog with sample mods, used until the real catalog client is wired.
/// </summary>
public sealed class MockCatalogService : ICatalogService
{
    /// <summary>
    /// Returns an already completed task that wraps the same list instance on every call, so all
    /// callers see the same six entries in Build's order. The cancellation token is never checked,
    /// so cancelling has no effect here.
    /// </summary>
    public Task<IReadOnlyList<CatalogMod>> GetIndexAsync(CancellationToken ct = default)
        => Task.FromResult(Mods);

    /// <summary>
    /// Matches slugs ignoring case; an unknown slug yields null despite the non-null return type,
    /// so callers must check.
    /// </summary>
    public Task<CatalogMod> GetBySlugAsync(string slug, CancellationToken ct = default)
        => Task.FromResult(Mods.FirstOrDefault(m => string.Equals(m.Slug, slug, StringComparison.OrdinalIgnoreCase))!);

    /// <summary>
    /// Built once per process, but the Guid.NewGuid ids differ on every run, so ids from this
    /// catalog must not be persisted and matched across restarts.
    /// </summary>
    private static readonly IReadOnlyList<CatalogMod> Mods = Build();

    /// <summary>
    /// Every sample version gets the same release date, epoch plus 2000 days, whatever the version.
    /// </summary>
    private static CatalogVersion Version(string v, string game, string fileName, InstallTarget target, long size) =>
        new(v, game, DateTimeOffset.UnixEpoch.AddDays(2000), new[]
        {
            new CatalogFile(Guid.NewGuid(), fileName, size, new string('0', 64), target, null),
        });

    /// <summary>
    /// Mods are listed newest release first by day offset: 2100, 2090, 1950, 1800, 1700, 1600.
    /// </summary>
    private static IReadOnlyList<CatalogMod> Build() => new[]
    {
        new CatalogMod(
            Id: Guid.NewGuid(), Slug: "tilt-turn", Name: "Tilt Turn (Air / Ground)",
            Summary: "Head-tilt turning for players without full-body tracking.", IconUrl: null,
            LatestVersion: "1.3.0", UpdatedUtc: DateTimeOffset.UnixEpoch.AddDays(2100),
            Versions: new[]
            {
                Version("1.3.0", "2018.09.21", "TiltTurn.dll", InstallTarget.Plugins, 24_576),
                Version("1.2.0", "2018.09.21", "TiltTurn.dll", InstallTarget.Plugins, 23_000),
            },
            Author: "skyhopper",
            Description: "Tilt your head to steer the hoverboard — great for seated/standing play without trackers.",
            Category: ModCategory.Patch, ScanStatus: ScanStatus.Clean,
            AverageRating: 4.6, ReviewCount: 38, DownloadCount: 12_400),

        new CatalogMod(
            Id: Guid.NewGuid(), Slug: "fall-damage-bad-mkay", Name: "Fall Damage Bad Mkay?",
            Summary: "Auto-respawn instead of a shattered-screen death.", IconUrl: null,
            LatestVersion: "2.0.1", UpdatedUtc: DateTimeOffset.UnixEpoch.AddDays(2090),
            Versions: new[]
            {
                Version("2.0.1", "2018.09.21", "NoFallDamage.dll", InstallTarget.Plugins, 18_000),
            },
            Author: "mkayDev",
            Description: "Removes the fall-death screen and respawns you cleanly at the last checkpoint.",
            Category: ModCategory.Patch, ScanStatus: ScanStatus.Clean,
            AverageRating: 4.8, ReviewCount: 51, DownloadCount: 20_900),

        new CatalogMod(
            Id: Guid.NewGuid(), Slug: "voice-lag-reduce", Name: "Voice Mute / Lag Reduce",
            Summary: "Toggle in-game voice and fix a high-CPU bug.", IconUrl: null,
            LatestVersion: "1.1.0", UpdatedUtc: DateTimeOffset.UnixEpoch.AddDays(1950),
            Versions: new[]
            {
                Version("1.1.0", "2018.09.21", "VoiceToggle.dll", InstallTarget.Plugins, 21_000),
            },
            Author: "perfnerd",
            Description: "Mutes voice chatter and patches a hot loop that spiked CPU on some machines.",
            Category: ModCategory.Utility, ScanStatus: ScanStatus.Clean,
            AverageRating: 4.2, ReviewCount: 17, DownloadCount: 6_300),

        new CatalogMod(
            Id: Guid.NewGuid(), Slug: "modifier-unlock", Name: "Modifier Unlock",
            Summary: "Unlock all gameplay modifiers from the start.", IconUrl: null,
            LatestVersion: "1.0.0", UpdatedUtc: DateTimeOffset.UnixEpoch.AddDays(1800),
            Versions: new[]
            {
                Version("1.0.0", "2018.09.21", "ModifierUnlock.dll", InstallTarget.Plugins, 16_000),
            },
            Author: "unlockr",
            Description: "Unlocks the modifier menu. Delete the mod and your collection progress returns to normal.",
            Category: ModCategory.Cheat, ScanStatus: ScanStatus.Suspicious,
            AverageRating: 3.9, ReviewCount: 22, DownloadCount: 8_800),

        new CatalogMod(
            Id: Guid.NewGuid(), Slug: "new-york-city", Name: "New York City",
            Summary: "Swing around an (untextured) Manhattan.", IconUrl: null,
            LatestVersion: "0.9.0", UpdatedUtc: DateTimeOffset.UnixEpoch.AddDays(1700),
            Versions: new[]
            {
                Version("0.9.0", "2018.09.21", "NYCPlugin.dll", InstallTarget.Plugins, 40_000),
                Version("0.9.0-assets", "2018.09.21", "newyork.unity3d",
                        InstallTarget.StreamingAssets, 88_000_000),
            },
            Author: "mapmaker",
            Description: "A Manhattan-inspired traversal map. Ships an AssetBundle — placement is guided.",
            Category: ModCategory.Map, ScanStatus: ScanStatus.Clean,
            AverageRating: 4.5, ReviewCount: 12, DownloadCount: 3_100),

        new CatalogMod(
            Id: Guid.NewGuid(), Slug: "hook-island-expert", Name: "Hook Island: Expert Mode",
            Summary: "A harder traversal variant of Hook Island.", IconUrl: null,
            LatestVersion: "1.2.0", UpdatedUtc: DateTimeOffset.UnixEpoch.AddDays(1600),
            Versions: new[]
            {
                Version("1.2.0", "2018.09.21", "HookIslandExpert.dll", InstallTarget.Plugins, 35_000),
            },
            Author: "grapplepro",
            Description: "Tightens the traversal challenge for experienced grapplers.",
            Category: ModCategory.Map, ScanStatus: ScanStatus.Clean,
            AverageRating: 4.7, ReviewCount: 9, DownloadCount: 2_400),
    };
}
