using Avalonia.Controls;

namespace TeldaLio.ModManager.Views;

public partial class DownloadsView : UserControl
{
    public DownloadsView()
    {
        // ViewLocator builds this from DownloadsViewModel, so the constructor must stay
        // parameterless.
        InitializeComponent();
    }
}
