// Stand-in for the catalog web site, which this machine can't reach. It serves, on loopback, what
// the app asks the real site for: the mod index and single mods in HttpCatalogService's wire shape,
// mod downloads by file id, static files (the IPA archive, the app's installer) from data/public,
// and the newest app build. Mods come from data/catalog.json and their files from
// data/mods/{slug}/{version}/{fileName}; sizes and SHA-256 digests are computed from those bytes,
// again whenever catalog.json changes.
// Run: dotnet run --project stubs/CatalogSite -- --data <absolute path of a data folder> --urls http://127.0.0.1:5080
// [--download-delay <seconds>]
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

CatalogSite.Build(args).Run();

public static class CatalogSite
{
    /// <summary>Builds the site from command-line style arguments (--data, --urls).</summary>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        string dataDir = Path.GetFullPath(builder.Configuration["data"] ?? throw new ArgumentException("--data <folder> is required"));
        WebApplication app = builder.Build();
        var catalog = new Catalog(dataDir);

        app.MapGet("/api/v1/index", () => Results.Text(new JsonObject { ["mods"] = catalog.Mods().DeepClone() }.ToJsonString(), "application/json"));
        app.MapGet("/api/v1/mods/{slug}", (string slug) =>
            catalog.Mods().FirstOrDefault(m => (string?)m!["slug"] == slug) is { } mod
                ? Results.Text(mod.ToJsonString(), "application/json")
                : Results.NotFound());
        // --download-delay <seconds> holds each download back, like a slow network, so a job can be cancelled.
        TimeSpan downloadDelay = TimeSpan.FromSeconds(builder.Configuration.GetValue("download-delay", 0.0));
        app.MapGet("/download/{fileId:guid}", async (Guid fileId, CancellationToken aborted) =>
        {
            await Task.Delay(downloadDelay, aborted);
            return catalog.FilePath(fileId) is { } path ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
        });
        app.MapGet("/api/v1/app/latest", () => Results.Text(catalog.App().ToJsonString(), "application/json"));
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(dataDir, "public")),
            ServeUnknownFileTypes = true,
        });
        return app;
    }

    private sealed class Catalog
    {
        private readonly string _dataDir;
        private readonly string _file;
        private DateTime _loadedWriteTime;
        private JsonNode _root = new JsonObject();
        private Dictionary<Guid, string> _paths = [];

        public Catalog(string dataDir)
        {
            _dataDir = dataDir;
            _file = Path.Combine(dataDir, "catalog.json");
            // Loaded at start, so digests describe the files as they were then.
            Current();
        }

        public JsonArray Mods() => Current()["mods"]!.AsArray();

        public JsonNode App() => Current()["app"]!;

        public string? FilePath(Guid fileId)
        {
            Current();
            return _paths.GetValueOrDefault(fileId);
        }

        /// <summary>Reloads when catalog.json has changed, so a version added while the app runs shows up.</summary>
        private JsonNode Current()
        {
            lock (this)
            {
                DateTime written = File.GetLastWriteTimeUtc(_file);
                if (written != _loadedWriteTime)
                {
                    JsonNode root = JsonNode.Parse(File.ReadAllText(_file))!;
                    Dictionary<Guid, string> paths = [];
                    foreach (JsonNode? mod in root["mods"]!.AsArray())
                    foreach (JsonNode? version in mod!["versions"]!.AsArray())
                    foreach (JsonNode? file in version!["files"]!.AsArray())
                    {
                        string path = Path.Combine(_dataDir, "mods", (string)mod["slug"]!, (string)version["version"]!, (string)file!["fileName"]!);
                        byte[] bytes = File.ReadAllBytes(path);
                        file["sizeBytes"] = bytes.Length;
                        file["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes));
                        paths[(Guid)file["fileId"]!] = path;
                    }
                    (_root, _paths, _loadedWriteTime) = (root, paths, written);
                }
                return _root;
            }
        }
    }
}
