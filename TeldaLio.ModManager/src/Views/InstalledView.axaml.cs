using Avalonia.Controls;

namespace TeldaLio.ModManager.Views;

public partial class InstalledView : UserControl
{
    public InstalledView()
    {
        // ViewLocator builds this from InstalledViewModel, so the constructor must stay
        // parameterless.
        InitializeComponent();
    }
}
