using Avalonia.Controls;

namespace TeldaLio.ModManager.Views;

public partial class BrowseView : UserControl
{
    public BrowseView()
    {
        // ViewLocator builds this from BrowseViewModel, so the constructor must stay
        // parameterless.
        InitializeComponent();
    }
}
