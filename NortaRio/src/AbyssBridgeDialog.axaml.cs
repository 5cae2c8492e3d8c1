using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NortaRio.Bridge;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Transports;
using NortaRio.Contracts.Devices;
using NortaRio.Logging;
using NortaRio.Services;
using NortaRio.Bridge.AbyssBus;

namespace NortaRio
{
    /// <summary>
    /// Connects to an Abyss Bridge and tells AbyssBridge which device on the bus is which
    /// virtual device in a program, or which controller to read a program off.
    /// </summary>
    public partial class AbyssBridgeDialog : Window
    {
        private const string BridgeFirmwareSlug = "aby-bridge";
        /// <summary>
        /// Five attempts with RestartWait before each give a bridge about fifteen seconds to come
        /// back after an update before the last error is shown.
        /// </summary>
        private const int ReconnectAttempts = 5;

        private static readonly TimeSpan ConnectRetryDelay = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan BridgeRestartWait = TimeSpan.FromSeconds(2);
        private static readonly IBrush SelectedBackground = new SolidColorBrush(Color.Parse("#2E2156"), 1);
        private static readonly IBrush SelectedBorder = new SolidColorBrush(Color.Parse("#8A6BE0"), 1);
        private static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(3);

        private readonly IDeviceProgram _device;
        private readonly AbyssProgram _program;
        private readonly bool _forReading;
        private bool _updating;
        private BridgeEndpoint _updateEndpoint;
        private FirmwareService.PublishedFirmware _updateTo;

        public AbyssBridgeDialog()
            : this(null, null)
        {
        }

        /// <param name="device">
        /// The virtual device to bind to a physical one. Null lists every device and binds none.
        /// </param>
        /// <param name="program">
        /// The program the device belongs to, so bindings already in use are left alone.
        /// </param>
        /// <param name="forReading">
        /// True when the project is being opened rather than saved. Reading what each device
        /// carries off the bus is then the whole point, and it is offered as soon as the device
        /// is shown.
        /// </param>
        public AbyssBridgeDialog(IDeviceProgram device = null, AbyssProgram program = null, bool forReading = false)
        {
            _device = device;
            _program = program;
            _forReading = forReading;

            InitializeComponent();

            if (!Avalonia.Controls.Design.IsDesignMode)
            {
                // The first connect or search is started from Loaded, not from the constructor,
                // because it updates controls that have to exist. The designer skips it so that no
                // bridge is contacted.
                Loaded += async (_, _) => await ShowCurrentStateAsync();
            }
        }

        private static NortaRio.Bridge.IAbyssBridgeService Bridge => BridgeServiceHost.Instance;

        private async Task ShowCurrentStateAsync()
        {
            // When a link is already open, searching would be pointless, so the bus is listed
            // straight away.
            if (Bridge.State == BridgeConnectionState.Connected)
            {
                // The link is already open, probably from an earlier visit to this dialog.
                var connected = Bridge.CurrentEndpoint;
                var connectedInfo = Bridge.BridgeInfo;
                if (connected != null && connectedInfo != null)
                {
                    // This is not awaited, for the same reason as after a fresh connect. The bus
                    // is listed while the firmware lookup is still running.
                    _ = OfferBridgeUpdateAsync(connected, connectedInfo.FirmwareVersion);
                }

                await ShowBusDevicesAsync();
                return;
            }

            ShowDisconnected();
            await SearchAsync();
        }

        private void ShowDisconnected()
        {
            SoundsPanel.IsVisible = false;
            NamePanel.IsVisible = false;
            StatusText.Text = _forReading
                ? "Connect to an Abyss Bridge to read a program off a controller."
                : _device == null
                    ? "Connect to an Abyss Bridge to see the devices on the bus."
                    : $"Connect to an Abyss Bridge to tie \"{_device.FriendlyName}\" to a device on the bus.";
            ActionButton.Content = "Look for Abyss Bridges";
            ActionButton.IsVisible = true;
            DisconnectButton.IsVisible = false;
            Results.Children.Clear();
        }

        private async void OnActionClick(object sender, RoutedEventArgs e) => await SearchAsync();

