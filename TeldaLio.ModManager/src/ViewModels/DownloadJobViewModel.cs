using System.Threading;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Download;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>One row's worth of state for the Downloads page.</summary>
public partial class DownloadJobViewModel : ViewModelBase
{
    /// <summary>
    /// Constructed per job; the mod is kept for the row's lifetime and never replaced.
    /// </summary>
    public DownloadJobViewModel(CatalogMod mod)
    {
        Mod = mod;
    }

    /// <summary>The catalog mod this job belongs to.</summary>
    public CatalogMod Mod { get; }

    /// <summary>Cancellation token wired to <see cref="CancelCommand"/>.</summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Consumers observe this token; once Cancel runs it stays cancelled, since the source is never
    /// reset or recreated.
    /// </summary>
    public CancellationToken Token => _cts.Token;

    public string Slug => Mod.Slug;
    public string Name => Mod.Name;

    /// <summary>First uppercase letter — used for the placeholder avatar.</summary>
    public string Initial => string.IsNullOrEmpty(Mod.Name)
        ? "?"
        : Mod.Name.Substring(0, 1).ToUpperInvariant();

    /// <summary>
    /// Raw value for the bar; it is shown only while ShowProgressBar is true, so terminal states
    /// keep their last value hidden.
    /// </summary>
    [ObservableProperty] private double _progress;

    /// <summary>Drives UI text + color: Downloading / Installed / Failed / Cancelled / etc.</summary>
    [NotifyPropertyChangedFor(
        nameof(StatusText), nameof(IsActive), nameof(IsIndeterminate),
        nameof(ShowProgressBar), nameof(StatusBrush), nameof(HasError))]
    [ObservableProperty] private DownloadStatus _status;

    /// <summary>
    /// HasError depends on both ErrorMessage and Status, so a change to either notifies it.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasError))]
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Any status not listed yields an empty string rather than throwing.
    /// </summary>
    public string StatusText => Status switch
    {
        DownloadStatus.Queued => "Queued",
        DownloadStatus.Downloading => "Downloading…",
        DownloadStatus.Verifying => "Verifying…",
        DownloadStatus.Installing => "Installing…",
        DownloadStatus.Completed => "Installed",
        DownloadStatus.Cancelled => "Cancelled",
        DownloadStatus.Failed => "Failed",
        _ => string.Empty,
    };

    /// <summary>True for the statuses where the Cancel button is useful.</summary>
    public bool IsActive => Status is DownloadStatus.Queued or DownloadStatus.Downloading
        or DownloadStatus.Verifying or DownloadStatus.Installing;

    /// <summary>For Verifying + Installing — both bar-less because we can't measure either
    /// (hash-on-read-stream; recursive copy of arbitrary tree). Shows an indeterminate spinner
    /// instead of a 0% progress bar that would imply "the install is at 0%."</summary>
    public bool IsIndeterminate => Status is DownloadStatus.Verifying or DownloadStatus.Installing;

    /// <summary>Show the progress bar for Queued/Downloading/Verifying/Installing.
    /// Hide on terminal states. Bound directly so the XAML doesn't repeat the IsActive +
    /// IsIndeterminate combo logic.</summary>
    public bool ShowProgressBar => IsActive;
    /// <summary>
    /// A Failed job with a null or empty message shows no error line.
    /// </summary>
    public bool HasError => Status == DownloadStatus.Failed && !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Maps a status to a hex token. Avoids forcing the page XAML to reference an
    /// enum-to-color converter.</summary>
    public IBrush StatusBrush => Status switch
    {
        DownloadStatus.Completed => new SolidColorBrush(Color.Parse("#22C55E")),
        DownloadStatus.Failed => new SolidColorBrush(Color.Parse("#EF4444")),
        DownloadStatus.Cancelled => new SolidColorBrush(Color.Parse("#9AA3B2")),
        _ => new SolidColorBrush(Color.Parse("#00C2FF")),
    };

    /// <summary>Sets the status; dependent properties are notified together.</summary>
    public void SetStatus(DownloadStatus status) => Status = status;

    /// <summary>Mark as failed with a one-line message rendered under the row's status text.</summary>
    public void Fail(string? message)
    {
        // Order matters: setting the message first means the Status change already sees it when
        // dependent properties refresh.
        ErrorMessage = message;
        Status = DownloadStatus.Failed;
    }

    /// <summary>
    /// Cancel stays enabled on terminal rows; cancelling then only flips the token and leaves the
    /// status unchanged.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _cts.Cancel();
}
