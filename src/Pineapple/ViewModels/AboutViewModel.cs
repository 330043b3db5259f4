/*
 * Backs an About view: shows the running version, keeps the auto-check toggle in Settings, and
 * runs a manual update check. The check reports its outcome through CheckStatus and, when a newer
 * version exists, hands it to the showUpdate callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pineapple.Services;

namespace Pineapple.ViewModels;

public partial class AboutViewModel : ObservableObject
{
    private readonly UpdateService _updateService;
    private readonly Action<UpdateInfo> _showUpdate;

    public Uri Website { get; } = new("https://product.example/");

    /// <summary>
    /// Starts from the stored setting; the generated change hook below writes each toggle back.
    /// </summary>
    [ObservableProperty] private bool autoCheckEnabled = Settings.AutoUpdateCheck;
    [ObservableProperty] private string checkStatus = "";

    public AboutViewModel(UpdateService updateService, Action<UpdateInfo> showUpdate)
    {
        _updateService = updateService;
        _showUpdate = showUpdate;
        VersionText = $"v{updateService.CurrentVersion.ToString(3)}";
    }

    public string VersionText { get; }

    partial void OnAutoCheckEnabledChanged(bool value) => Settings.AutoUpdateCheck = value;

    [RelayCommand]
    private async Task CheckAsync()
    {
        CheckStatus = "Checking…";
        try
        {
            // default passes CancellationToken.None, so the check cannot be cancelled from here; a
            // null result means no newer version.
            UpdateInfo? info = await _updateService.CheckForUpdateAsync(default);
            if (info == null)
            {
                CheckStatus = "You're on the latest version.";
                return;
            }
            CheckStatus = $"Version {info.Version.ToString(3)} is available.";
            _showUpdate(info);
        }
        catch
        {
            // Exceptions of any type end here, so the command does not fault; only the status text
            // reports the failure.
            CheckStatus = "Couldn't check — try again later.";
        }
    }
}
