namespace TeldaLio.ModManager.Core.Download;

using TeldaLio.ModManager.Core.Hashing;

/// <summary>
/// Downloads one mod file end-to-end via <see cref="HttpClient"/> from the relative <c>download/{fileId}</c> path, streams the
/// bytes to a temp file, and SHA-256-verifies the result against the catalog digest before anything is placed, returning the temp
/// path for the installer to move/extract from.
/// </summary>
public sealed class HttpDownloader : IDownloader
{
    private readonly HttpClient _httpClient;

    public HttpDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Streams <c>GET download/{fileId}</c> to a unique temp path in <see cref="Path.GetTempPath"/> (not buffered in memory),
    /// then verifies the whole file's SHA-256 against <paramref name="expectedSha256"/> via
    /// <see cref="Sha256Hasher.ComputeFileAsync"/>. On a mismatch the temp file is deleted and an
    /// <see cref="InvalidDataException"/> thrown — a corrupt or tampered download is rejected before anything is placed. On any
    /// failure the partial temp file is deleted rather than left behind.
    /// </summary>
    /// <returns>The path of the verified temp file the installer should move/extract from.</returns>
    public async Task<string> DownloadAndVerifyAsync(Guid fileId, string expectedSha256, CancellationToken ct = default)
    {
        // A fresh GUID name keeps concurrent downloads from sharing a temp file.
        string tempPath = Path.Combine(Path.GetTempPath(), $"jim-dl-{Guid.NewGuid():N}.tmp");

        try
        {
            // The URL is relative and resolved against HttpClient.BaseAddress; EnsureSuccessStatusCode surfaces a non-2xx response
            // as an HttpRequestException rather than writing the error body to the file.
            using HttpResponseMessage response = await _httpClient
                .GetAsync("download/" + fileId, HttpCompletionOption.ResponseHeadersRead, ct);

            response.EnsureSuccessStatusCode();

            await using (Stream source = await response.Content.ReadAsStreamAsync(ct))
            await using (FileStream destination = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The streams are closed before hashing so the whole file is flushed and can be
                // reopened for reading.
                await source.CopyToAsync(destination, ct);
            }

            string actual = await Sha256Hasher.ComputeFileAsync(tempPath, ct);

            if (!Sha256Hasher.Matches(expectedSha256, actual))
            {
                // The mismatch throw is caught just below, which deletes the file again; TryDelete
                // tolerates the file already being gone.
                TryDelete(tempPath);

                throw new InvalidDataException(
                    $"SHA-256 mismatch for file {fileId}: expected '{expectedSha256}', got '{actual}'. " +
                    "The download was corrupt or tampered with and has been discarded.");
            }

            // From here the caller owns the temp file and must delete it.
            return tempPath;
        }
        catch
        {
            // Covers HTTP errors, cancellation and disk errors alike, so no partial file outlives
            // a failed call.
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>Best-effort removal of a temp file — never raises, so a cleanup failure cannot mask the original error.</summary>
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
            // Best-effort cleanup only.
        }
    }
}
