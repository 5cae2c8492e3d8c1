/*
 * Shows a dialog announcing the update version held by UpdateService, with its release notes when
 * present. The buttons run the update, close the dialog, or save the version as skipped; a dialog
 * for a skipped version closes itself as soon as it opens.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using NortaRio.Services;
using NortaRio.Utils;

namespace NortaRio
{
    public partial class UpdateAvailable : Window
    {
        public string NextVersionText { get; set; }

        public UpdateAvailable()
        {
            InitializeComponent();
            UpdateText.Text = "Version v" + ProgramUtils.WipeBuild(UpdateService.AvailableVersion) + " is available!";
            // The expander only becomes visible when non-blank notes exist.
            if (!string.IsNullOrWhiteSpace(UpdateService.ReleaseNotes))
            {
                ReleaseNotesContent.Content = MarkdownRenderer.Render(UpdateService.ReleaseNotes, 13);
                    ReleaseNotesExpander.IsVisible = true;
            }

            if (ProgramSettingsUtils.Settings.SkipVersion == UpdateService.AvailableVersion)
            {
                // Closing is deferred to Opened rather than done inside the constructor.
                Opened += (s, e) => Close();
            }
        }

        public async void UpdateNow(object? sender, RoutedEventArgs args)
        {
            UpdateNowBtn.Content = "Downloading...";
            // All buttons stay disabled while the awaited update runs, so no second action can
            // start.
            UpdateNowBtn.IsEnabled = false;
            UpdateLaterBtn.IsEnabled = false;
            SkipVersionBtn.IsEnabled = false;

            await UpdateService.RunUpdate(true);

            Close();
        }

        private void UpdateLater(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SkipVersion(object? sender, RoutedEventArgs e)
        {
            // The constructor compares against this value, so only this exact version is skipped
            // later.
            ProgramSettingsUtils.Settings.SkipVersion = UpdateService.AvailableVersion;
            ProgramSettingsUtils.SaveSettings();
            Close();
        }
    }
}
