using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Install;
using TeldaLio.ModManager.Core.Library;
using TeldaLio.ModManager.Core.Updates;
using TeldaLio.ModManager.Services;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>The "installed mods" view.</summary>
public partial class InstalledViewModel : ViewModelBase
{
    private readonly ICatalogService _catalog;
    private readonly ILibraryService _library;
    private readonly IUpdateChecker _updates;
    private readonly ToastService _toasts;

    [ObservableProperty] private bool _loading;

    public ObservableCollection<InstalledItemViewModel> Items { get; } = new();

    // Skeleton "ghost rows" shown while the installed list loads.
    public IReadOnlyList<int> SkeletonRows { get; } = Enumerable.Range(0, 4).ToList();

    [ObservableProperty] private bool _isEmpty = true;

    public InstalledViewModel(ICatalogService catalog, ILibraryService library,
        IUpdateChecker updates, ToastService toasts)
    {
        _catalog = catalog;
        _library = library;
        _updates = updates;
        _toasts = toasts;
    }

    public async Task LoadAsync()
    {
        Loading = true;
        try
        {
            // Clearing first means the page shows an empty list until every await below finishes.
            Items.Clear();
            var installed = await _library.GetAllAsync();
            // Catalogue and update lookups ignore slug case, so a slug differing only in case
            // still matches. ToDictionary throws on duplicate slugs, which ends the load with
            // Loading reset.
            var index = (await _catalog.GetIndexAsync())
                .ToDictionary(m => m.Slug, m => m, StringComparer.OrdinalIgnoreCase);
            var updateMap = (await _updates.CheckAsync())
                .ToDictionary(u => u.Slug, u => u, StringComparer.OrdinalIgnoreCase);

            // Cleared again after the awaits: an overlapping load may have added its rows
            // meanwhile, and this load's rows replace them rather than join them.
            Items.Clear();
            // Mods missing from the catalogue or without an update still get a row, with a null
            // entry or update.
            foreach (var mod in installed.OrderBy(m => m.Slug))
            {
                index.TryGetValue(mod.Slug, out var entry);
                updateMap.TryGetValue(mod.Slug, out var update);
                Items.Add(new InstalledItemViewModel(mod, entry, update, _library, _toasts, this));
            }
            // IsEmpty starts true and is only set on a completed load, so a failed load leaves the
            // previous value.
            IsEmpty = Items.Count == 0;
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>Refresh after a change made elsewhere in the UI (uninstall / toggle).</summary>
    public Task RefreshAsync() => LoadAsync();
}
