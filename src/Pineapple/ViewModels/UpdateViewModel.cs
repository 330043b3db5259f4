using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pineapple.Services;

namespace Pineapple.ViewModels;

public partial class UpdateViewModel : ObservableObject
{
    private readonly UpdateService _updateService;
    private readonly UpdateInfo _update;

    /// <summary>The installer is running, so this process must end.</summary>
    public event Action? InstallReady;

    /// <summary>The user put the update off.</summary>
    public event Action? Finished;

    [ObservableProperty] private double progress;
    [ObservableProperty] private string message = "";

    public UpdateViewModel(UpdateService updateService, UpdateInfo update)
    {
        _updateService = updateService;
        _update = update;
        VersionText = $"Version {update.Version.ToString(3)} is available";
    }

    public string VersionText { get; }

    public string Notes => _update.Notes;

    [RelayCommand]
    private async Task InstallAsync()
    {
        Message = "Downloading…";
        try
        {
            string installer = await _updateService.DownloadAsync(_update, new Progress<double>(p => Progress = p));
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            InstallReady?.Invoke();
        }
        catch
        {
            // The window stays open, so Install can be tried again.
            Progress = 0;
            Message = "The download failed — try again later.";
        }
    }

    [RelayCommand]
    private void Later() => Finished?.Invoke();
}
