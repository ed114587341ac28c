using System.Runtime.Versioning;
using Gameloop.Vdf;
using Gameloop.Vdf.Linq;
using Microsoft.Win32;

namespace TeldaLio.ModManager.Core.Game;

/// <summary>
/// Steam-aware <see cref="IGameLocator"/>. Validation is the testable core (feed it a folder); <see cref="LocateAsync"/> wraps it
/// by discovering the folder via Steam's registry install path (or well-known install paths) + <c>libraryfolders.vdf</c> + each
/// library's <c>appmanifest_587220.acf</c>, whose <c>installdir</c> names the game folder.
/// </summary>
public sealed class SteamGameLocator : IGameLocator
{
    private const string DataDirSuffix = "_Data";

    private static readonly string[] FallbackExeNames = ["JetIsland.exe", "Jet Island.exe"];

    /// <summary>
    /// Accepts a candidate game root if it contains a <c>*_Data</c> subfolder (the executable is the matching <c>.exe</c>, or the
    /// first non-crash-handler <c>.exe</c> as a fallback), or else one of the known executable names. Returns null otherwise.
    /// </summary>
    public GameInstall? TryValidate(string candidateRoot)
    {
        if (string.IsNullOrWhiteSpace(candidateRoot) || !Directory.Exists(candidateRoot))
            return null;

        string root = Path.GetFullPath(candidateRoot);

        // Only the first *_Data folder is used; enumeration order is not defined, so a folder
        // holding two such directories may pick either.
        string? dataCandidate = SafeEnumerateDirectories(root, "*" + DataDirSuffix).FirstOrDefault();

        string exePath;
        string dataPath;

        if (dataCandidate is not null)
        {
            dataPath = dataCandidate;
            string baseName = Path.GetFileName(dataCandidate);
            // Strips the suffix, e.g. "JetIsland_Data" gives "JetIsland" and the expected
            // executable "JetIsland.exe".
            baseName = baseName[..^DataDirSuffix.Length];

            string matchingExe = Path.Combine(root, baseName + ".exe");

            if (File.Exists(matchingExe))
            {
                exePath = matchingExe;
            }
            else
            {
                // If the matching executable is absent, any non-crash-handler .exe is taken;
                // failing that, the non-existent matching path is still returned.
                exePath = SafeEnumerateFiles(root, "*.exe")
                    .FirstOrDefault(f => !Path.GetFileName(f).StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase))
                    ?? matchingExe;
            }
        }
        else
        {
            exePath = FallbackExeNames.Select(n => Path.Combine(root, n)).FirstOrDefault(File.Exists) ?? string.Empty;

            if (exePath.Length == 0)
                return null;

            // With no *_Data folder, the data path is assumed rather than found, so
            // StreamingAssetsPath may point at a folder that does not exist yet.
            dataPath = Path.Combine(root, "JetIsland_Data");
        }

