using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Core.Updates;

/// <summary>
/// Returns the installed mods that have newer catalog versions.
/// </summary>
public interface IUpdateChecker
{
    /// <summary>
    /// Mods with no newer version are left out, so an empty list means everything is current.
    /// </summary>
    Task<IReadOnlyList<ModUpdate>> CheckAsync(CancellationToken ct = default);
}

/// <summary>One row needing an update.</summary>
public record ModUpdate(
    string Slug,
    string DisplayName,
    string? IconUrl,
    IReadOnlyList<SemanticVersion> Available   // newer versions, oldest-first
)
{
    /// <summary>The newest of <see cref="Available"/>.</summary>
    public SemanticVersion LatestVersion => Available.Max()!;
}
