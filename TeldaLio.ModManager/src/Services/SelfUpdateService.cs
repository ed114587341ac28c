using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Services;

/// <summary>Result of an update check; Latest and Url are empty when no update is available.</summary>
public sealed record SelfUpdateStatus(bool Available, string Latest, string Url);

/// <summary>
/// Asks the catalog site for the newest app build and, on request, downloads it and hands it to the
/// system to run.
/// </summary>
public sealed class SelfUpdateService
{
    private static readonly SelfUpdateStatus NoUpdate = new(false, "", "");

    private readonly HttpClient _http;

    public SelfUpdateService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Compares the site's newest build with this one; a check that fails means no update.</summary>
    public async Task<SelfUpdateStatus> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            LatestBuild? latest = await _http.GetFromJsonAsync<LatestBuild>("api/v1/app/latest", JsonSerializerOptions.Web, ct);
            string running = typeof(SelfUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            if (latest is { Version: not null, Url: not null }
                && SemanticVersion.TryParse(latest.Version, out SemanticVersion? newest)
                && SemanticVersion.TryParse(running, out SemanticVersion? current)
                && newest.CompareTo(current) > 0)
            {
                return new SelfUpdateStatus(true, latest.Version, latest.Url);
            }
        }
        catch (Exception)
        {
            // Unreachable site or unexpected answer: carry on without an update.
        }

        return NoUpdate;
    }

    /// <summary>
    /// Downloads <paramref name="url"/> (relative to the site) into the temp folder, starts it through
    /// the shell and closes the app so the installer can replace it.
    /// </summary>
    public async Task DownloadAndApplyAsync(string url, CancellationToken ct = default)
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_http.BaseAddress!, url).LocalPath));
        await using (Stream source = await _http.GetStreamAsync(url, ct))
        await using (FileStream file = File.Create(path))
        {
            await source.CopyToAsync(file, ct);
        }

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    private sealed record LatestBuild(string? Version, string? Url);
}
