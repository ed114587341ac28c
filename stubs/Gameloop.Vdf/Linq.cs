// Stand-in for the Gameloop.Vdf package's token types (see VdfConvert.cs).
namespace Gameloop.Vdf.Linq;

/// <summary>A node of a parsed KeyValues document.</summary>
public abstract class VToken;

/// <summary>A named entry: a <see cref="VValue"/> or a nested <see cref="VObject"/>.</summary>
public sealed class VProperty(string key, VToken value) : VToken
{
    public string Key { get; } = key;
    public VToken Value { get; } = value;
}

/// <summary>A block of properties; keys compare ignoring case, as Steam's do.</summary>
public sealed class VObject(IReadOnlyList<VProperty> properties) : VToken
{
    public bool ContainsKey(string key) => this[key] is not null;

    public VToken? this[string key] =>
        properties.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;

    public IEnumerable<VToken> Children() => properties;
}

/// <summary>A plain value.</summary>
public sealed class VValue(object? value) : VToken
{
    public object? Value { get; } = value;
}
