namespace TeldaLio.ModManager.Core.Game;

/// <summary>
/// A validated Jet Island install: the resolved root folder plus the paths every downstream installer writes into.
/// </summary>
public sealed record GameInstall(
    string RootPath,
    string ExecutablePath,
    string DataPath,
    string PluginsPath,
    string StreamingAssetsPath);
