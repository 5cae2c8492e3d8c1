using Avalonia.Interactivity;
using DialogHostAvalonia;

namespace NortaRio
{
    public partial class BusExportModal : Avalonia.Controls.UserControl
    {
        private readonly string _deviceName;
        private readonly int _programSeconds;
        private readonly int _audioSeconds;
        private int _firmwareSeconds;

        // Remembered across dialogs so the box comes up in the state it was last set to.
        private static bool _lastSendFirmwareChoice = true;

        /// <summary>
        /// A hidden panel counts as not sent, whatever its box last held, so the summary and
        /// callers agree with what is shown.
        /// </summary>
        public bool SendAudio => AudioPanel.IsVisible && SendAudioBox.IsChecked == true;
        public bool SendFirmware => FirmwarePanel.IsVisible && SendFirmwareBox.IsChecked == true;

        // The parameterless form exists so the previewer can render this control standalone.
        public BusExportModal() : this("Aamon Octo", 20, 53_500_000, 2_000, true)
        {
            // Sample firmware offer so the previewer shows both panels.
            OfferFirmware(4, 5, false, 30);
        }

        public BusExportModal(string deviceName, int programSeconds, long audioBytes, int audioSeconds, bool audioChanged)
        {
            InitializeComponent();
            _deviceName = deviceName;
            _programSeconds = programSeconds;
            _audioSeconds = audioSeconds;
            TitleText.Text = "Export to \"" + deviceName + "\"";

            // No audio bytes hides the audio option entirely, which also makes SendAudio false.
            AudioPanel.IsVisible = audioBytes > 0;
            // 53,500,000 bytes shows as "53.5 MB".
            string audioDetail = $"{audioBytes / 1_000_000.0:0.#} MB, adds about {Describe(audioSeconds)}.";
            // Unchanged audio starts unticked, and the text explains why.
            AudioDetailText.Text = audioChanged ? audioDetail : audioDetail + " Unchanged since the last export, so it can be left off.";
            SendAudioBox.IsChecked = audioChanged;

            ShowSummary();
        }

        /// <summary>
        /// Offered once the device's firmware is known, which it isn't yet when this dialog
        /// first opens.
        /// </summary>
        public void OfferFirmware(int runningVersion, int availableVersion, bool required, int firmwareSeconds)
        {
            _firmwareSeconds = firmwareSeconds;
            FirmwarePanel.IsVisible = true;
            SendFirmwareBox.Content = $"Send firmware v{availableVersion}";
            // A required update is ticked and locked, and the box being disabled is what stops the
            // change handler from recording it as the user's choice.
            SendFirmwareBox.IsEnabled = !required;
            SendFirmwareBox.IsChecked = required || _lastSendFirmwareChoice;
            FirmwareDetailText.Text = required
                ? $"On {runningVersion}, which is too old to work correctly with NortaRio. Adds about {Describe(firmwareSeconds)}."
                : $"On {runningVersion}. Adds about {Describe(firmwareSeconds)}.";
            ShowSummary();
        }

        private void ShowSummary()
        {
            string what = SendFirmware ? "program and firmware" : "program";
            WarningText.Text = $"This replaces the {what} on \"{_deviceName}\" and can't be stopped once it starts.";

            // Only ticked and visible parts add time; before OfferFirmware runs, firmware adds
            // nothing.
            int seconds = _programSeconds + (SendAudio ? _audioSeconds : 0) + (SendFirmware ? _firmwareSeconds : 0);
            EstimateText.Text = "Takes about " + Describe(seconds) + ".";
        }

        private static string Describe(int seconds)
        {
            // Anything under a minute, including zero, reads "a minute or less".
            if (seconds < 60)
            {
                return "a minute or less";
            }
            if (seconds < 3600)
            {
                // Minutes are rounded down: 119 seconds shows as "1 minute".
                int minutes = seconds / 60;
                return minutes == 1 ? "1 minute" : $"{minutes} minutes";
            }
            // 5,400 seconds shows as "1.5 hours".
            return $"{seconds / 3600.0:0.#} hours";
        }

        private void SendAudioBox_Changed(object sender, RoutedEventArgs e) => ShowSummary();

        private void SendFirmwareBox_Changed(object sender, RoutedEventArgs e)
        {
            // A required firmware update can't be declined, and handling it here would record the
            // `true` that gets assigned back when it's shown - and then offer it as a choice later.
            if (SendFirmwareBox.IsEnabled)
            {
                _lastSendFirmwareChoice = SendFirmwareBox.IsChecked == true;
            }
            ShowSummary();
        }

        /// <summary>
        /// Closing with false or true tells the caller whether to go ahead with the export.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogHost.Close("DialogHost", false);
        private void Export_Click(object sender, RoutedEventArgs e) => DialogHost.Close("DialogHost", true);
    }
}
