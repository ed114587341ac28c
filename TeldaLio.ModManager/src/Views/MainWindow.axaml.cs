using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using TeldaLio.ModManager.Services;
using TeldaLio.ModManager.ViewModels;

namespace TeldaLio.ModManager.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        ConfirmOverlay.DataContext = App.Services?.GetService<IConfirmationService>();

        // The catalog, game detection and update check start once the window is up.
        Opened += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
                await vm.InitializeAsync();
        };
    }
}
