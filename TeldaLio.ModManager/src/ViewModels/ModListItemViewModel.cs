/*
 * Presents one catalog mod as a list card and drives its install and uninstall. Display strings
 * are read from the wrapped mod, while IsInstalled, Busy and the download count are observable
 * state whose changes also refresh InstallLabel, CanInstall and DownloadsText. The toggle command
 * either uninstalls through the library service or installs. To install, it checks the scan status
 * through InstallSafety, may ask the user to confirm, and then hands the mod to the download
 * manager. The download manager's callback clears Busy and, on success, marks the card installed
 * and raises its count.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeldaLio.ModManager.Core.Catalog;
using TeldaLio.ModManager.Core.Install;
using TeldaLio.ModManager.Core.Library;
using TeldaLio.ModManager.Services;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>One mod card in the marketplace list. Wraps a CatalogMod with UI-only state.</summary>
public partial class ModListItemViewModel : ViewModelBase
{
    private readonly ILibraryService _library;
    private readonly DownloadManager _downloads;
    private readonly ToastService _toasts;
    private readonly IConfirmationService _confirm;

    /// <summary>
    /// Both flags feed InstallLabel and CanInstall, so each change also raises change notifications
    /// for those two computed properties.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(InstallLabel), nameof(CanInstall))]
    private bool isInstalled;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(InstallLabel), nameof(CanInstall))]
    private bool busy;

    /// <summary>Live-incremented on install so the card count grows without a refetch.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DownloadsText))]
    private long downloadCount;

    public CatalogMod Mod { get; }

    /// <summary>URL of this mod's own page on the mod site.</summary>
    public string WebUrl => $"https://teldalio.example/mods/{Mod.Slug}";

    /// <summary>
    /// The installed state comes from the caller rather than being looked up here, and the backing
    /// fields are set directly so no change notifications fire during construction.
    /// </summary>
    public ModListItemViewModel(CatalogMod mod, ILibraryService library, DownloadManager downloads, ToastService toasts, IConfirmationService confirm, bool isInstalled)
    {
        Mod = mod;
        _library = library;
        _downloads = downloads;
        _toasts = toasts;
        _confirm = confirm;
        this.isInstalled = isInstalled;
        downloadCount = mod.DownloadCount;
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            // UseShellExecute lets the operating system open the URL in its default handler; any
            // exception from the launch is caught and ignored, so the command does not throw.
            Process.Start(new ProcessStartInfo(WebUrl) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    public string Name => Mod.Name;
    public string Author => "by " + (Mod.Author ?? "unknown");
    public string Summary => Mod.Summary;
    public string? Description => Mod.Description ?? Mod.Summary;
    public string CategoryText => Mod.Category.ToString();
    public string IconGlyph => CategoryIcons.GlyphFor(Mod.Category);
    public IBrush IconColor => CategoryIcons.BrushFor(Mod.Category);
    public string VersionText => "v" + (Mod.LatestVersion ?? "-");
    public string RatingText => $"★ {Mod.AverageRating:0.0}";
    public string DownloadsText => $"{DownloadCount:N0} downloads";
    /// <summary>
    /// Takes the first character upper-cased, so "alpha" gives "A"; a null or empty name shows "?".
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Mod.Name) ? "?" : Mod.Name[..1].ToUpperInvariant();
    public IReadOnlyList<CatalogVersion> Versions => Mod.Versions;

    public string ScanText => Mod.ScanStatus switch
    {
        ScanStatus.Clean => "Safe",
        ScanStatus.Suspicious => "Suspicious",
        ScanStatus.Malicious => "Unsafe",
        ScanStatus.Scanning => "Scanning…",
        ScanStatus.Pending => "Queued",
        _ => "Scan error",
    };

    /// <summary>
    /// Pending and Scanning share the amber of Suspicious; any status not listed falls to red,
    /// matching "Scan error" in ScanText.
    /// </summary>
    public IBrush ScanBrush => Mod.ScanStatus switch
    {
        ScanStatus.Clean => new SolidColorBrush(Color.Parse("#22C55E")),
        ScanStatus.Suspicious or ScanStatus.Pending or ScanStatus.Scanning => new SolidColorBrush(Color.Parse("#F59E0B")),
        _ => new SolidColorBrush(Color.Parse("#EF4444")),
    };

    /// <summary>
    /// Evaluated again on each read from the wrapped mod's ScanStatus, so the banner, blocked flag,
    /// message and brush all agree with the same verdict.
    /// </summary>
    private SafetyVerdict Verdict => InstallSafety.Evaluate(Mod.ScanStatus);

    public bool ShowSafetyBanner => Verdict.Decision != InstallDecision.Allow;
    public bool IsInstallBlocked => Verdict.Decision == InstallDecision.Block;
    public string? SafetyMessage => Verdict.Reason;
    public IBrush SafetyBrush => new SolidColorBrush(Color.Parse(IsInstallBlocked ? "#EF4444" : "#F59E0B"));

    // Installed mods stay removable; the button is only blocked for uninstalled + blocked mods.
    public bool CanInstall => !Busy && (IsInstalled || !IsInstallBlocked);
    /// <summary>
    /// Busy is checked first, so the label reads "Working…" during both installing and
    /// uninstalling.
    /// </summary>
    public string InstallLabel => Busy ? "Working…" : (IsInstalled ? "Uninstall" : "Install");

    [RelayCommand]
    private async Task ToggleInstallAsync()
    {
        // Uninstall skips the safety check, consistent with CanInstall keeping installed mods
        // removable.
        if (IsInstalled)
        {
            Busy = true;
            try
            {
                await _library.UninstallAsync(Mod.Slug);
                // Reached only if UninstallAsync completes; if it throws, IsInstalled stays true
                // and the finally block still clears Busy.
                IsInstalled = false;
                _toasts.Success($"Uninstalled “{Mod.Name}”.");
            }
            finally
            {
                Busy = false;
            }
            return;
        }

        // Installing: gate on safety. Block = refuse outright; Confirm = explicit consent.
        var verdict = InstallSafety.Evaluate(Mod.ScanStatus);
        if (verdict.Decision == InstallDecision.Block)
        {
            _toasts.Error(verdict.Reason);
            return;
        }

        if (verdict.Decision == InstallDecision.Confirm)
        {
            // Confirm asks the user and is the only path that awaits before Busy is set, so the
            // button stays enabled during the dialog.
            var proceed = await _confirm.ConfirmAsync(
                $"Install “{Mod.Name}”?",
                $"Scan status: {ScanText}.\n\n{verdict.Reason}",
                confirmText: "Install anyway",
                cancelText: "Cancel");
            if (!proceed)
            {
                _toasts.Info("Install cancelled.");
                return;
            }
        }

        Busy = true;
        // Busy stays set until the download manager invokes this callback; a failed download only
        // clears Busy, leaving the card uninstalled and its count unchanged.
        _downloads.Enqueue(Mod, success =>
        {
            Busy = false;
            // The increment raises DownloadsText, so with the N0 format in an en-US culture, 1234
            // becomes "1,235 downloads" without refetching the catalog.
            if (success) { IsInstalled = true; DownloadCount++; }
        });
    }
}