        return new GameInstall(
            RootPath: root,
            ExecutablePath: exePath,
            DataPath: dataPath,
            PluginsPath: Path.Combine(root, "Plugins"),
            StreamingAssetsPath: Path.Combine(dataPath, "StreamingAssets"));
    }

    /// <summary>
    /// Discovers the Steam-installed Jet Island folder by appId-keyed <c>appmanifest</c> matching across every Steam library on disk,
    /// returning the first folder that validates.
    /// </summary>
    public Task<GameInstall?> LocateAsync(CancellationToken ct = default)
    {
        _ = ct; // synchronous probes only; the token is unused but kept for the interface contract.

        try
        {
            foreach (string library in SteamLibraries())
            {
                // The file name carries the Steam app id, so only this game's manifest is read in
                // each library.
                string acf = Path.Combine(library, "steamapps", $"appmanifest_{IGameLocator.SteamAppId}.acf");
                if (!File.Exists(acf))
                    continue;

                string? installDir = ReadAcfInstallDir(acf);
                if (string.IsNullOrWhiteSpace(installDir))
                    continue;

                // installdir is a folder name relative to steamapps\common, not an absolute path.
                string folder = Path.Combine(library, "steamapps", "common", installDir);

                GameInstall? valid = TryValidate(folder);
                if (valid is not null)
                    return Task.FromResult<GameInstall?>(valid);
            }
        }
        catch { /* discovery is best-effort; the caller can fall back to manual selection */ }

        return Task.FromResult<GameInstall?>(null);
    }

    // =================================================================================================================
    // Steam library enumeration.
    //
    // On Windows: read HKCU\Software\Valve\Steam's SteamPath (or, failing that, the HKLM\WOW6432Node\Valve\Steam InstallPath);
    // otherwise fall back to the well-known C:\Program Files (x86)\Steam then C:\Program Files\Steam. Then read libraryfolders.vdf
    // (steamapps or config) and yield every library folder found, ALWAYS starting with the Steam root itself.
    // =================================================================================================================

    /// <summary>
    /// Yields every Steam library folder that may contain a <c>steamapps/appmanifest_587220.acf</c>: the Steam root first, followed by
    /// every library listed in <c>libraryfolders.vdf</c>. Malformed files are skipped silently — discovery must never crash the app.
    /// </summary>
    private static IEnumerable<string> SteamLibraries()
    {
        string? steamRoot = FindSteamRoot();
        if (steamRoot is null)
            yield break;

        // The Steam root is always yielded first, since libraryfolders.vdf may or may not list it.
        yield return steamRoot;

        // The steamapps copy is preferred; the config copy is used only when it is absent.
        string? libFile = new[] { Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf"), Path.Combine(steamRoot, "config", "libraryfolders.vdf") }
            .FirstOrDefault(File.Exists);
        if (libFile is null)
            yield break;

        foreach (string lib in ReadLibraryPaths(libFile))
        {
            if (!string.IsNullOrWhiteSpace(lib))
                yield return lib;
        }
    }

    /// <summary>
    /// Locates the Steam root. On Windows prefers the registry <c>SteamPath</c>/<c>InstallPath</c> values; otherwise tries the
    /// well-known <c>C:\Program Files (x86)\Steam</c> / <c>C:\Program Files\Steam</c>.
    /// </summary>
    private static string? FindSteamRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            // A registry path that no longer exists on disk falls through to the fixed install
            // paths.
            string? winPath = ReadRegistrySteamPath();
            if (winPath is not null && Directory.Exists(winPath))
                return winPath;
        }

        // These probes also run off Windows, where they will normally not exist, so the result is
        // null there.
        return new[] { "C:\\Program Files (x86)\\Steam", "C:\\Program Files\\Steam" }
            .FirstOrDefault(Directory.Exists);
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadRegistrySteamPath()
    {
        try
        {
            using RegistryKey? hkcu = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // HKCU's SteamPath is tried before the 32-bit-view HKLM InstallPath.
            string? hkcuPath = hkcu?.GetValue("SteamPath") as string;
            if (!string.IsNullOrEmpty(hkcuPath))
                return Path.GetFullPath(hkcuPath);

            using RegistryKey? hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            string? hklmPath = hklm?.GetValue("InstallPath") as string;
            if (!string.IsNullOrEmpty(hklmPath))
                return Path.GetFullPath(hklmPath);
        }
        catch { /* registry not accessible — fall through to the well-known path probes. */ }

        return null;
    }

    /// <summary>Parses libraryfolders.vdf and yields each library's <c>path</c>. Returns silently on malformed input.</summary>
    private static IEnumerable<string> ReadLibraryPaths(string vdfPath)
    {
        VObject? root;
        try
        {
            // Deserialize returns the single top-level property, here "libraryfolders"; its value
            // holds the numbered library entries.
            VProperty? vdf = VdfConvert.Deserialize(File.ReadAllText(vdfPath));
            root = vdf.Value as VObject;
        }
        catch
        {
            // A yield iterator cannot yield inside a try with catch, so parsing happens first and
            // the enumeration runs outside it.
            yield break;
        }

        if (root is null) yield break;

        // Steam schema: { "libraryfolders": { "0": { "path": "...", ... }, "1": { ... } } }; an older format stores the path
        // directly as the value, so both shapes are tried per property.
        foreach (VToken child in root.Children())
        {
            if (child is not VProperty folder) continue;

            // Newer schema: "0": { "path": "C:\\Games\\Steam" }
            if (folder.Value is VObject obj)
            {
                if (!obj.ContainsKey("path")) continue;
                if (obj["path"] is not VValue pathValue) continue;
                // A non-string path becomes its ToString form and a null becomes empty, which
                // SteamLibraries then filters out.
                yield return pathValue.Value?.ToString() ?? string.Empty;
                continue;
            }

            // Older schema: "0": "C:\\Games\\Steam"
            if (folder.Value is VValue direct)
                yield return direct.Value?.ToString() ?? string.Empty;
        }
    }

    /// <summary>Parses a single <c>appmanifest_587220.acf</c> and returns its <c>installdir</c>, or null if unavailable.</summary>
    private static string? ReadAcfInstallDir(string acfPath)
    {
        try
        {
            VProperty? vdf = VdfConvert.Deserialize(File.ReadAllText(acfPath));
            // A manifest without installdir yields null, and the caller moves on to the next
            // library.
            if (vdf.Value is VObject root && root.ContainsKey("installdir"))
            {
                if (root["installdir"] is VValue v)
                    return v.Value?.ToString();
            }
        }
        catch { /* malformed manifest — caller falls through to the next library. */ }

        return null;
    }

    /// <summary>Enumerates directories without throwing on access-denied or system races.</summary>
    private static IEnumerable<string> SafeEnumerateDirectories(string path, string pattern)
    {
        // Only exceptions from starting the enumeration are caught; errors raised while iterating
        // lazily still reach the caller.
        try { return Directory.EnumerateDirectories(path, pattern); }
        catch { return []; }
    }

    /// <summary>Enumerates files without throwing on access-denied or system races.</summary>
    private static IEnumerable<string> SafeEnumerateFiles(string path, string pattern)
    {
        try { return Directory.EnumerateFiles(path, pattern); }
        catch { return []; }
    }
}
