using System.Collections.ObjectModel;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Download;
using TeldaLio.ModManager.Core.Library;
using TeldaLio.ModManager.ViewModels;

namespace TeldaLio.ModManager.Services;

/// <summary>
/// The install queue behind the Downloads page: one job per enqueued mod, run one at a time through
/// <see cref="ILibraryService.InstallAsync"/>.
/// </summary>
public sealed class DownloadManager
{
    private readonly ILibraryService _library;
    private readonly ToastService _toasts;
    // One install at a time, in the order they were queued.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DownloadManager(ILibraryService library, ToastService toasts)
    {
        _library = library;
        _toasts = toasts;
    }

    public ObservableCollection<DownloadJobViewModel> Jobs { get; } = new();

    /// <summary>Queues an install of <paramref name="mod"/>; <paramref name="onDone"/> gets whether it succeeded.</summary>
    public void Enqueue(CatalogMod mod, Action<bool> onDone)
    {
        var job = new DownloadJobViewModel(mod);
        Jobs.Add(job);
        _ = RunAsync(job, onDone);
    }

    /// <summary>Removes the jobs that have finished, failed or been cancelled.</summary>
    public void ClearCompleted()
    {
        foreach (DownloadJobViewModel job in Jobs.Where(j => !j.IsActive).ToList())
            Jobs.Remove(job);
    }

    private async Task RunAsync(DownloadJobViewModel job, Action<bool> onDone)
    {
        bool success = false;
        try
        {
            await _gate.WaitAsync(job.Token);
            try
            {
                job.SetStatus(DownloadStatus.Downloading);
                await _library.InstallAsync(job.Mod, job.Token);
                job.SetStatus(DownloadStatus.Completed);
                success = true;
                _toasts.Success($"Installed “{job.Name}”.");
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (job.Token.IsCancellationRequested)
        {
            job.SetStatus(DownloadStatus.Cancelled);
            _toasts.Info($"Cancelled “{job.Name}”.");
        }
        catch (Exception ex)
        {
            job.Fail(ex.Message);
            _toasts.Error($"Install failed: {job.Name} — {ex.Message}");
        }

        onDone(success);
    }
}
