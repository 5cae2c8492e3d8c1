/*
 * Runs the boot window's update check. Construction sets the display version and starts the check,
 * and the status text shows progress and then any newer version. The update dialog opens only
 * after other code completes ReadyForUpdatePrompt.
 */
using NortaRio.Services;
using NortaRio.Utils;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Threading.Tasks;

namespace NortaRio.ViewModels;

public partial class BootWindowViewModel : ObservableObject
{
    [ObservableProperty]
    public string _updateText = "";
    public string Version { get; set; } = "vDEV";
    /// <summary>
    /// CheckForUpdates awaits this before opening the dialog, so if nothing completes it, the
    /// dialog never appears.
    /// </summary>
    public TaskCompletionSource ReadyForUpdatePrompt { get; } = new();

    public BootWindowViewModel()
    {
        Version = ProgramUtils.GetVersionForDisplay();
        // Not awaited: the constructor returns at the first await while the check continues.
        CheckForUpdates();
    }

    private async void CheckForUpdates()
    {
        UpdateText = "Checking for Updates...";
        var hasUpdate = await UpdateService.CheckForUpdates();
        UpdateText = "";
        if (hasUpdate)
        {
            UpdateText = $"Version {ProgramUtils.WipeBuild(UpdateService.AvailableVersion)} Available!";

            await ReadyForUpdatePrompt.Task;

            ShowUpdateAvailableModal();
        }
    }

    public void ShowUpdateAvailableModal()
    {
        var app = Avalonia.Application.Current;
        if (app?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopApp)
        {
            try
            {
                UpdateAvailable dialog = new()
                {
                    DataContext = this
                };
                // Opens modally over the main window, bound to this view model.
                dialog.ShowDialog(desktopApp.MainWindow!);
            }
            catch (Exception)
            {
            }
        }
    }
}