        private async Task SearchAsync()
        {
            Results.Children.Clear();
            StatusText.Text = "Looking for Abyss Bridge over USB and Bluetooth...";
            Busy.IsVisible = true;
            ActionButton.IsEnabled = false;

            try
            {
                var discovery = await Bridge.DiscoverAsync();

                // Failures for each transport are listed above the results, so a Bluetooth error
                // still shows when a USB bridge is found.
                foreach (var (transport, error) in discovery.Failures)
                {
                    Results.Children.Add(Message($"{transport}: {error.Message}"));
                }

                if (discovery.Endpoints.Count == 0)
                {
                    StatusText.Text = "No Abyss Bridge was found. Check it is plugged in, or switched on and in range.";
                    return;
                }

                StatusText.Text = "Pick an Abyss Bridge to connect to.";

                foreach (var endpoint in discovery.Endpoints)
                {
                    Results.Children.Add(Row(
                        endpoint.DisplayName,
                        Describe(endpoint),
                        "Connect",
                        () => ConnectAsync(endpoint)));
                }
            }
            catch (Exception error)
            {
                ShowError(error, "Looking for Abyss Bridge failed");
            }
            finally
            {
                Busy.IsVisible = false;
                ActionButton.IsEnabled = true;
            }
        }

        private static string Describe(BridgeEndpoint endpoint)
        {
            // The RSSI is shown in dBm, usually a negative number, where a value nearer zero means
            // a stronger signal. For example, -55 dBm is stronger than -80 dBm.
            return endpoint.Kind == BridgeTransportKind.Ble
                ? $"Bluetooth, signal {endpoint.Rssi} dBm"
                : endpoint.IsConfirmedBridge ? "USB, answered" : "USB";
        }

        private async Task ConnectAsync(BridgeEndpoint endpoint)
        {
            Results.Children.Clear();
            StatusText.Text = $"Connecting to {endpoint.DisplayName}...";
            Busy.IsVisible = true;

            try
            {
                // Presence tracking starts before connecting, so it is already running when
                // ShowBusDevicesAsync reports the first poll.
                NortaRio.Services.BusPresenceService.Start();

                var bridge = await ConnectWithRetryAsync(endpoint);
                StatusText.Text = $"Connected. Abyss Bridge firmware is v{bridge.FirmwareVersion}. Looking for devices on the AbyssBus...";
                // This is started and not awaited, so the device list does not wait on a firmware
                // lookup over the network. The update panel appears whenever that lookup finishes.
                _ = OfferBridgeUpdateAsync(endpoint, bridge.FirmwareVersion);
                await ShowBusDevicesAsync();
            }
            catch (BridgeVersionMismatchException error) when (error.BridgeVersion < error.SupportedVersion)
            {
                ShowError(error, "The Abyss Bridge needs a firmware update");
                // Zero as the current version is harmless here because required skips the "newer
                // than current" check. The version the bridge reported is not used.
                await OfferBridgeUpdateAsync(endpoint, 0, required: true);
            }
            catch (Exception error)
            {
                ShowError(error, "Connecting to the Abyss Bridge failed");
                ShowRetry();
            }
            finally
            {
                Busy.IsVisible = false;
            }
        }

        /// <summary>
        /// Connects to the endpoint, trying once more after a short wait if it fails.
        /// The second failure is the one that is shown.
        /// </summary>
        private async Task<BridgeInfo> ConnectWithRetryAsync(BridgeEndpoint endpoint)
        {
            try
            {
                return await Bridge.ConnectAsync(endpoint);
            }
            catch (Exception error) when (error is not BridgeVersionMismatchException)
            {
                LoggingService.GetLogger().Information(error, "First connection to {Bridge} failed, trying again", endpoint.DisplayName);
            }

            await Task.Delay(ConnectRetryDelay);
            return await Bridge.ConnectAsync(endpoint);
        }

