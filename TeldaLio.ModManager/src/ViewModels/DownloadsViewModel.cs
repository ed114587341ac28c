/*
 * Shows the download manager's own job collection on the Downloads page and keeps IsEmpty in step
 * with it by recounting on every collection change. Clearing finished jobs is left to the manager.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeldaLio.ModManager.Services;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>Backs the Downloads page. Reflects <see cref="DownloadManager.Jobs"/> 1:1.</summary>
public partial class DownloadsViewModel : ViewModelBase
{
    private readonly DownloadManager _manager;

    public DownloadsViewModel(DownloadManager manager)
    {
        _manager = manager;

        // Track whether the underlying collection is empty.
        _manager.Jobs.CollectionChanged += OnJobsChanged;
        // Set from the current count because the manager may already hold jobs when this is built.
        IsEmpty = _manager.Jobs.Count == 0;
    }

    public ObservableCollection<DownloadJobViewModel> Jobs => _manager.Jobs;

    private void OnJobsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => IsEmpty = _manager.Jobs.Count == 0;

    [ObservableProperty] private bool _isEmpty = true;

    [RelayCommand]
    private void ClearCompleted() => _manager.ClearCompleted();
}
