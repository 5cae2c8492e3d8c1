/*
 * Shows a window of pads, one per device output, that feed presses into LiveRecordingService while
 * recording and otherwise toggle per-output locks on the recording the timeline shows. The
 * constructor wires tunnelling key handlers, service events and pub/sub subscriptions, then Build
 * creates a header and pads per device and fills the lookup dictionaries that Refresh later reads.
 * Refresh recolours pads, syncs sliders and updates the transport icons whenever recording,
 * playback, selection or levels change. The Closed handler undoes each subscription made in the
 * constructor, and deactivating or closing releases every held output.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Controls;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.History;
using NortaRio.Utils;

namespace NortaRio
{
    // The device output recording pad.
    //
    // One Button per output. While recording, holding a pad plays that output; otherwise a click
    // locks or unlocks it, so recording leaves it alone. Keys are passed on to
    // LiveRecordingService, and every provider of RecordingPadService may add a tab of its own.
    public partial class RecordingPadDialog : Window
    {
        /// <summary>
        /// A null program is allowed (the parameterless constructor passes one); Build then lists
        /// no devices and shows the empty-project message.
        /// </summary>
        public RecordingPadDialog(AbyssProgram program, bool isPlaying)
        {
            _program = program;
            _isPlaying = isPlaying;

            // Must run before AddProviderTabs and Build, which use the named controls Tabs and
            // Devices that it creates.
            InitializeComponent();

            // Tunnel routing lets the window see each key before the focused child control does,
            // so Space and R work whichever pad or slider has focus.
            AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);

            // Once the window loses focus, key-up events may not reach it, so everything held is
            // released rather than left playing.
            Deactivated += delegate { NortaRio.Services.LiveRecordingService.ReleaseEverything(); };

            // Handlers are kept in fields so that Closed can unsubscribe the same delegate
            // instances; a fresh lambda there would not match and would stay subscribed.
            _onPlayingChanged = delegate(bool playing)
            {
                _isPlaying = playing;
                Refresh();
            };
            _onSelectedRecordingChanged = delegate(object? _, RecordingInfo? _) { Refresh(); };
            _onSelectedVariationChanged = delegate(object? _, int _) { Refresh(); };
            // Ids of devices without a header in this window are ignored; only a matching entry in
            // _folds is re-rendered.
            _onRecordingChanged = delegate(string deviceId)
            {
                if (_folds.TryGetValue(deviceId, out var fold))
                    fold();
            };

            // Tabs are added before Build, and the tab selection is set before any device pads
            // exist.
            AddProviderTabs();
            NortaRio.Services.LiveRecordingService.Changed += Refresh;
            NortaRio.Services.PubSubService.Subscribe(NortaRio.Services.PubSubService.PLAYING_CHANGED, _onPlayingChanged);
            NortaRio.Services.PubSubService.Subscribe(NortaRio.Services.PubSubService.DEVICE_RECORDING_CHANGED, _onRecordingChanged);
            SharedTimelineState.SelectedRecordingChanged += _onSelectedRecordingChanged;
            SharedTimelineState.SelectedVariationChanged += _onSelectedVariationChanged;
            // When bindings change, ShowControls redraws every OutputControlButton rather than
            // rebuilding the pads.
            RecordingPadService.BindingsChanged += ShowControls;
            // Releasing held outputs comes first, then each subscription made above is removed so
            // the services keep no reference to the closed window.
            Closed += delegate
            {
                NortaRio.Services.LiveRecordingService.ReleaseEverything();
                RecordingPadService.StopListening();
                RecordingPadService.BindingsChanged -= ShowControls;
                NortaRio.Services.LiveRecordingService.Changed -= Refresh;
                NortaRio.Services.PubSubService.Unsubscribe(NortaRio.Services.PubSubService.PLAYING_CHANGED, _onPlayingChanged);
                NortaRio.Services.PubSubService.Unsubscribe(NortaRio.Services.PubSubService.DEVICE_RECORDING_CHANGED, _onRecordingChanged);
                SharedTimelineState.SelectedRecordingChanged -= _onSelectedRecordingChanged;
                SharedTimelineState.SelectedVariationChanged -= _onSelectedVariationChanged;
            };

            Build();
        }

        /// <summary>
        /// Builds a window with no program and playback off.
        /// </summary>
        public RecordingPadDialog() : this(null, false) { }

        private readonly AbyssProgram? _program;

        // A slider per analog output. Dragging one sets its level (LiveRecordingService.SetLevel).
        private readonly Dictionary<OutputInfo, Slider> _sliders = new();
        /// <summary>
        /// One OutputControlButton per pad, kept so ShowControls can redraw them all together.
        /// </summary>
        private readonly List<OutputControlButton> _controls = new();

        // Which tab the window reopens on. Per session, like the dialog itself.
        private static int _lastTab;

        // A pad whose output is locked.
        private static readonly IBrush PadLocked = new SolidColorBrush(Color.Parse("#22293A"));
        private static readonly IBrush PadLockedText = new SolidColorBrush(Color.Parse("#6B7585"));

        // One pad per output, the pad's own text for its name. Colour carries the meaning: the
        // output's own one while it is on during recording, the locked colours while a lock holds
        // it (Refresh); the Foreground follows the colour so a dark pad keeps readable type.
        private readonly Dictionary<OutputInfo, Button> _buttons = new();

        // Which device each pad belongs to, for looking up that device's lock state.
        private readonly Dictionary<OutputInfo, IDeviceProgram> _owners = new();

        // Re-render each device's fold control. Keyed by device id, fired by
        // PubSubService.DEVICE_RECORDING_CHANGED when the recording behind a device changes under a
        // still-open pad.
        private readonly Dictionary<string, System.Action> _folds = new();

        /// <summary>
        /// Mirrors playback from PLAYING_CHANGED; while true, clicking a pad outside recording does
        /// nothing.
        /// </summary>
        private bool _isPlaying;

        private readonly System.Action<bool> _onPlayingChanged;
        private readonly System.EventHandler<RecordingInfo?> _onSelectedRecordingChanged;
        private readonly System.EventHandler<int> _onSelectedVariationChanged;
        private readonly System.Action<string> _onRecordingChanged;

        /// <summary>
        /// Each provider may return null to add no tab. The first tab whose OpenFirst is true is
        /// selected; otherwise the remembered index is clamped, e.g. _lastTab 5 with three tabs
        /// selects index 2.
        /// </summary>
        private void AddProviderTabs()
        {
            TabItem? first = null;

            foreach (var provider in RecordingPadService.Providers)
            {
                var tab = provider.CreateTab(_program);

                if (tab == null)
                    continue;

                var item = new TabItem { Header = tab.Header, Content = tab.Content };

                Tabs.Items.Add(item);

                if (first == null && tab.OpenFirst())
                    first = item;
            }

            if (first != null)
                Tabs.SelectedItem = first;
            else
                Tabs.SelectedIndex = System.Math.Clamp(_lastTab, 0, Tabs.ItemCount - 1);

            // Subscribed only after the initial selection, so an OpenFirst choice does not
            // overwrite the remembered index until the user switches tabs.
            Tabs.SelectionChanged += delegate { _lastTab = Tabs.SelectedIndex; };
        }

        private void ShowControls()
        {
            foreach (var control in _controls)
                control.Show();
        }

        /// <summary>
        /// Every table and the device panel are cleared first, so each call starts from an empty
        /// view with no stale pads.
        /// </summary>
        private void Build()
        {
            _buttons.Clear();
            _owners.Clear();
            _folds.Clear();
            _sliders.Clear();
            _controls.Clear();
            Devices.Children.Clear();

            // A null program yields an empty collection, giving no groups.
            foreach (var device in _program?.Devices ?? [])
            {
                var group = new StackPanel { Spacing = 8 };
                var outputs = new WrapPanel { Orientation = Orientation.Horizontal };

                group.Children.Add(BuildDeviceHeader(device, outputs));

                // The loop index becomes the pad's 1-based label in BuildPad.
                for (int i = 0; i < device.OutputInfo.Count; i++)
                    outputs.Children.Add(BuildPad(device, device.OutputInfo[i], i));

                group.Children.Add(outputs);
                Devices.Children.Add(group);
            }

            // Only when no device produced a group.
            if (Devices.Children.Count == 0)
                Devices.Children.Add(new TextBlock
                {
                    Text = "There are no devices in this project yet.",
                    Foreground = Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                });

            // Gives the new pads their first colours, tooltips and slider values.
            Refresh();
        }

        // A device's name, and the switch for recording to it.
        //
        // The fold is the switch. It collapses with the outputs, so a device being left alone is
        // also out of sight.
        Control BuildDeviceHeader(IDeviceProgram device, Control outputs)
        {
            // The hardware device id keys both _folds and the service's per-device records flag.
            string id = device.Hardware.DeviceId;

            var fold = new Button
            {
                Width = 26,
                Padding = new Thickness(0, 2),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            var name = new TextBlock
            {
                Text = device.FriendlyName,
                FontWeight = FontWeight.Bold,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Reads the flag afresh each time it runs; folding hides the outputs panel but leaves
            // the header visible so it can be unfolded.
            void render()
            {
                bool records = NortaRio.Services.LiveRecordingService.Records(id);

                fold.Content = records ? "▾" : "▸";
                outputs.IsVisible = records;
                name.Foreground = records ? Brushes.White : PadLockedText;
                ToolTip.SetTip(fold, records
                    ? "Recording writes to this device. Fold it away to leave it alone."
                    : "Folded away, so recording leaves this device alone.");
            }

            // The click only flips the flag in the service; render runs again only through _folds,
            // from the DEVICE_RECORDING_CHANGED handler.
            fold.Click += delegate { NortaRio.Services.LiveRecordingService.SetRecords(id, !NortaRio.Services.LiveRecordingService.Records(id)); };

            // One entry per device id; a later device with the same id replaces the earlier
            // render.
            _folds[id] = render;
            render();

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            header.Children.Add(fold);
            header.Children.Add(name);

            return header;
        }

        private Control BuildPad(IDeviceProgram device, OutputInfo output, int index)
        {
            var cell = new StackPanel { Width = 124, Spacing = 4, Margin = new Thickness(0, 0, 10, 12) };
            cell.Children.Add(new TextBlock
            {
                Text = $"#{index + 1}",
                FontSize = 11,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            // Falls back to HardwareName when Name is empty or whitespace.
            var button = new Button
            {
                Content = string.IsNullOrWhiteSpace(output.Name) ? output.HardwareName : output.Name,
                Width = 124,
                Height = 50,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };

            // Tunnelling lets this run before the Button's own handling; marking it handled keeps
            // the Button from treating the press as a click. Capturing the pointer makes the
            // release arrive here even if the pointer has left the pad.
            button.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                OnPadDown(device, output);
                e.Pointer.Capture(button);
                e.Handled = true;
            }, RoutingStrategies.Tunnel);

            // Release is sent on every release, whatever the press did; capture is dropped first
            // so later pointer events route normally.
            button.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
            {
                e.Pointer.Capture(null);
                NortaRio.Services.LiveRecordingService.Release(output);
                e.Handled = true;
            }, RoutingStrategies.Tunnel);

            _buttons[output] = button;
            _owners[output] = device;
            cell.Children.Add(button);

            // Only analog outputs get a level slider.
            if (output.DisplayType == OutputType.Analog)
            {
                // Levels run 0 to 255; the value is truncated to an int, so 127.8 becomes 127.
                var slider = new Slider { Minimum = 0, Maximum = 255, Value = 0, Width = 124, Cursor = new Cursor(StandardCursorType.Hand) };

                ToolTip.SetTip(slider, "Where this output rests while recording. Pressing it, or whatever plays it, holds it at full.");
                slider.PropertyChanged += (_, e) =>
                {
                    // Comparing with LevelOf stops Refresh's assignment of slider.Value from
                    // echoing back into SetLevel: when Refresh sets 200 and LevelOf is already
                    // 200, nothing is called.
                    if (ReferenceEquals(e.Property, RangeBase.ValueProperty) && (int)slider.Value != NortaRio.Services.LiveRecordingService.LevelOf(output))
                        NortaRio.Services.LiveRecordingService.SetLevel(output, (int)slider.Value);
                };
                _sliders[output] = slider;
                cell.Children.Add(slider);
            }

            var controlButton = new OutputControlButton(output)
            {
                Width = 124,
                FontSize = 11,
                Padding = new Thickness(0, 2),
                Background = Brushes.Transparent,
            };

            _controls.Add(controlButton);
            cell.Children.Add(controlButton);

            return cell;
        }

        /// <summary>
        /// Order matters: during recording a press always plays the output; otherwise, while
        /// playing, it is ignored; otherwise it toggles the lock on the shown recording, doing
        /// nothing if none is shown.
        /// </summary>
        private void OnPadDown(IDeviceProgram device, OutputInfo output)
        {
            if (NortaRio.Services.LiveRecordingService.IsRecording)
            {
                NortaRio.Services.LiveRecordingService.Press(output);
                return;
            }

            if (_isPlaying)
                return;

            var recording = CurrentRecording(device);

            if (recording == null)
                return;

            // The label is built from the state before the toggle, so a locked output named Kick
            // gives "Unlock Kick".
            string label = (recording.IsLocked(output.HardwareId) ? "Unlock " : "Lock ") + output.Name;
            // The undo edit is pushed onto TimelineHistory before ToggleLock changes the
            // recording.
            var edit = new TimelineEdit(label, device, recording, output);

            edit.Parts.Add(new LockPart(recording));
            TimelineHistory.Push(edit);

            recording.ToggleLock(output.HardwareId);

            // Marks the project unsaved, asks the device's timeline to re-render, then recolours
            // the pads here.
            WindowUtils.UnsavedChanges = true;
            PubSubService.Publish(PubSubService.RERENDER_DEVICE, device.Hardware.DeviceId);
            Refresh();
        }

        /// <summary>
        /// Space toggles play or pause, bare R toggles recording, and any other key is marked
        /// handled only if LiveRecordingService claims it.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                OnPlayClick(sender, e);
                e.Handled = true;
                return;
            }

            // Bare R only: with a modifier the key goes on to LiveRecordingService.
            if (e.Key == Key.R && e.KeyModifiers == KeyModifiers.None)
            {
                OnRecordClick(sender, e);
                e.Handled = true;
                return;
            }

            if (NortaRio.Services.LiveRecordingService.KeyDown(e.Key, _program))
                e.Handled = true;
        }

        private void OnKeyUp(object? sender, KeyEventArgs e)
        {
            // Space key-ups are swallowed to match their key-downs and are not passed to
            // LiveRecordingService.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                return;
            }

            NortaRio.Services.LiveRecordingService.KeyUp(e.Key);
        }

        private void OnGoToStartClick(object? sender, RoutedEventArgs e) => SharedTimelineState.SetCursorTime(0, true);

        /// <summary>
        /// Publishes pause while playing and start otherwise, based on the mirrored _isPlaying
        /// flag.
        /// </summary>
        private void OnPlayClick(object? sender, RoutedEventArgs e) => PubSubService.Publish(_isPlaying ? PubSubService.PAUSE_PLAYING : PubSubService.START_PLAYING);

        private void OnStopClick(object? sender, RoutedEventArgs e) => PubSubService.Publish(PubSubService.STOP_PLAYING);

        private void OnRecordClick(object? sender, RoutedEventArgs e) => PubSubService.Publish(PubSubService.TOGGLE_RECORDING);

        /// <summary>
        /// Colour precedence per pad is locked, then on while recording, then the style default, so
        /// a locked output that is held during recording still shows the locked colours.
        /// </summary>
        private void Refresh()
        {
            bool recording = NortaRio.Services.LiveRecordingService.IsRecording;

            foreach (var (output, button) in _buttons)
            {
                // No owner or no shown recording counts as unlocked.
                bool locked = _owners.TryGetValue(output, out var rowDevice) && CurrentRecording(rowDevice)?.IsLocked(output.HardwareId) == true;

                if (locked)
                {
                    button.Background = PadLocked;
                    button.Foreground = PadLockedText;
                }
                else if (recording && NortaRio.Services.LiveRecordingService.IsOn(output))
                {
                    // The output's colour string is parsed again on each refresh, with black text
                    // for contrast.
                    button.Background = SolidColorBrush.Parse(output.Color);
                    button.Foreground = Brushes.Black;
                }
                else
                {
                    // ClearValue returns the pad to its styled look instead of a fixed brush.
                    button.ClearValue(BackgroundProperty);
                    button.ClearValue(ForegroundProperty);
                }

                ToolTip.SetTip(button,
                    locked           ? "Locked, so recording leaves it alone. Click to unlock it." :
                    recording        ? "Hold to play this output" :
                                       "Click to lock it, so recording leaves it alone");
            }

            // Setting Value fires the slider's PropertyChanged, but the LevelOf comparison there
            // prevents a SetLevel call.
            foreach (var (output, slider) in _sliders)
                slider.Value = NortaRio.Services.LiveRecordingService.LevelOf(output);

            // Icons follow the mirrored playback flag and the service's recording flag read at the
            // top.
            PlaySVG.Path = _isPlaying ? "/Assets/svg/pause.svg" : "/Assets/svg/play.svg";
            RecordSVG.Path = recording ? "/Assets/svg/recording.svg" : "/Assets/svg/record.svg";
            if (recording)
                RecordButton.Background = SolidColorBrush.Parse("#5A1A1A");
            else
                RecordButton.ClearValue(BackgroundProperty);
            StatusText.Text = recording
                ? "Recording. Hold an output, or whatever plays it, to play it."
                : "Record writes what you play over every unlocked output as the cursor passes. Click an output to lock it.";
        }

        /// <summary>
        /// Returns whatever SharedTimelineState currently shows for the device, which may be null.
        /// </summary>
        private static Recording? CurrentRecording(IDeviceProgram device) => SharedTimelineState.ShownRecordingOf(device);

        private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

        private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press on the title bar starts moving the window.
            if(e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }
    }
}
