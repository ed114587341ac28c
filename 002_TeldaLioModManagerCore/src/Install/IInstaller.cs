using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Game;

namespace TeldaLio.ModManager.Core.Install;

/// <summary>Where an InstalledFile lives: <see cref="Plugins"/> = BepInEx/plugins;
/// <see cref="StreamingAssets"/> = &lt;GameRoot&gt;/Jet Island_Data/StreamingAssets
/// (maps/bundles); <see cref="GameRoot"/> = the game root; <see cref="Unspecified"/> = not tagged.</summary>
public enum InstallTarget
{
    /// <summary>
    /// Unspecified is first so a default-initialised value reads as untagged, not as Plugins.
    /// </summary>
    Unspecified, // not tagged
    Plugins,     // <GameRoot>/BepInEx/plugins
    StreamingAssets, // <GameRoot>/Jet Island_Data/StreamingAssets
    GameRoot,
}

/// <summary>Install/uninstall/update a catalog mod into a located game.</summary>
public interface IInstaller
{
    /// <summary>Installs <paramref name="mod"/> version <paramref name="version"/> into <paramref name="game"/>.</summary>
    Task<InstalledMod> InstallAsync(GameInstall game, CatalogMod mod, string version, CancellationToken ct = default);

    /// <summary>Uninstalls the mod with <paramref name="slug"/> from <paramref name="game"/>.</summary>
    Task UninstallAsync(GameInstall game, string slug, CancellationToken ct = default);

    /// <summary>Updates an installed mod to a new version.</summary>
    Task<InstalledMod> UpdateAsync(GameInstall game, CatalogMod mod, string version, CancellationToken ct = default);
}

/// <summary>Outcome of compatibility + trust gating.</summary>
public enum InstallDecision
{
    /// <summary>
    /// Ordered by severity, so the stricter of two decisions is the one with the larger value.
    /// </summary>
    Allow,
    Confirm,
    Block,
}
