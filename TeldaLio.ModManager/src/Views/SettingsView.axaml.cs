using Avalonia.Controls;

namespace TeldaLio.ModManager.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // ViewLocator builds this from SettingsViewModel, so the constructor must stay
        // parameterless.
        InitializeComponent();
    }
}
