using System.Text.Json;
using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Core.Manifest;

/// <summary>
/// Keeps the installed-mods manifest as one JSON file in the user's local application data folder
/// (on Linux, $XDG_DATA_HOME or ~/.local/share).
/// </summary>
public sealed class JsonManifestStore : IManifestStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them ignoring case. Indented output
    /// keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    // Serialises read-modify-write cycles, since installs and uninstalls may overlap.
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonManifestStore()
    {
        FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "TeldaLioModManager", "manifest.json");
    }

    /// <summary>Where the manifest lives; shown in the main window's status line.</summary>
    public string FilePath { get; }

    public async Task<IReadOnlyList<InstalledMod>> LoadAllAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try { return await ReadAsync(ct); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// This goes through LoadAllAsync so it takes the lock, and never reads while ChangeAsync in
    /// this process is writing.
    /// </summary>
    public async Task<InstalledMod?> GetAsync(string slug, CancellationToken ct = default) =>
        (await LoadAllAsync(ct)).FirstOrDefault(m => SameSlug(m, slug));

    /// <summary>
    /// Any entry with the same slug, ignoring case, is dropped before the add. The manifest
    /// therefore holds at most one entry per slug.
    /// </summary>
    public Task UpsertAsync(InstalledMod mod, CancellationToken ct = default) =>
        ChangeAsync(mods => { mods.RemoveAll(m => SameSlug(m, mod.Slug)); mods.Add(mod); }, ct);

    public Task RemoveAsync(string slug, CancellationToken ct = default) =>
        ChangeAsync(mods => mods.RemoveAll(m => SameSlug(m, slug)), ct);

    private static bool SameSlug(InstalledMod mod, string slug) =>
        string.Equals(mod.Slug, slug, StringComparison.OrdinalIgnoreCase);

    private async Task ChangeAsync(Action<List<InstalledMod>> change, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            List<InstalledMod> mods = await ReadAsync(ct);
            change(mods);
            // The folder is created only on first write, since ReadAsync treats a missing file as
            // an empty manifest.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await File.WriteAllBytesAsync(FilePath, JsonSerializer.SerializeToUtf8Bytes(mods, JsonOptions), ct);
        }
        finally { _lock.Release(); }
    }

    private async Task<List<InstalledMod>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(FilePath)) return [];
        await using FileStream stream = File.OpenRead(FilePath);
        // A file holding a JSON null also reads as an empty list.
        return await JsonSerializer.DeserializeAsync<List<InstalledMod>>(stream, JsonOptions, ct) ?? [];
    }
}
