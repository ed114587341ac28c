using Avalonia.Media;
using TeldaLio.ModManager.Core.Catalog;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>The icon glyph and colour a mod card shows for its category.</summary>
public static class CategoryIcons
{
    /// <summary>
    /// Any category without its own case, including enum members added later, gets the box glyph.
    /// </summary>
    public static string GlyphFor(ModCategory category) => category switch
    {
        ModCategory.Patch => "🩹",
        ModCategory.Map => "🗺",
        ModCategory.Utility => "🔧",
        ModCategory.Cheat => "🎲",
        ModCategory.Library => "📚",
        _ => "📦",
    };

    /// <summary>
    /// Each call makes a new brush, and every colour is #RRGGBB hex.
    /// </summary>
    public static IBrush BrushFor(ModCategory category) => new SolidColorBrush(Color.Parse(category switch
    {
        ModCategory.Patch => "#6C5CE7",
        ModCategory.Map => "#22C55E",
        ModCategory.Utility => "#00C2FF",
        ModCategory.Cheat => "#F59E0B",
        ModCategory.Library => "#EC4899",
        _ => "#9AA3B2",
    }));
}
