using Avalonia;

namespace TeldaLio.ModManager;

internal static class Program
{
    /// <summary>
    /// Nothing Avalonia-related may run before AppMain is called: things aren't initialized yet.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>Also used by the visual designer.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
