using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TeldaLio.ModManager.ViewModels;

namespace TeldaLio.ModManager;

/// <summary>
/// Finds a view model's view by name: ViewModels.BrowseViewModel shows as Views.BrowseView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null) return null;

        // Every "ViewModel" in the full name is replaced, so the namespace moves too:
        // TeldaLio.ModManager.ViewModels.BrowseViewModel becomes
        // TeldaLio.ModManager.Views.BrowseView. Without an assembly name, Type.GetType searches
        // only the calling assembly and the core library.
        string name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        Type? type = Type.GetType(name);
        return type is null
            ? new TextBlock { Text = "Not found: " + name }
            : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
