using TeldaLio.ModManager.Core.Game;

namespace TeldaLio.ModManager.Core.Ipa;

/// <summary>Whether the IPA plugin is present and active.</summary>
public enum IpaState
{
    /// <summary>
    /// Unknown is the default value, before detection has run.
    /// </summary>
    Unknown,
    NotInstalled,
    Patched,
    Unpatched,
}

/// <summary>Ensures the IPA plugin is installed and patches/reverts the game.</summary>
public interface IIpaManager
{
    /// <summary>
    /// DetectAsync should run before PatchAsync or RevertAsync, so a patch is not reapplied and an
    /// unpatched game is not reverted.
    /// </summary>
    Task<IpaState> DetectAsync(GameInstall game, CancellationToken ct = default);
    Task EnsureInstalledAsync(GameInstall game, bool force = false, CancellationToken ct = default);
    Task PatchAsync(GameInstall game, CancellationToken ct = default);
    Task RevertAsync(GameInstall game, CancellationToken ct = default);
}
