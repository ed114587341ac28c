using CommunityToolkit.Mvvm.ComponentModel;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>Base of every view model; the ViewLocator shows these by their name.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
