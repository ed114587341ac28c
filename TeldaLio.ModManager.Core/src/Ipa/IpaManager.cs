/*
 * Manages a patcher tool inside a game folder. It detects the tool's state from files on disk,
 * downloads and installs a pinned archive, and runs the tool to patch or revert the game
 * executable. All state lives in the file system: IPA.exe at the game root means installed, and an
 * IPA/Backups folder means patched. EnsureInstalledAsync has to succeed before PatchAsync or
 * RevertAsync, which throw when IPA.exe is missing. Each run goes through an injectable runner,
 * and its outcome is judged from the exit code, the output text and the Backups folder.
 */
using System.Net.Http;
using TeldaLio.ModManager.Core.Download;
using TeldaLio.ModManager.Core.Game;
using TeldaLio.ModManager.Core.Hashing;

namespace TeldaLio.ModManager.Core.Ipa;

/// <summary>
/// Installs, detects, applies and reverts the IPA plugin patcher in a game
/// folder. The installed build is pinned and hash-verified before it is
/// extracted, and patching or reverting runs the IPA command-line tool
/// against the game's executable. Detection is local-only.
/// </summary>
public sealed class IpaManager : IIpaManager
{
    private readonly HttpClient _http;
    private readonly IIpaProcessRunner _runner;

    public IpaManager(HttpClient http, IIpaProcessRunner? runner = null)
    {
        _http = http;
        // When no runner is passed, a default IpaProcessRunner is created, so callers can omit it
        // and tests can inject their own.
        _runner = runner ?? new IpaProcessRunner();
    }

    /// <summary>
    /// The checks run in order: a missing root gives Unknown, a root without IPA.exe gives
    /// NotInstalled, and only then does the Backups folder choose Patched or Unpatched. The
    /// cancellation token is never consulted.
    /// </summary>
    public Task<IpaState> DetectAsync(
        GameInstall game,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        if (!Directory.Exists(game.RootPath))
        {
            return Task.FromResult(IpaState.Unknown);
        }

        if (!File.Exists(IpaExePath(game)))
        {
            return Task.FromResult(IpaState.NotInstalled);
        }

        return Task.FromResult(Directory.Exists(BackupsPath(game)) ? IpaState.Patched : IpaState.Unpatched);
    }

