namespace TeldaLio.ModManager.Core.Game;

/// <summary>Finds and validates the Jet Island install.</summary>
public interface IGameLocator
{
    /// <summary>Steam app id for Jet Island — 587220.</summary>
    public const string SteamAppId = "587220";

    /// <summary>Detects the install. Returns null if not found.</summary>
    Task<GameInstall?> LocateAsync(CancellationToken ct = default);

    /// <summary>Validates a user-supplied root (Browse…).</summary>
    GameInstall? TryValidate(string candidateRoot);
}
