namespace TeldaLio.ModManager.Core.Game;

/// <summary>
/// A located Jet Island install.
/// Steam app id 587220.
/// </summary>
public record GameInstall(
    string RootPath,        // e.g. ...\steamapps\common\Jet Island
    string ExecutablePath,  // Jet Island.exe
    string PluginsPath,     // RootPath + \BepInEx\plugins
    string WinHttpDllPath,  // RootPath + \winhttp.dll
    string DataPath,        // RootPath + \Jet Island_Data
    string InstalledVersion
);
