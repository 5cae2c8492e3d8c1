/*
 * Shows one sample instance of each available hardware type as clickable tiles, lets the user pick
 * one and give it a nickname, then closes with the choice. The last clicked button and its device
 * are kept as the selection, and Continue is turned on once a tile is picked. Closing returns a
 * SelectDeviceResult, or null when cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using NortaRio.Contracts.Devices;
using NortaRio.Devices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace NortaRio
{
    public partial class SelectDeviceDialog : Window
    {
        public ObservableCollection<IAbyssDevice> AvailableHardware { get; set; }
        public string DeviceNickname { get; set; } = "";
        private IAbyssDevice SelectedDevice { get; set; }
        /// <summary>
        /// Remembered so the next pick can take the "selected" class off the previous tile, keeping
        /// a single tile highlighted.
        /// </summary>
        private Button _selectedButton;

        public SelectDeviceDialog()
        {
            InitializeComponent();

            var list = new List<IAbyssDevice>();
            // Each listed device type is instantiated once so its tile can bind to the instance's
            // ProductImage and ProductName; the random Guid only gives each sample a distinct
            // id.
            foreach (var (Id, Type) in HardwareFactory.AvailableHardware)
            {
                var device = HardwareFactory.GetHardware(Id, Guid.NewGuid().ToString());
                list.Add(device);
            }

            AvailableHardware = new ObservableCollection<IAbyssDevice>(list);
            // Set after AvailableHardware is filled; the property raises no change notice, so
            // bindings must first see the finished collection.
            DataContext = this;
            Loaded += (s, e) =>
            {
                DeviceNicknameField.Focus();
            };
        }
        /// <summary>
        /// With the prompt hidden, DeviceNickname keeps its empty default unless set elsewhere.
        /// </summary>
        public void HideNameField()
        {
            DeviceNamePrompt.IsVisible = false;
        }

        private void OnDeviceSelected(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag holds a device count as picks; any other sender is ignored.
            if (sender is Button btn && btn.Tag is IAbyssDevice device)
            {
                if (_selectedButton != null)
                    _selectedButton.Classes.Remove("selected");

                btn.Classes.Add("selected");
                _selectedButton = btn;

                SelectedDevice = device;
                btn.InvalidateVisual();             // trigger re-evaluation of classes
                
                ContinueButton.IsEnabled = true;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A null result tells the caller the dialog was cancelled.
            Close(null);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Close(new SelectDeviceResult()
            {
                Device = SelectedDevice,
                FriendlyName = DeviceNickname,
            });
        }
    }
}
