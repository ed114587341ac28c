using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeldaLio.ModManager.Core.Game;
using TeldaLio.ModManager.Core.Ipa;
using TeldaLio.ModManager.Services;

namespace TeldaLio.ModManager.ViewModels;

/// <summary>The detected game folder and its IPA state, with the IPA install, patch and revert actions.</summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly IGameLocator _locator;
    private readonly IIpaManager _ipa;
    private readonly ToastService _toasts;
    private GameInstall? _game;

    public SettingsViewModel(IGameLocator locator, IIpaManager ipa, ToastService toasts)
    {
        _locator = locator;
        _ipa = ipa;
        _toasts = toasts;
    }

    [ObservableProperty] private string _gameFolder = "Detecting game…";
    [ObservableProperty] private string _ipaStatus = "Unknown";

    /// <summary>The IPA actions are offered only for a detected game.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallIpaCommand), nameof(PatchCommand), nameof(RevertCommand))]
    private bool _hasGame;

    public async Task LoadAsync()
    {
        _game = await _locator.LocateAsync();
        HasGame = _game is not null;
        GameFolder = _game?.RootPath ?? "Game not found";
        IpaStatus = _game is null ? "n/a" : (await _ipa.DetectAsync(_game)).ToString();
    }

    [RelayCommand(CanExecute = nameof(HasGame))]
    private Task InstallIpa() => RunAsync(g => _ipa.EnsureInstalledAsync(g), "IPA installed.");

    [RelayCommand(CanExecute = nameof(HasGame))]
    private Task Patch() => RunAsync(g => _ipa.PatchAsync(g), "Game patched with IPA.");

    [RelayCommand(CanExecute = nameof(HasGame))]
    private Task Revert() => RunAsync(g => _ipa.RevertAsync(g), "IPA patch reverted.");

    /// <summary>Reports the outcome with a toast, then detects again so the page shows the new state.</summary>
    private async Task RunAsync(Func<GameInstall, Task> action, string done)
    {
        try
        {
            await action(_game!);
            _toasts.Success(done);
        }
        catch (Exception ex)
        {
            _toasts.Error(ex.Message);
        }

        await LoadAsync();
    }
}
