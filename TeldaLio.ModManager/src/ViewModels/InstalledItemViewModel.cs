/*
 * Shows one installed mod as a row. Display text comes from its catalog entry when one exists;
 * otherwise it falls back to the slug, an unknown author and the Other category. The update and
 * uninstall commands call the library service and report the outcome as a success or error toast.
 * Busy is set for the length of each call, and afterwards the parent list is asked to refresh
 * whether the call succeeded or failed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Install;
using TeldaLio.ModManager.Core.Library;
using TeldaLio.ModManager.Core.Updates;
using TeldaLio.ModManager.Services;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>One row on the Installed page. Joins an <see cref="InstalledMod"/> (from the
/// library store), the matching <see cref="CatalogMod"/> (for name, icon, category), and an
/// optional <see cref="ModUpdate"/> (badge data). Wires Update + Uninstall commands back
/// through the parent <see cref="InstalledViewModel"/> so the list rebuilds once.</summary>
public partial class InstalledItemViewModel : ViewModelBase
{
    private readonly ILibraryService _library;
    private readonly InstalledViewModel _parent;
    private readonly ToastService _toasts;
    private readonly CatalogMod? _catalog;
    private readonly ModUpdate? _update;

    public InstalledItemViewModel(
        InstalledMod mod,
        CatalogMod? catalog,
        ModUpdate? update,
        ILibraryService library,
        ToastService toasts,
        InstalledViewModel parent)
    {
        Mod = mod;
        _catalog = catalog;
        _update = update;
        _library = library;
        _toasts = toasts;
        _parent = parent;
    }

    public InstalledMod Mod { get; }

    public string Name => _catalog?.Name ?? Mod.Slug;
    public string Author => "by " + (_catalog?.Author ?? "unknown");
    public string VersionText => "v" + Mod.Version;
    public string Initial => string.IsNullOrEmpty(Name)
        ? "?"
        : Name.Substring(0, 1).ToUpperInvariant();
    /// <summary>
    /// One file reads as "1 file", while zero or several get the plural, for example "0 files" or
    /// "3 files".
    /// </summary>
    public string FileCountText => Mod.PlacedFiles.Count + (Mod.PlacedFiles.Count == 1 ? " file" : " files");

    public bool HasUpdate => _update is not null;
    public string UpdateText => _update is null ? "" : "Update → v" + _update.LatestVersion;

    public string IconGlyph => CategoryIcons.GlyphFor(_catalog?.Category ?? ModCategory.Other);
    public IBrush IconColor => CategoryIcons.BrushFor(_catalog?.Category ?? ModCategory.Other);

    [ObservableProperty] private bool _busy;

    [RelayCommand]
    private async Task UpdateAsync()
    {
        // Updating reinstalls from the catalog entry, so a mod with no catalog match does nothing
        // here: no busy flag, no toast and no refresh.
        if (_catalog is null) return;
        Busy = true;
        try
        {
            await _library.InstallAsync(_catalog);
            _toasts.Success($"Updated “{Name}”.");
        }
        catch (Exception ex)
        {
            _toasts.Error($"Update failed: {Name} — {ex.Message}");
        }
        finally
        {
            Busy = false;
        }
        // The refresh sits outside the try block, so it runs after Busy is cleared on both paths,
        // and any exception it throws is not turned into a toast.
        await _parent.RefreshAsync();
    }

    [RelayCommand]
    private async Task UninstallAsync()
    {
        Busy = true;
        try
        {
            await _library.UninstallAsync(Mod.Slug);
            _toasts.Success($"Uninstalled “{Name}”.");
        }
        catch (Exception ex)
        {
            _toasts.Error($"Uninstall failed: {Name} — {ex.Message}");
        }
        finally
        {
            Busy = false;
        }
        await _parent.RefreshAsync();
    }
}