    public async Task EnsureInstalledAsync(
        GameInstall game,
        bool force = false,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        if (!Directory.Exists(game.RootPath))
        {
            throw new DirectoryNotFoundException("Game folder not found: " + game.RootPath);
        }

        // With force, existing IPA files are cleared and a fresh copy is downloaded. Without it,
        // the presence of IPA.exe alone counts as installed, so the method returns early and the
        // existing files are not hashed.
        if (force)
        {
            RemoveExistingIpa(game);
        }
        else if (File.Exists(IpaExePath(game)))
        {
            return; // already installed
        }

        IpaToolInfo info = IpaToolInfo.Pinned;
        // A new GUID in N format gives each install its own temp file, so concurrent installs
        // never share one.
        string tempZip = Path.Combine(Path.GetTempPath(), $"jim-ipa-{Guid.NewGuid():N}.zip");
        try
        {
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // whole in memory first.
            using (HttpResponseMessage response = await _http.GetAsync(
                info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using Stream source = await response.Content.ReadAsStreamAsync(ct);
                await using FileStream dest = new(
                    tempZip, FileMode.Create, FileAccess.Write, FileShare.None);
                await source.CopyToAsync(dest, ct);
            }

            // The using block above has already disposed the file stream, so the hash covers the
            // complete written download.
            string actual = await Sha256Hasher.ComputeFileAsync(tempZip, ct);
            if (!Sha256Hasher.Matches(info.Sha256, actual))
            {
                // Corrupt or tampered download: never extract it.
                throw new InvalidDataException(
                    $"IPA download failed its integrity check: expected {info.Sha256}, got {actual}. " +
                    "Nothing was extracted.");
            }

            // Extraction writes into the game root, capped by the extractor's default limits on
            // total bytes and entry count.
            SafeArchiveExtractor.ExtractToDirectory(
                tempZip, game.RootPath, SafeArchiveExtractor.DefaultMaxTotalBytes, SafeArchiveExtractor.DefaultMaxEntryCount);

            // A matching hash proves only that the archive is the expected one, so this confirms
            // IPA.exe actually landed at the root.
            if (!File.Exists(IpaExePath(game)))
            {
                throw new InvalidOperationException(
                    "The IPA archive did not contain IPA.exe at the game root.");
            }
        }
        finally
        {
            // This runs on success and on failure. Delete errors are swallowed, so they never
            // replace the exception being thrown.
            TryDelete(tempZip);
        }
    }

    public Task PatchAsync(
        GameInstall game,
        CancellationToken ct = default) =>
        RunIpaAsync(game, revert: false, ct);

    public Task RevertAsync(
        GameInstall game,
        CancellationToken ct = default) =>
        RunIpaAsync(game, revert: true, ct);

    private async Task RunIpaAsync(
        GameInstall game,
        bool revert,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(game);
        if (!File.Exists(IpaExePath(game)))
        {
            throw new FileNotFoundException(
                "IPA is not installed in the game folder — call EnsureInstalledAsync first.",
                IpaExePath(game));
        }

        // The game must not be running, so this check happens before the tool is launched.
        if (_runner.IsRunning(game.ExecutablePath))
        {
            throw new InvalidOperationException(
                "Close Jet Island before changing the IPA patch — its DLLs are locked while the game is running.");
        }

        // Argument order is the executable path, then an optional --revert, then --nowait. For
        // example, a revert passes [exe, --revert, --nowait].
        List<string> args = new() { game.ExecutablePath };
        if (revert)
        {
            args.Add("--revert");
        }

        args.Add("--nowait");

        ProcessResult result = await _runner.RunAsync(
            IpaExePath(game), args, game.RootPath, ct);
        string output = (result.StdOut + "\n" + result.StdErr).Trim();

        // Verify the outcome independently rather than trusting the exit code alone.
        bool patchedNow = Directory.Exists(BackupsPath(game));
        // A run fails on a nonzero exit, on output containing FAILED in any case, or on a patch
        // that left no Backups folder. A revert is not checked against the folder.
        bool failed = result.ExitCode != 0
            || output.Contains("FAILED", StringComparison.OrdinalIgnoreCase)
            || (!revert && !patchedNow);
        if (failed)
        {
            throw new InvalidOperationException(
                $"IPA {(revert ? "revert" : "patch")} failed (exit {result.ExitCode})." +
                (output.Length > 0 ? " Output:\n" + output : string.Empty));
        }
    }

    // Clears any existing IPA install (plus its folder, unless it holds backups) so the pinned,
    // hash-verified build is fetched again.
    private static void RemoveExistingIpa(GameInstall game)
    {
        // Missing files and delete errors are ignored, so a forced reinstall can proceed over a
        // partial install.
        TryDelete(IpaExePath(game));
        TryDelete(Path.Combine(game.RootPath, "Mono.Cecil.dll"));
        try
        {
            // The IPA folder is kept while it holds Backups: those are the only copies of the
            // original game files, so a patched game stays revertable and Detect still reports
            // Patched.
            string ipaFolder = Path.Combine(game.RootPath, "IPA");
            if (Directory.Exists(ipaFolder) && !Directory.Exists(BackupsPath(game)))
            {
                Directory.Delete(ipaFolder, recursive: true);
            }
        }
        catch
        {
            // best-effort
        }
    }

    private static string IpaExePath(GameInstall game) =>
        Path.Combine(game.RootPath, "IPA.exe");

    private static string BackupsPath(GameInstall game) =>
        Path.Combine(game.RootPath, "IPA", "Backups");

    /// <summary>
    /// This handles files only: a missing path is a no-op and any exception is dropped.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort
        }
    }
}
