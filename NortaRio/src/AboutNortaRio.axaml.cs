/*
 * Fills the about window's display strings from white-label, version and channel data before the
 * markup loads, then starts the firmware and program update checks. The buttons open the company
 * website or the log folder, or install an available update. The beta toggle closes the window and
 * asks for confirmation in a dialog. If the user agrees, the choice is saved, a restart is flagged
 * and "Exit" is published. An update install likewise ends by closing the window and publishing
 * "Exit".
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AvaloniaDialogs.Views;
using Avalonia.Platform.Storage;
using NortaRio.Resources;
using NortaRio.Utils;
using NortaRio.Services;
using NortaRio.Logging;
using System.Diagnostics;
using System.IO;

namespace NortaRio;

public partial class AboutNortaRio : Window
{
    public string AboutTitle { get; set; } = "About Program";
    public string AboutDescription { get; set; } = "About My Program";
    public string CurrentVersion { get; set; } = "";
    public string ReleaseChannel { get; set; } = "";
    public string AboutBtnContent { get; set; } = "Visit Website";

    private Task? _updateTask { get; set; }

    //Code for about window
    public AboutNortaRio()
    {
        // A null product name becomes an empty title. The concatenations below would turn a null
        // value into empty text rather than throwing.
        AboutTitle = WhiteLabel.ProductName ?? "";
        AboutDescription = WhiteLabel.ProductName + " is brought to you by " + WhiteLabel.Company;
        AboutBtnContent = "Visit the " + WhiteLabel.Company + " website";
        // These auto-properties raise no change notification, so they are assigned before
        // InitializeComponent to give any binding set up there its final values.
        CurrentVersion = ProgramUtils.GetVersionForDisplay();
        ReleaseChannel = "Release Channel: " + UpdateService.GetInstalledChannel();
        InitializeComponent();
        ToolTip.SetTip(SettingsDirectoryBtn, LoggingService.LogFileDirectory);
        if (ProgramUtils.IsBeta())
        {
            BetaLabel.IsVisible = true;
        }
        // The saved value is applied before the handler is attached, so loading the window does
        // not fire a beta prompt.
        BetaToggle.IsChecked = ProgramSettingsUtils.Settings.GetBetaFeatures;
        BetaToggle.IsCheckedChanged += BetaToggle_Changed;
        // The firmware check is not awaited and its task is discarded, so the constructor goes
        // straight on to the program update check.
        _ = FirmwareService.CheckForUpdates();
        // This async void method runs synchronously up to its first await and then returns, so the
        // window opens while the check continues.
        CheckForUpdates();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    //Open the program website in the default browser
    private void OpenWebsite(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = WhiteLabel.CompanyWebsite,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to open URL: " + ex.Message);
        }
    }

    //Start an update install
    private async void StartUpdate(object sender, RoutedEventArgs e)
    {   
        //Lock window while updating
        CloseBtn.IsEnabled = false;
        // Both buttons stay disabled for the whole download, so the window cannot be closed and
        // the update cannot be started twice.
        UpdateNowBtn.IsEnabled = false;
        UpdateNowBtn.Content = "Downloading Update...";
        await UpdateService.RunUpdate();
        Close();

        //Close the program cleanly
        PubSubService.Publish("Exit");
    }

    private void BetaToggle_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so a null state is treated like unchecked and leads to the
        // leave-beta prompt.
        if (BetaToggle.IsChecked == true)
        {
            PromptForBeta();
        }
        else
        {
            PromptToLeaveBeta();
        }
    }
    private async void PromptForBeta()
    {
        // The window is closed before the dialog opens, so a declined prompt needs no toggle
        // rollback: the next window reads the saved setting again.
        Close();
        var result = await new TwofoldDialog
        {
            Message = "Do you want to get beta features? " +
                  "Beta updates bring new features to " + WhiteLabel.ProductName + " before everyone else, but they may be less stable. " +
                  "The program will restart to switch over.",
            PositiveText = "Yes!",
            NegativeText = "No Thanks",
        }
            .ShowAsync();
        if (result == true)
        {
            SetBetaFeaturesAndRestart(true);
        }
    }
    private async void PromptToLeaveBeta()
    {
        Close();

        var result = await new TwofoldDialog
        {
            Message = "Do you want to stop getting beta features? " +
                  "After restarting you'll be offered the latest regular release, which may be an older version than the one you have now. " +
                  "The program will restart to switch over.",
            PositiveText = "Stop Beta",
            NegativeText = "Keep Beta",
        }
            .ShowAsync();

        if (result == true)
        {
            SetBetaFeaturesAndRestart(false);
        }
    }
    private static void SetBetaFeaturesAndRestart(bool getBetaFeatures)
    {
        // The setting is saved before "Exit" is published, so the restarted program reads the new
        // channel choice.
        ProgramSettingsUtils.Settings.GetBetaFeatures = getBetaFeatures;
        ProgramSettingsUtils.SaveSettings();
        Program.RestartOnExit = true;
        PubSubService.Publish("Exit");
    }

    //Check for updates display
    private async void CheckForUpdates()
    {
        // Only an unknown or absent connection triggers a probe. The flag is then read again to
        // decide whether the check can go ahead.
        if (!EnvironmentUtils.HasInternet)
        {
            UpdateText.Text = "Checking for Internet";
            await EnvironmentUtils.CheckForInternet();
        }
        if (!EnvironmentUtils.HasInternet)
        {
            UpdateText.Text = "Connect to Internet to check for updates";
            return;
        }
        //Check for an update
        UpdateText.Text = "Checking for Updates...";
        if (await UpdateService.CheckForUpdates())
        {
            // The build part is removed from the available version before it is shown.
            UpdateText.Text = "Version " + ProgramUtils.WipeBuild(UpdateService.AvailableVersion) + " available!";
            UpdateNowBtn.IsVisible = true;
        }
        else
        {
            // A copy that wasn't installed can't update itself, and no check was made, so it says so.
            UpdateText.Text = UpdateService.Manager?.IsInstalled == false ? "Updates come only to an installed copy" : "You are using the latest version";
        }
    }

    //Open the log folder
    private async void OpenLogsFolder(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Without a top-level window there is no launcher, so the click does nothing.
        if (topLevel == null)
        {
            return;
        }
        var folderDir = new DirectoryInfo(LoggingService.LogFileDirectory);
        bool opened = await topLevel.Launcher.LaunchDirectoryInfoAsync(folderDir);
        if (!opened)
        {
            // A failed launch is only written to the console; the user sees no message.
            Console.WriteLine("Could not open the folder in the system file explorer.");
        }
    }
}