        /// <summary>
        /// Asks the Abyss Bridge what is on the AbyssBus and offers anyone it finds as a
        /// choice to make. When a device is being bound that is a click which says which one it
        /// is. When a project is being opened it is a list of the controllers, with the option
        /// to pull their recordings off them.
        /// </summary>
        private async Task ShowBusDevicesAsync()
        {
            Results.Children.Clear();
            ActionButton.IsVisible = false;
            DisconnectButton.IsVisible = true;
            Busy.IsVisible = true;

            // The title changes only when a device is actually going to be picked. In browse-only
            // mode the original title stays.
            if (_forReading || _device != null)
            {
                ModalTitle.Text = "Select Device from AbyssBus";
            }
            ShowNameChoice();

            try
            {
                // An empty list is a normal result and is shown as a message. Only an exception
                // counts as a failure.
                var devices = await Bridge.PollBusAsync(TimeSpan.FromSeconds(1));

                // Remembered whether or not any of them is what is wanted here.
                NortaRio.Services.BusPresenceService.Remember(devices);

                // Auto-binding runs after the bus contents are remembered, because it depends on
                // what was just seen.
                NortaRio.Services.DeviceBinding.TryAutoBind();

                if (devices.Count == 0)
                {
                    StatusText.Text = "Connected, but nothing was found on the AbyssBus. Try again or make sure devices are powered on and connected.";
                    return;
                }

                StatusText.Text = _forReading
                    ? "Pick the device to read the project off."
                    : _device == null
                        ? $"{devices.Count} device(s) on the bus."
                        : $"Pick the device that is \"{_device.FriendlyName}\".";

                foreach (var device in devices)
                {
                    Results.Children.Add(BusDeviceRow(device));
                }

                ShowSoundsChoice();
            }
            catch (Exception error)
            {
                ShowError(error, "Listing the devices on the AbyssBus failed");
            }
            finally
            {
                Busy.IsVisible = false;
            }
        }

        /// <summary>
        /// One row of the listed devices.
        ///
        /// The model number is whatever the device says it is, so there is nothing reliable
        /// to decide from in code. What is offered is enough to check by eye instead: what the
        /// device is called, the model and firmware it reported about itself, and a way to
        /// make it flash its light so the one on the bridge can be matched to the one in
        /// front of the person.
        /// </summary>
        private Control BusDeviceRow(BusDevice device)
        {
            var id = device.Id.ToString();
            var model = device.Model == null ? "Unknown model" : $"PC-{device.Model.ModelNumber}, firmware {device.Model.FirmwareVersion}";
            var name = device.Model?.Name;

            var panel = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 8
            };

            var details = new StackPanel();

            // The name leads where there is one, since it is the thing that tells two devices
            // apart. Without a name the model is what stands out.
            var hasName = !string.IsNullOrEmpty(name);
            if (hasName)
            {
                details.Children.Add(new TextBlock
                {
                    Text = name,
                    FontWeight = FontWeight.Bold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [ToolTip.TipProperty] = name
                });
            }

