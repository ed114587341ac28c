using System.Collections.ObjectModel;
using Avalonia.Media;

namespace TeldaLio.ModManager.Services;

/// <summary>One notification in the main window's toast overlay.</summary>
public sealed record Toast(string Message, IBrush Brush);

/// <summary>Short notifications shown over the main window, each gone after a few seconds.</summary>
public sealed class ToastService
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(4);

    /// <summary>Oldest first; the overlay binds to it.</summary>
    public ObservableCollection<Toast> Items { get; } = new();

    public void Info(string message) => Show(message, "#00C2FF");
    public void Success(string message) => Show(message, "#22C55E");
    public void Error(string message) => Show(message, "#EF4444");

    /// <summary>
    /// Called on the UI thread, so the removal after the delay resumes there too.
    /// </summary>
    private async void Show(string message, string color)
    {
        var toast = new Toast(message, new SolidColorBrush(Color.Parse(color)));
        Items.Add(toast);
        await Task.Delay(Lifetime);
        Items.Remove(toast);
    }
}
