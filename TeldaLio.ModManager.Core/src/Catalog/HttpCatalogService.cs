using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeldaLio.ModManager.Core.Install;

namespace TeldaLio.ModManager.Core.Catalog;

/// <summary>
/// Reads the public mod catalog from the web app (same-origin <c>/api/v1/...</c>). Expects a <see cref="HttpClient.BaseAddress"/>
/// aimed at the site root.
/// </summary>
public sealed class HttpCatalogService : ICatalogService
{
    /// <summary>Same tolerance as the site UI: enums may arrive as strings, and property casing can vary.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _httpClient;

    public HttpCatalogService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<CatalogMod>> GetIndexAsync(CancellationToken ct = default)
    {
        // Relative path with no leading slash, so it resolves under the BaseAddress path rather
        // than replacing it.
        var wire = await _httpClient
            .GetFromJsonAsync<WireIndex>("api/v1/index", JsonOptions, ct);
        var mods = wire?.Mods;
        // A missing body, a null mods list and an empty list all give the same empty result, so
        // callers never see null.
        if (mods is null || mods.Count == 0)
            return [];

        return mods.Select(MapMod).ToList();
    }

    public async Task<CatalogMod?> GetBySlugAsync(string slug, CancellationToken ct = default)
    {
        // The slug is escaped as one path segment, so a slash or question mark in it cannot change
        // which endpoint is requested.
        using var response = await _httpClient
            .GetAsync("api/v1/mods/" + Uri.EscapeDataString(slug), ct);

        // A 404 means the slug does not exist and is reported as null; any other failure status
        // throws below instead.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();

        var wire = await response.Content
            .ReadFromJsonAsync<WireMod>(JsonOptions, ct);
        // A body of literal JSON null yields null, the same as a missing mod.
        return wire is null ? null : MapMod(wire);
    }

    /// <summary>
    /// Missing text fields become empty strings and missing counts become zero, so older servers
    /// that omit the extended metadata still produce a complete record.
    /// </summary>
    private static CatalogMod MapMod(WireMod m) =>
        new(
            m.Id,
            m.Slug ?? "",
            m.Name ?? "",
            m.Summary ?? "",
            m.IconUrl,
            m.LatestVersion,
            m.UpdatedUtc,
            (m.Versions ?? [])
                .Select(MapVersion)
                .ToList(),
            m.Author,
            m.Description,
            ParseCategory(m.Category),
            ParseScanStatus(m.ScanStatus),
            m.AverageRating ?? 0,
            m.ReviewCount ?? 0,
            m.DownloadCount ?? 0);

    private static CatalogVersion MapVersion(WireVersion v) =>
        new(
            v.Version ?? "",
            v.GameVersion,
            v.PublishedUtc,
            (v.Files ?? [])
                .Select(MapFile)
                .ToList());

    /// <summary>
    /// A missing install target falls back to the enum's zero value; the checksum becomes an empty
    /// string when absent.
    /// </summary>
    private static CatalogFile MapFile(WireFile f) =>
        new(
            f.FileId,
            f.FileName ?? "",
            f.SizeBytes,
            f.Sha256 ?? "",
            f.InstallTarget ?? default,
            f.TargetRelativePath);

    /// <summary>Accepts enum names or common synonyms; unknown values become <see cref="ModCategory.Other"/>.</summary>
    private static ModCategory ParseCategory(string? category)
    {
        // Null, empty or blank values skip parsing and count as Other.
        if (string.IsNullOrWhiteSpace(category))
            return ModCategory.Other;

        // Direct match handles server values that already match the client enum.
        if (Enum.TryParse<ModCategory>(category, ignoreCase: true, out var direct))
            return direct;

        // Map the server's older, coarser taxonomy (gameplay, tweak, tool, cosmetic, audio) onto the
        // client's ModCategory members so the catalog still displays sensibly after the enum change.
        return category.Trim().ToLowerInvariant() switch
        {
            "gameplay" or "tweak" => ModCategory.Patch,
            "tool" => ModCategory.Utility,
            "cosmetic" or "audio" => ModCategory.Other,
            _ => ModCategory.Other,
        };
    }

    /// <summary>
    /// Only the server's own Clean verdict reads as clean: a missing status counts as not yet
    /// scanned, and one the client enum does not know as a scan error, so both ask before install.
    /// </summary>
    private static ScanStatus ParseScanStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return ScanStatus.Pending;
        return Enum.TryParse<ScanStatus>(status, ignoreCase: true, out var s) ? s : ScanStatus.Error;
    }

    private sealed record WireIndex(IReadOnlyList<WireMod> Mods);

    /// <summary>
    /// The collection properties are declared non-nullable but may still deserialize as null, which
    /// is why the mapping methods guard them with an empty fallback.
    /// </summary>
    private sealed record WireMod(
        Guid Id,
        string? Slug,
        string? Name,
        string? Summary,
        string? IconUrl,
        string? LatestVersion,
        DateTimeOffset UpdatedUtc,
        IReadOnlyList<WireVersion> Versions,
        // Extended metadata fields are optional on the wire to keep older servers compatible.
        string? Author,
        string? Description,
        string? Category,
        string? ScanStatus,
        double? AverageRating,
        int? ReviewCount,
        long? DownloadCount);

    private sealed record WireVersion(
        string? Version,
        string? GameVersion,
        DateTimeOffset PublishedUtc,
        IReadOnlyList<WireFile> Files);

    private sealed record WireFile(
        Guid FileId,
        string? FileName,
        long SizeBytes,
        string? Sha256,
        InstallTarget? InstallTarget,
        string? TargetRelativePath);
}
