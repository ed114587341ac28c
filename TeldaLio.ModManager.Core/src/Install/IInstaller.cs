using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Game;

namespace TeldaLio.ModManager.Core.Install;

/// <summary>Where a <see cref="CatalogFile"/> lives: <see cref="Plugins"/> = &lt;GameRoot&gt;/Plugins;
/// <see cref="StreamingAssets"/> = &lt;GameRoot&gt;/Jet Island_Data/StreamingAssets
/// (maps/bundles); <see cref="GameRoot"/> = the game root; <see cref="Unspecified"/> = not tagged.</summary>
public enum InstallTarget
{
    /// <summary>
    /// Unspecified is first so a default-initialised value reads as untagged, not as Plugins.
    /// </summary>
    Unspecified, // not tagged
    Plugins,     // <GameRoot>/Plugins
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

/// <summary>The install gate's answer for a scan status, with the one sentence shown to the user.</summary>
public sealed record SafetyVerdict(InstallDecision Decision, string Reason);

/// <summary>Maps a catalog scan status to an install decision.</summary>
public static class InstallSafety
{
    /// <summary>
    /// Only a Clean verdict installs without asking; a Malicious one never installs; anything
    /// unfinished or doubtful needs the user's consent.
    /// </summary>
    public static SafetyVerdict Evaluate(ScanStatus status) => status switch
    {
        ScanStatus.Clean => new(InstallDecision.Allow, "The malware scan found nothing harmful in this mod."),
        ScanStatus.Malicious => new(InstallDecision.Block, "The malware scan flagged this mod as malicious, so it cannot be installed."),
        ScanStatus.Suspicious => new(InstallDecision.Confirm, "The malware scan found suspicious behaviour in this mod; install it only if you trust its author."),
        ScanStatus.Error => new(InstallDecision.Confirm, "The malware scan could not check this mod; install it only if you trust its author."),
        _ => new(InstallDecision.Confirm, "This mod has not finished its malware scan yet; install it only if you trust its author."),
    };
}
