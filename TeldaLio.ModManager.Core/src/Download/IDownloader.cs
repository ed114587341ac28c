namespace TeldaLio.ModManager.Core.Download;

/// <summary>Per-card download lifecycle (backs inspector Install/Update button states).</summary>
public enum DownloadStatus
{
    /// <summary>
    /// The order follows the lifecycle; Completed, Cancelled and Failed are terminal.
    /// </summary>
    Queued,
    Downloading,
    Verifying,
    Installing,
    Completed,
    Cancelled,
    Failed,
}

/// <summary>Downloads a catalog file and verifies its sha256 before extract.</summary>
public interface IDownloader
{
    /// <summary>Downloads file <paramref name="fileId"/>, verifies sha256, returns the temp file path.</summary>
    Task<string> DownloadAndVerifyAsync(Guid fileId, string expectedSha256, CancellationToken ct = default);
}
