using System.Diagnostics.CodeAnalysis;

namespace TeldaLio.ModManager.Core.Install;

/// <summary>
/// A catalog version such as "1.3.0" or "0.9.0-assets": numeric parts compared in order, and a
/// pre-release tag that sorts before its release (0.9.0-assets &lt; 0.9.0).
/// </summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>
{
    private readonly int[] _parts;
    private readonly string _preRelease;
    private readonly string _text;

    private SemanticVersion(int[] parts, string preRelease, string text)
    {
        _parts = parts;
        _preRelease = preRelease;
        _text = text;
    }

    /// <summary>Parses "1.2", "1.3.0" or "1.3.0-beta"; build metadata after '+' is ignored.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out SemanticVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string trimmed = text.Trim();
        string core = trimmed.Split('+')[0];
        int dash = core.IndexOf('-');
        string preRelease = dash < 0 ? "" : core[(dash + 1)..];
        string[] pieces = (dash < 0 ? core : core[..dash]).Split('.');

        var parts = new int[pieces.Length];
        for (int i = 0; i < pieces.Length; i++)
        {
            if (!int.TryParse(pieces[i], System.Globalization.NumberStyles.None, null, out parts[i]))
                return false;
        }

        version = new SemanticVersion(parts, preRelease, trimmed);
        return true;
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;

        // Missing parts count as zero, so "1.2" equals "1.2.0".
        for (int i = 0; i < Math.Max(_parts.Length, other._parts.Length); i++)
        {
            int c = Part(i).CompareTo(other.Part(i));
            if (c != 0) return c;
        }

        // A pre-release sorts before its release.
        if (_preRelease.Length == 0) return other._preRelease.Length == 0 ? 0 : 1;
        if (other._preRelease.Length == 0) return -1;

        return string.CompareOrdinal(_preRelease, other._preRelease);
    }

    private int Part(int i) => i < _parts.Length ? _parts[i] : 0;

    public override string ToString() => _text;
}