            details.Children.Add(new TextBlock
            {
                Text = model,
                FontWeight = hasName ? FontWeight.Normal : FontWeight.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            details.Children.Add(new TextBlock
            {
                Text = id,
                FontSize = 11,
                Foreground = Brushes.Gray,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            panel.Children.Add(details);

            panel.Children.Add(InColumn(Action("Identify", () => IdentifyAsync(device.Id)), 1));

            var current = IsCurrent(id);

            // In read mode the row gets no binding button and no selected highlight, because
            // nothing is being bound.
            if (_forReading)
            {
                panel.Children.Add(InColumn(Action("Import Recordings", () => ReadAsync(device)), 2));

                var readRow = new Border
                {
                    Padding = new Thickness(6),
                    CornerRadius = new CornerRadius(4),
                    Child = panel
                };

                return readRow;
            }

            if (_device != null)
            {
                var binding = current
                    ? "Selected"
                    : (IsTakenByAnother(id) ? "Already Used" : "This One");
                // A device that is already taken keeps its button but has it disabled, so it
                // cannot be quietly reassigned. The current binding stays clickable and simply
                // binds the same id again.
                panel.Children.Add(InColumn(Action(binding, () => BindAsync(id), !IsTakenByAnother(id)), 2));
            }

            var row = new Border
            {
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(4),
                Child = panel
            };

            if (current)
            {
                row.Background = SelectedBackground;
                row.BorderBrush = SelectedBorder;
                row.BorderThickness = new Thickness(1);
            }

            return row;
        }

        /// <summary>
        /// Whether this is the device the dialog is binding and it is already tied to the
        /// device on offer, so it is obvious nothing needs choosing again. Old projects have
        /// no ids at all and simply never match.
        /// </summary>
        private bool IsCurrent(string deviceId)
        {
            // The comparison ignores case, so an id saved in different letter case still matches.
            // It compares against the hex-free ToString of the ulong that BusDeviceRow passes in.
            return _device != null
                && string.Equals(_device.Hardware.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the device is already tied to one of the project's other devices. Those read
        /// as unavailable rather than being taken over without anyone realising it.
        /// </summary>
        private bool IsTakenByAnother(string deviceId)
        {
            // This is true when a project device other than the one being bound already has this
            // id. With no program there is nothing to clash with. The comparison ignores case, the
            // same as IsCurrent.
            return _program?.Devices.Any(d => d != _device
                && string.Equals(d.Hardware.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) == true;
        }

        private async Task IdentifyAsync(ulong deviceId)
        {
            StatusText.Text = "Asking that device to flash its light...";

            try
            {
                await Bridge.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.Identify, ReadOnlyMemory<byte>.Empty, deviceId);
                StatusText.Text = "That device should have flashed blue.";
            }
            catch (Exception error)
            {
                ShowError(error, "Identifying a device failed");
            }
        }

        private void ShowError(Exception error, string what)
        {
            LoggingService.GetLogger().Warning(error, what);
            StatusText.Text = error.Message;
        }

        /// <summary>
        /// Looks for new Abyss Bridge firmware.
        ///
        /// <paramref name="required"/> means this firmware will not work with this version of
        /// NortaRio, so it is offered whether or not it is newer than what is running.
        /// </summary>
        private async Task OfferBridgeUpdateAsync(BridgeEndpoint endpoint, int current, bool required = false)
        {
            var firmware = await FirmwareService.GetPublishedAsync(BridgeFirmwareSlug);
            if (firmware == null)
            {
                if (required)
                {
                    UpdateText.Text = "This Abyss Bridge needs a firmware update, but it couldn't be downloaded. Check the internet connection and try again.";
                    UpdateButton.IsVisible = false;
                    UpdatePanel.IsVisible = true;
                }
                return;
            }

            if (!required && firmware.Version <= current)
            {
                return;
            }

            _updateEndpoint = endpoint;
            _updateTo = firmware;

            UpdateText.Text = required
                ? $"This Abyss Bridge needs firmware v{firmware.Version} to work with this version of NortaRio."
                : $"A new firmware (v{firmware.Version}) is available for this Abyss Bridge";
            UpdateProgress.IsVisible = false;
            UpdateButton.IsVisible = true;
            UpdateButton.IsEnabled = true;
            UpdatePanel.IsVisible = true;
        }

        private async void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            var endpoint = _updateEndpoint;
            var firmware = _updateTo;
            if (endpoint == null || firmware == null)
            {
                return;
            }

            // Nothing here is allowed to happen while the firmware is going onto a chip,
            // least of all walking away from this window.
            SetUpdating(true);

            try
            {
                UpdateText.Text = "Downloading the Abyss Bridge firmware...";
                var image = await FirmwareService.DownloadAsync(firmware);

                UpdateText.Text = "Updating the Abyss Bridge. Keep it powered and nearby until this finishes.";
                await Bridge.UpdateFirmwareAsync(endpoint, image, new Progress<double>(done => UpdateProgress.Value = done));
            }
            catch (Exception error)
            {
                LoggingService.GetLogger().Warning(error, "Updating the Abyss Bridge failed");
                UpdateText.Text = UpdateFailure(error);

                // The early return below skips the second try, so that try's finally never runs.
                // Updating has to be cleared here as well, or the dialog would stay locked.
                SetUpdating(false);
                ShowRetry();
                return;
            }

            // Reconnecting is split from the download and write so that a failure here is reported
            // as "updated but didn't come back" and not as a failed update.
            try
            {
                UpdateText.Text = "Restarting the Abyss Bridge...";
                UpdateProgress.IsVisible = false;

                var bridge = await ReconnectAfterUpdateAsync(endpoint);
                // The reconnect is trusted only through the version the bridge now reports. If it
                // still reports the old one, the Update button stays visible so the update can be
                // tried again.
                var updated = bridge.FirmwareVersion >= firmware.Version;

                UpdateText.Text = updated
                    ? $"The Abyss Bridge is now on firmware v{bridge.FirmwareVersion}."
                    : $"The update didn't take, the Abyss Bridge is still on firmware v{bridge.FirmwareVersion}.";

                UpdateButton.IsVisible = !updated;

                StatusText.Text = $"Connected. Abyss Bridge firmware is v{bridge.FirmwareVersion}. Looking for devices on the AbyssBus...";
                await ShowBusDevicesAsync();
            }
            catch (Exception error)
            {
                LoggingService.GetLogger().Warning(error, "The Abyss Bridge didn't come back after its update");
                UpdateText.Text = "The Abyss Bridge was updated but didn't come back. Connect to it again to finish the update.";
                ShowRetry();
            }
            finally
            {
                SetUpdating(false);
            }
        }

        private static string UpdateFailure(Exception error)
        {
            if (error is BridgeUpdateUnsupportedException)
            {
                return "This Abyss Bridge is too old to update from here. Update it once over USB, and it can update from here after that.";
            }

            // TaskCanceledException is grouped with the download errors. A cancelled or timed-out
            // step during the write itself would therefore also read as a download failure.
            if (error is HttpRequestException or InvalidDataException or TaskCanceledException)
            {
                return "Couldn't download the firmware, firmware not updated.";
            }

            // A protocol error wrapped in a BridgeException means the bridge answered and refused
            // the image. Any other failure is treated as no answer at all.
            return error is BridgeException { InnerException: BridgeProtocolException }
                ? "The Abyss Bridge couldn't install the update, firmware not updated."
                : "The Abyss Bridge didn't respond, firmware not updated.";
        }

        /// <summary>
        /// An Abyss Bridge takes a while to come back after it restarts, so this waits and
        /// tries a few times before giving up.
        /// </summary>
        private async Task<BridgeInfo> ReconnectAfterUpdateAsync(BridgeEndpoint endpoint)
        {
            // The loop has no exit condition of its own. Once attempt reaches ReconnectAttempts
            // the filter no longer catches, so the fifth failure leaves the method and goes to the
            // caller's catch.
            for (var attempt = 1; ; attempt++)
            {
                await Task.Delay(RestartWait);

                try
                {
                    return await Bridge.ConnectAsync(endpoint);
                }
                catch (Exception error) when (attempt < ReconnectAttempts)
                {
                    LoggingService.GetLogger().Information(error, "The Abyss Bridge isn't back yet after its update (attempt {Attempt})", attempt);
                }
            }
        }

        private void SetUpdating(bool updating)
        {
            _updating = updating;
            UpdateButton.IsEnabled = !updating;
            ActionButton.IsEnabled = !updating;
            DisconnectButton.IsEnabled = !updating;
            CloseButton.IsEnabled = !updating;
            CloseBtn.IsEnabled = !updating;
            NameButton.IsEnabled = !updating;

            if (updating)
            {
                // Clearing the results removes the device buttons, which could otherwise send bus
                // traffic during the write.
                Results.Children.Clear();
                UpdateProgress.Value = 0;
                UpdateProgress.IsVisible = true;
            }
        }

        private void ShowRetry()
        {
            ActionButton.Content = "Try again";
            ActionButton.IsVisible = true;
            DisconnectButton.IsVisible = false;
        }

        private static TextBlock Message(string text)
        {
            return new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.IndianRed
            };
        }

        private Control Row(string title, string detail, string actionText, Func<Task> action)
        {
            var panel = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };

            var details = new StackPanel();

            details.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [ToolTip.TipProperty] = title
            });

            details.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 11,
                Foreground = Brushes.Gray,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            panel.Children.Add(details);

            panel.Children.Add(InColumn(Action(actionText, action), 1));

            return new Border
            {
                Padding = new Thickness(6),
                Child = panel
            };
        }

