using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Library;
using TeldaLio.ModManager.Services;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>The catalog page: a card per mod, filtered by category, and the selected card's details.</summary>
public partial class BrowseViewModel : ViewModelBase
{
    /// <summary>
    /// The same word is a choice in Categories, so it must not match a ModCategory name.
    /// </summary>
    private const string AllCategories = "All";

    private readonly ICatalogService _catalog;
    private readonly ILibraryService _library;
    private readonly DownloadManager _downloads;
    private readonly ToastService _toasts;
    private readonly IConfirmationService _confirm;
    private List<ModListItemViewModel> _all = [];

    public BrowseViewModel(ICatalogService catalog, ILibraryService library, DownloadManager downloads,
        ToastService toasts, IConfirmationService confirm)
    {
        _catalog = catalog;
        _library = library;
        _downloads = downloads;
        _toasts = toasts;
        _confirm = confirm;
        // Installs and uninstalls made elsewhere (the Installed page) show on the cards too.
        _library.Changed += OnLibraryChanged;
    }

    /// <summary>The cards that pass the category filter.</summary>
    public ObservableCollection<ModListItemViewModel> Mods { get; } = new();

    /// <summary>
    /// ApplyFilter compares against Category.ToString(), so these entries must stay the plain enum
    /// names.
    /// </summary>
    public IReadOnlyList<string> Categories { get; } = [AllCategories, .. Enum.GetNames<ModCategory>()];

    [ObservableProperty] private string _selectedCategory = AllCategories;

    [ObservableProperty] private ModListItemViewModel? _selected;

    /// <summary>Loads the catalog index and the installed set; an unreachable catalog gives an empty list.</summary>
    public async Task LoadAsync()
    {
        try
        {
            IReadOnlyList<CatalogMod> index = await _catalog.GetIndexAsync();
            HashSet<string> installed = await InstalledSlugsAsync();
            // The installed set ignores case, matching how the manifest compares slugs.
            _all = index
                .Select(m => new ModListItemViewModel(m, _library, _downloads, _toasts, _confirm, installed.Contains(m.Slug)))
                .ToList();
        }
        catch (Exception ex)
        {
            // On failure the old cards are dropped, not kept, so the page shows empty rather than
            // stale.
            _all = [];
            _toasts.Error($"Couldn't load the catalog: {ex.Message}");
        }

        ApplyFilter();
    }

    partial void OnSelectedCategoryChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        Mods.Clear();
        foreach (ModListItemViewModel card in _all.Where(c => SelectedCategory == AllCategories || c.Mod.Category.ToString() == SelectedCategory))
            Mods.Add(card);

        // The selection is kept when it still passes the filter. Otherwise the first card is
        // picked, or null when no card passes.
        if (Selected is null || !Mods.Contains(Selected))
            Selected = Mods.FirstOrDefault();
    }

    private async Task<HashSet<string>> InstalledSlugsAsync() =>
        (await _library.GetAllAsync()).Select(m => m.Slug).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is async void because it is an event handler. Its exceptions are caught here because
    /// any that escaped would not reach whoever raised Changed.
    /// </summary>
    private async void OnLibraryChanged()
    {
        try
        {
            HashSet<string> installed = await InstalledSlugsAsync();
            // All cards are walked, not only the filtered ones, so hidden cards are correct when
            // the filter changes.
            foreach (ModListItemViewModel card in _all)
                card.IsInstalled = installed.Contains(card.Mod.Slug);
        }
        catch (Exception ex)
        {
            _toasts.Error($"Couldn't read the installed mods: {ex.Message}");
        }
    }
}
