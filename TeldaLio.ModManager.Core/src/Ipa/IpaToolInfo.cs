namespace TeldaLio.ModManager.Core.Ipa;

/// <summary>
/// A build of the IPA tool: where to download its archive and the SHA-256 that archive must have.
/// </summary>
public sealed record IpaToolInfo(string DownloadUrl, string Sha256)
{
    /// <summary>
    /// The pinned build. The URL is relative, so the app's HttpClient resolves it against the catalog
    /// site as it does mod downloads; the digest is that of the archive the site serves.
    /// </summary>
    public static IpaToolInfo Pinned { get; } = new(
        "tools/IPA.zip",
        "4c90cff24271ad40796fb1ca18615d65d8d5a285fab87b54dccbab916d5f401c");
}
