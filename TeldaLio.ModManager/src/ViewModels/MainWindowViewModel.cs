/*
 * Drives the main window. It holds the four page view models and switches between them, raising
 * change notifications for IsBrowse and the other page flags whenever the current page changes.
 * Showing the installed or settings page also awaits that page's load. InitializeAsync starts the
 * update check without awaiting it, loads the browse page, then locates the game and asks the IPA
 * manager for its state, and writes both into status text. The update check stores a download URL
 * that UpdateApp later hands to the self-update service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeldaLio.ModManager.Core.Game;
using TeldaLio.ModManager.Core.Ipa;
using TeldaLio.ModManager.Core.Manifest;
using TeldaLio.ModManager.Services;

namespace TeldaLio.ModManager.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IGameLocator _gameLocator;
    private readonly IIpaManager _ipa;
    private readonly SelfUpdateService _selfUpdate;
    private readonly BrowseViewModel _browse;
    private readonly InstalledViewModel _installed;
    private readonly SettingsViewModel _settings;
    private readonly DownloadsViewModel _downloads;
    /// <summary>
    /// Stays empty until CheckForUpdateAsync finds an update, and UpdateApp does nothing while it
    /// is blank.
    /// </summary>
    private string _updateUrl = "";

    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private string _updateText = "";

    /// <summary>Shared notification host for the toast overlay.</summary>
    public ToastService Toasts { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBrowse), nameof(IsInstalled), nameof(IsDownloads), nameof(IsSettings))]
    private ViewModelBase _currentPage;

    [ObservableProperty] private string _gameStatus = "Detecting game…";
    [ObservableProperty] private string _ipaStatus = "IPA: unknown";

    public string ManifestPath { get; }

    public MainWindowViewModel(BrowseViewModel browse, InstalledViewModel installed,
        SettingsViewModel settings, DownloadsViewModel downloads,
        ToastService toasts,
        IGameLocator gameLocator, IIpaManager ipa, IManifestStore manifest, SelfUpdateService selfUpdate)
    {
        _browse = browse;
        _installed = installed;
        _settings = settings;
        _downloads = downloads;
        Toasts = toasts;

        _gameLocator = gameLocator;
        _ipa = ipa;
        _selfUpdate = selfUpdate;
        // Only a JsonManifestStore supplies a file path here, so any other store, or a null one,
        // shows "(default)".
        ManifestPath = (manifest as JsonManifestStore)?.FilePath ?? "(default)";
        // This sets the backing field, not the generated property, so no change notification is
        // raised during construction.
        _currentPage = browse;
    }

    public bool IsBrowse => CurrentPage == _browse;
    public bool IsInstalled => CurrentPage == _installed;
    public bool IsDownloads => CurrentPage == _downloads;
    public bool IsSettings => CurrentPage == _settings;

    [RelayCommand] private void ShowBrowse() => CurrentPage = _browse;
    [RelayCommand] private void ShowDownloads() => CurrentPage = _downloads;
    /// <summary>
    /// The page switches before its list loads, so the user sees the page while the load runs.
    /// </summary>
    [RelayCommand] private async Task ShowInstalled() { CurrentPage = _installed; await _installed.LoadAsync(); }
    [RelayCommand] private async Task ShowSettings() { CurrentPage = _settings; await _settings.LoadAsync(); }

    [RelayCommand]
    private async Task UpdateApp()
    {
        if (string.IsNullOrWhiteSpace(_updateUrl)) return;
        try
        {
            Toasts.Info("Downloading update…");
            await _selfUpdate.DownloadAndApplyAsync(_updateUrl);
        }
        catch (Exception ex)
        {
            // Any exception from downloading or applying the update is shown as an error toast and
            // not rethrown from the command.
            Toasts.Error($"Update failed: {ex.Message}");
        }
    }

    public async Task InitializeAsync()
    {
        // The discarded task lets the update check run alongside the loads below instead of
        // delaying them.
        _ = CheckForUpdateAsync();

        await _browse.LoadAsync();

        var game = await _gameLocator.LocateAsync();
        // IPA detection is skipped when no game is found, because it needs the located game.
        if (game is null)
        {
            GameStatus = "🎮  Game not found";
            IpaStatus = "IPA: n/a";
            return;
        }
        GameStatus = $"🎮  {game.RootPath}";
        var state = await _ipa.DetectAsync(game);
        IpaStatus = $"IPA: {state}";
    }

    private async Task CheckForUpdateAsync()
    {
        var status = await _selfUpdate.CheckAsync();
        // When no update is available, _updateUrl stays blank and UpdateAvailable stays false.
        if (!status.Available) return;
        _updateUrl = status.Url;
        UpdateText = $"Update available: v{status.Latest}";
        UpdateAvailable = true;
    }
}