        private static Control InColumn(Control control, int column)
        {
            Grid.SetColumn(control, column);
            return control;
        }

        private static Button Action(string text, Func<Task> action, bool enabled = true)
        {
            var button = new Button
            {
                Content = text,
                IsEnabled = enabled,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Each button awaits its own action. Exceptions are handled inside each action, since
            // an exception escaping this async void handler would not be caught here.
            button.Click += async (_, _) => await action();

            return button;
        }

        private async void OnNameClick(object sender, RoutedEventArgs e)
        {
            var name = NameField.Text?.Trim() ?? string.Empty;

            NameButton.IsEnabled = false;
            Busy.IsVisible = true;

            try
            {
                await Bridge.SetNameAsync(name);

                // Renaming restarts the bridge, so the link is dropped here instead of waiting for
                // it to fail. After that, searching again is the only way back in.
                await Bridge.DisconnectAsync();
                ShowDisconnected();

                // An empty name is sent to the bridge as-is, and it is reported back as clearing
                // the name.
                StatusText.Text = name.Length > 0
                    ? $"Renamed to \"{name}\". Waiting for it to restart..."
                    : "The name was cleared. Waiting for it to restart...";

                await Task.Delay(BridgeRestartWait);
                await SearchAsync();
            }
            catch (Exception error)
            {
                ShowError(error, "The Abyss Bridge wouldn't take that name");
            }
            finally
            {
                NameButton.IsEnabled = true;
                Busy.IsVisible = false;
            }
        }

        /// <summary>
        /// Offers to leave the sounds out when a program is read off a controller.
        /// </summary>
        private void ShowSoundsChoice()
        {
            if (!_forReading)
            {
                return;
            }

            // Sounds take far longer to read than the rest of a program, more so over
            // Bluetooth than over USB. Leaving them out is what the offer is for.
            var transport = Bridge.CurrentEndpoint;
            // The "faster over USB" hint appears only when the current link is Bluetooth. With no
            // endpoint, the note leaves the hint out.
            var overBluetooth = transport is { Kind: BridgeTransportKind.Ble };
            SoundsNote.Text = "Sounds are far bigger than the rest of a program and take a while to read." + (overBluetooth ? " This would be faster over USB." : "");
            SoundsPanel.IsVisible = true;
        }

        /// <summary>
        /// Offers to rename the Abyss Bridge, except when a program is being read off a controller.
        /// </summary>
        private void ShowNameChoice()
        {
            if (_forReading)
            {
                return;
            }

            // This is filled from the connected bridge's name. An unnamed bridge shows an empty
            // field with the watermark.
            NameField.Text = Bridge.BridgeInfo?.Name ?? string.Empty;
            NamePanel.IsVisible = true;
        }

        /// <summary>
        /// Closes with what is needed to read a controller's project off it.
        /// </summary>
        private async Task ReadAsync(BusDevice device)
        {
            // An empty reported name counts as no name. The fallback is then "PC-" plus the model
            // number, or a generic label when the model is unknown. ReportedName stays null in
            // both cases.
            var displayName = device.Model?.Name is { Length: > 0 } name ? name : null;
            Close(new ReadChoice(
                device.Id,
                device.Model?.ModelNumber ?? 0,
                device.Model?.FirmwareVersion ?? 0,
                displayName ?? (device.Model == null ? "the controller" : $"PC-{device.Model.ModelNumber}"),
                displayName,
                IncludeSounds.IsChecked == true));
            await Task.CompletedTask;
        }

        /// <summary>
        /// Ties the virtual device to the physical one and closes, so the caller knows to save.
        /// </summary>
        private async Task BindAsync(string deviceId)
        {
            // This can only be reached with a device, since the bind button is added only when
            // _device is set. The check just guards the Bind call.
            if (_device == null)
            {
                await Task.CompletedTask;
                return;
            }

            NortaRio.Services.DeviceBinding.Bind(_device, deviceId);
            // True tells the caller to save. Close(null) from the close buttons means nothing
            // changed, and a ReadChoice means a read was picked.
            Close(true);
            await Task.CompletedTask;
        }

        private async void OnDisconnectClick(object sender, RoutedEventArgs e)
        {
            await Bridge.DisconnectAsync();
            ShowDisconnected();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close(null);

        /// <summary>
        /// Does not close while firmware is being written, since anything that closes this
        /// window cancels that write.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (_updating)
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        private void TitleBar_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        /// <summary>
        /// What the dialog gives back when a controller is chosen to read off.
        /// </summary>
        /// <param name="IncludeSounds">
        /// Whether the project should hold its sounds too. They take far longer to read than
        /// the rest of a program, so this is a choice and not a given.
        /// </param>
        public sealed record ReadChoice(
            ulong DeviceId,
            int ModelNumber,
            int FirmwareVersion,
            string Name,
            string? ReportedName,
            bool IncludeSounds);
    }
}
