namespace TeldaLio.ModManager.Core.Ipa;

/// <summary>Process-external seam for IPA: runs an exe under a working dir.
/// Abstracted so IpaManager stays unit-testable without spawning real processes.</summary>
public interface IIpaProcessRunner
{
    /// <summary>
    /// Arguments go as a list rather than one string, so each entry is passed separately without
    /// shell quoting.
    /// </summary>
    Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        CancellationToken ct = default);

    /// <summary>
    /// Lets callers check that the game process is not running before patching its files.
    /// </summary>
    bool IsRunning(string executablePath);
}
