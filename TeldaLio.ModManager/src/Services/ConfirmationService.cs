using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TeldaLio.ModManager.Services;

/// <summary>Asks the user a yes/no question before something risky.</summary>
public interface IConfirmationService
{
    /// <summary>Completes with true when the user picks <paramref name="confirmText"/>.</summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText);
}

/// <summary>
/// The question is shown by the main window as a modal overlay bound to this service: ConfirmAsync
/// opens it, and its two buttons answer and close it.
/// </summary>
public sealed partial class ConfirmationService : ObservableObject, IConfirmationService
{
    private TaskCompletionSource<bool>? _pending;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _confirmText = "";
    [ObservableProperty] private string _cancelText = "";

    public Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText)
    {
        // A newer question replaces an unanswered one, which counts as cancelled.
        _pending?.TrySetResult(false);
        _pending = new TaskCompletionSource<bool>();
        (Title, Message, ConfirmText, CancelText) = (title, message, confirmText, cancelText);
        IsOpen = true;
        return _pending.Task;
    }

    [RelayCommand] private void Confirm() => Answer(true);
    [RelayCommand] private void Cancel() => Answer(false);

    private void Answer(bool confirmed)
    {
        IsOpen = false;
        // Cleared before answering, since the answer runs the caller's continuation right away.
        TaskCompletionSource<bool>? pending = _pending;
        _pending = null;
        pending?.TrySetResult(confirmed);
    }
}
