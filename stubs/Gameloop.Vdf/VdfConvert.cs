// Stand-in for the Gameloop.Vdf package, which NuGet does not serve here. Only the members that
// SteamGameLocator calls; the KeyValues text itself is parsed by the ValveKeyValue package.
using System.Globalization;
using System.Text;
using Gameloop.Vdf.Linq;
using ValveKeyValue;

namespace Gameloop.Vdf;

/// <summary>Parses Steam's KeyValues text (libraryfolders.vdf, appmanifest_*.acf).</summary>
public static class VdfConvert
{
    /// <summary>Returns the single top-level property of <paramref name="text"/>.</summary>
    public static VProperty Deserialize(string text)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        // Steam writes Windows paths with escaped backslashes ("C:\\Steam").
        KVObject root = KVSerializer.Create(KVSerializationFormat.KeyValues1Text)
            .Deserialize(stream, new KVSerializerOptions { HasEscapeSequences = true });
        return Wrap(root);
    }

    private static VProperty Wrap(KVObject kv) =>
        new(kv.Name, kv.Value.ValueType == KVValueType.Collection
            ? new VObject(kv.Children.Select(Wrap).ToList())
            : new VValue(kv.Value.ToString(CultureInfo.InvariantCulture)));
}
