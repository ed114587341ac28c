using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

// Tests share the working folder's Steam root and set XDG_DATA_HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldaLio.ModManager.Tests;

/// <summary>The catalog stand-in on a free loopback port, serving a private copy of the sample data.</summary>
public sealed class TestSite : IAsyncDisposable
{
    private readonly WebApplication _app;

    private TestSite(WebApplication app, string dataDir)
    {
        _app = app;
        DataDir = dataDir;
    }

    public string DataDir { get; }
    public Uri BaseAddress => new(_app.Urls.First() + "/");

    /// <param name="prepare">Changes the data before the site reads it.</param>
    /// <param name="args">More site options, such as --download-delay.</param>
    public static async Task<TestSite> StartAsync(Action<string>? prepare = null, params string[] args)
    {
        string source = Path.Combine(AppContext.BaseDirectory, "data");
        string data = Directory.CreateTempSubdirectory("jimm-site-").FullName;
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(data, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        prepare?.Invoke(data);

        WebApplication app = CatalogSite.Build(["--data", data, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning", .. args]);
        await app.StartAsync();
        return new TestSite(app, data);
    }

    /// <summary>Edits catalog.json; the site reloads it on the next request.</summary>
    public static void EditCatalog(string dataDir, Action<JsonNode> edit)
    {
        string path = Path.Combine(dataDir, "catalog.json");
        JsonNode root = JsonNode.Parse(File.ReadAllText(path))!;
        edit(root);
        File.WriteAllText(path, root.ToJsonString());
    }

    public static JsonNode Mod(JsonNode root, string slug) =>
        root["mods"]!.AsArray().First(m => (string?)m!["slug"] == slug)!;

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

/// <summary>A fresh Jet Island install that SteamGameLocator finds, and a fresh manifest folder.</summary>
public static class TestGame
{
    /// <summary>
    /// Off Windows the locator probes "C:\Program Files (x86)\Steam" as a folder name relative to
    /// the working folder; its libraryfolders.vdf names a new library holding the game.
    /// </summary>
    public static string LayOut()
    {
        string library = Directory.CreateTempSubdirectory("jimm-library-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(library, "xdg-data"));

        string steamApps = Path.Combine(Path.GetFullPath("C:\\Program Files (x86)\\Steam"), "steamapps");
        Directory.CreateDirectory(steamApps);
        File.WriteAllText(Path.Combine(steamApps, "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        Directory.CreateDirectory(Path.Combine(library, "steamapps"));
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_587220.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"587220\"\n\t\"installdir\"\t\t\"Jet Island\"\n}\n");

        string root = Path.Combine(library, "steamapps", "common", "Jet Island");
        Directory.CreateDirectory(Path.Combine(root, "JetIsland_Data", "Managed"));
        File.WriteAllText(Path.Combine(root, "JetIsland.exe"), "game");
        File.WriteAllText(Path.Combine(root, "JetIsland_Data", "Managed", "Assembly-CSharp.dll"), "original");
        return root;
    }

    /// <summary>Every file under the game folder, relative to it.</summary>
    public static string[] Files(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).Order(StringComparer.Ordinal).ToArray();
}

/// <summary>The repository's desktop-opener stand-in (stubs/bin/xdg-open), first on PATH.</summary>
public static class TestOpener
{
    /// <summary>Puts stubs/bin first on PATH and returns the fresh log the stand-in appends to.</summary>
    public static string Use()
    {
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "TeldaLioModManager.slnx")))
            repo = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(repo))!;
        string stubs = Path.Combine(repo, "stubs", "bin");
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(stubs + Path.PathSeparator))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        string log = Path.Combine(Directory.CreateTempSubdirectory("jimm-opened-").FullName, "opened.log");
        Environment.SetEnvironmentVariable("JIMM_OPEN_LOG", log);
        return log;
    }

    /// <summary>What the stand-in was asked to open so far.</summary>
    public static string[] Opened(string log) => File.Exists(log) ? File.ReadAllLines(log) : [];
}
