/*
 * Main window code-behind for a project of devices: it keeps one DeviceTimelineViewModel and one
 * DeviceTimeline row per device of the loaded program, and routes menu items, keys and published
 * messages to the view model and those rows. RenderAllDevices rebuilds every row from the program
 * after a project is created or opened, a device is removed, or an undo touches the whole project.
 * Adding a device appends a single row instead. Undo and redo pass through ReadyToChangeHistory,
 * which stops playback, and then ShowRestoredEdit brings the screen in line with the restored
 * edit. Closing is cancelled once so unsaved changes can be checked asynchronously, and the window
 * then closes itself with that handler removed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NortaRio.ViewModels;
using NortaRio.ViewModels.Controls;
using Newtonsoft.Json;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia;
using NortaRio.Services;
using NortaRio.Models;
using NortaRio.Utils;
using NortaRio.Resources;
using DialogHostAvalonia;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Services.History;
using NortaRio.Tools;
using NortaRio.Tools.DmxCreator;
using NortaRio.Tools.SoundEditor;
using NortaRio.Utils.Extensions;
using CommunityToolkit.Mvvm.Input;

namespace NortaRio
{
    public partial class MainProgram : Window
    {
        /// <summary>
        /// Row view models in DevicePanel order, built from Program.Devices in order and also added
        /// to vm.DeviceTimelines. Entries are disposed before the list is cleared. Playback and
        /// undo code also walk this list.
        /// </summary>
        private List<DeviceTimelineViewModel> _deviceViewModels = new();
        /// <summary>
        /// Cursor time captured when playback starts. A full stop puts the cursor back here, while
        /// a pause (resetCursor false) leaves it where playback reached.
        /// </summary>
        private long CursorTimeBeforePlaying;

        // OPENING AND CLOSING

        private async void OpenBridgeDialog(object sender, RoutedEventArgs e) =>
            await ShowBridgeDialogAsync();

        /// <summary>
        /// Opens the same project-wide dialog as OpenBridgeDialog; this overload takes plain
        /// EventArgs.
        /// </summary>
        private async void OpenBridgeDialogFromMenu(object sender, EventArgs e) =>
            await ShowBridgeDialogAsync();

        /// <summary>
        /// Opens the bridge dialog for the selected device's program, with false as the third
        /// argument. The dialog's bool result is not used, and nothing opens without a selected
        /// device.
        /// </summary>
        private async void AssignDeviceFromBus(object? sender, EventArgs e)
        {
            if (DataContext is not MainProgramViewModel vm || vm.SelectedDevice == null)
                return;

            var dialog = new AbyssBridgeDialog(vm.SelectedDevice.DeviceProgramInfo, vm.Program, false);
            await dialog.ShowDialog<bool>(this);
        }

        /// <summary>
        /// No device is passed. If DataContext is not a MainProgramViewModel, the program is null
        /// and the dialog still opens.
        /// </summary>
        private async Task ShowBridgeDialogAsync()
        {
            var vm = DataContext as MainProgramViewModel;
            var program = vm?.Program;
            var dialog = new AbyssBridgeDialog(device: null, program);
            await dialog.ShowDialog<bool>(this);
        }

        /// <summary>
        /// The handler returns at once; the send keeps running after it, with its task discarded.
        /// </summary>
        private void SendToDeviceOnActiveDevice(object? sender, EventArgs e)
        {
            if (DataContext is not MainProgramViewModel vm || vm.SelectedDevice == null)
                return;

            _ = vm.SelectedDevice.SendToDeviceAsync();
        }

        public MainProgram()
        {
            // Must run first: the FindControl lookups, key bindings and named controls used below
            // all need the loaded markup.
            InitializeComponent();
            RegisterKeyBindings();
            // Tunnel routing lets the window see every press before the pressed control does;
            // OnWindowPointerPressed uses this to drop textbox focus.
            AddHandler(PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel);

            // Publishes this window's snackbar, tooltip popup and dialog host through static
            // state, so code without a window reference can use them.
            WindowUtils.Snackbar = SnackbarPopup;
            GlobalState.Tooltip = this.FindControl<Popup>("GlobalToolTip");
            GlobalState.TooltipText = this.FindControl<TextBlock>("GlobalToolTipText");
            GlobalState.Dialog = this.FindControl<DialogHostAvalonia.DialogHost>("DialogHost");

            Opened += OnWindowOpen;
            // Rows are built on Loaded rather than here. RenderAllDevices and ShowLoadProblems
            // both do nothing unless DataContext is already a MainProgramViewModel.
            Loaded += (s, e) =>
            {
                RenderAllDevices();
                ShowLoadProblems();
            };

            // Posted to the UI thread so the title refresh runs there, whichever thread raises the
            // change.
            WindowUtils.UnsavedChangesChanged += () =>
                Dispatcher.UIThread.Post(() => (DataContext as MainProgramViewModel)?.RefreshWindowTitle());

            // Autosave gets a getter rather than the view model, so it follows DataContext when
            // another project is opened or created.
            AutosaveService.Start(() => DataContext as MainProgramViewModel);

            // OnClosing cancels the first close and finishes it later through ActuallyClose.
            Closing += OnClosing;

            // The window sees these keys before the focused control does.
            AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
            // Key-ups go to live recording, except Space, which the window swallows.
            AddHandler(KeyUpEvent, OnWindowKeyUp, RoutingStrategies.Tunnel);
            // And these only after the focused control had its turn.
            AddHandler(KeyDownEvent, OnUnhandledKeyDown, RoutingStrategies.Bubble);

            // Losing focus releases everything live recording holds; a key let go while another
            // window is active never sends its key-up here.
            Deactivated += (_, _) => LiveRecordingService.ReleaseEverything();

            RecordingPadService.Register(new KeyboardControlProvider());
            MidiPadService.Start();

            // One tool host is shared by the Tools menu and by the sound editor and DMX creator
            // subscriptions below.
            var toolHost = new MainProgramToolHost(this);
            ToolsMenu.Attach(this, ToolRegistry.All, () => toolHost);

            // Uses the first registered SoundEditorTool. With none registered, the request is
            // ignored.
            PubSubService.Subscribe<IDeviceProgram>(PubSubService.OPEN_SOUND_EDITOR, async device =>
            {
                var tool = ToolRegistry.All.OfType<SoundEditorTool>().FirstOrDefault();
                if (tool != null)
                    await ToolsMenu.OpenAsync(tool, toolHost, host => tool.OpenForAsync(host, device));
            });

            // The device is matched by hardware id. An unknown id, or no project loaded, is
            // ignored.
            PubSubService.Subscribe<string>(PubSubService.CREATE_VARIATIONS_UP_TO, deviceId =>
            {
                if (DataContext is not MainProgramViewModel vm)
                    return;

                var device = vm.Program.Devices.FirstOrDefault(d => d.Hardware.DeviceId == deviceId);
                if (device != null)
                    vm.Variations.CreateUpToSelected(device);
            });

            // Both the device and a registered DmxCreatorTool must be found, or nothing opens.
            PubSubService.Subscribe<string>(PubSubService.OPEN_DMX_CREATOR, async deviceId =>
            {
                var device = (DataContext as MainProgramViewModel)?.Program.Devices.FirstOrDefault(d => d.Hardware.DeviceId == deviceId);
                var tool = ToolRegistry.All.OfType<DmxCreatorTool>().FirstOrDefault();
                if (device != null && tool != null)
                    await ToolsMenu.OpenAsync(tool, toolHost, host => tool.OpenForAsync(host, device));
            });

            PubSubService.Subscribe("Exit", () => Close());
            PubSubService.Subscribe<string>(PubSubService.DEVICE_REMOVED, OnDeviceRemoved);
            PubSubService.Subscribe(PubSubService.STOP_PLAYING, () => StopAllDevices((MainProgramViewModel)DataContext));
            // These reuse the button handlers with null arguments; those handlers read only
            // DataContext.
            PubSubService.Subscribe(PubSubService.START_PLAYING, () => PlayProgram(null, null));
            PubSubService.Subscribe(PubSubService.PAUSE_PLAYING, () => PauseProgram(null, null));
            PubSubService.Subscribe(PubSubService.TOGGLE_RECORDING, () => ToggleRecord(null, null));

            // Keeps the undo and redo availability in the view model in step with the history.
            TimelineHistory.Changed += () => (DataContext as MainProgramViewModel)?.RefreshUndoState();
        }

        // Keeps each device's header in view while the list scrolls.
        private void OnDevicesScrolled(object? sender, ScrollChangedEventArgs e)
        {
            // Each row positions its own header against the shared scroller.
            foreach (var deviceTimeline in DevicePanel.Children.OfType<DeviceTimeline>())
                deviceTimeline.UpdateStickyHeader(DeviceScroller);
        }

        /// <summary>
        /// Rebuilds every device row from vm.Program.Devices, in order.
        /// </summary>
        private void RenderAllDevices()
        {
            if (DataContext is MainProgramViewModel vm)
            {
                // The selection and live recording are reset first, because both may refer to rows
                // that are about to be disposed.
                vm.SelectedDevice = null;
                LiveRecordingService.Reset();

                // Old view models are disposed before the lists lose their references to them.
                foreach (var dvm in _deviceViewModels)
                    dvm.Dispose();
                DevicePanel.Children.Clear();
                _deviceViewModels.Clear();
                vm.DeviceTimelines.Clear();

                foreach (var device in vm.Program.Devices)
                {
                    var deviceVM = new DeviceTimelineViewModel(device, vm);
                    var deviceTimeline = new DeviceTimeline(deviceVM);
                    _deviceViewModels.Add(deviceVM);
                    vm.DeviceTimelines.Add(deviceVM);
                    DevicePanel.Children.Add(deviceTimeline);
                }

                // Hands the current program to the MIDI pads, so opening another project re-points
                // them.
                MidiPadService.Program = vm.Program;
                VariationPickerControl.Refresh();
            }
        }

        // The live view model of a device. Null when no such device is on the timeline.
        internal DeviceTimelineViewModel? FindDeviceViewModel(NortaRio.Contracts.Devices.IDeviceProgram device) =>
            _deviceViewModels.FirstOrDefault(vm => ReferenceEquals(vm.DeviceProgramInfo, device));

        /// <summary>
        /// Runs from a published message. Rows are rebuilt only when RemoveDevice returns true.
        /// </summary>
        private async void OnDeviceRemoved(string deviceId)
        {
            // A device was removed elsewhere: remove it from the project too.
            if (DataContext is not MainProgramViewModel vm)
                return;

            var device = vm.Program.Devices.FirstOrDefault(d => d.Hardware.DeviceId == deviceId);
            if (device != null && await vm.RemoveDevice(device))
                RenderAllDevices();
        }

        private async void RemoveSelectedDevice(object? sender, EventArgs e)
        {
            // Nothing happens without a selection. Rows are rebuilt only when RemoveDevice reports
            // that the device was removed.
            if (DataContext is not MainProgramViewModel vm || vm.SelectedDevice == null)
                return;

            var removed = await vm.RemoveDevice(vm.SelectedDevice.DeviceProgramInfo);
            if (removed)
                RenderAllDevices();
        }

        public async void CloseProgram(object sender, EventArgs args)
        {
            // Goes through OnClosing like any other close, so unsaved changes are still checked.
            Close();
        }

        // SAVE / EXPORT

        private async void SaveProgram(object sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                await vm.SaveProgram();
            }
        }

        private async void SaveProgramAs(object sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                await vm.SaveProgramAs();
            }
        }

        public void OnTutorial(object sender, EventArgs e) =>
            PubSubService.Publish("Menu.OpenTutorial");

        public void OnContactSupport(object sender, EventArgs e) =>
            PubSubService.Publish("Menu.OpenContact");

        public void OnAboutProgram(object sender, EventArgs e) =>
            PubSubService.Publish("Menu.OpenAbout");

        private async void BrowseForAudioOnActiveDevice(object? sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm && vm.SelectedDevice != null)
            {
                await vm.SelectedDevice?.BrowseForAudio();
                // Asks the row for this device to redraw its audio, identified by hardware id.
                PubSubService.Publish(PubSubService.RERENDER_AUDIO, vm.SelectedDevice?.DeviceProgramInfo.Hardware.DeviceId);
            }
        }

        private async void ShowAddDMXDialogOnActiveDevice(object sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm && vm.SelectedDevice != null)
            {
                var edited = await vm.SelectedDevice?.ShowAddDMXDialog();

                // The row is redrawn only when the dialog reports a change.
                if (edited)
                {
                    PubSubService.Publish(PubSubService.RERENDER_DEVICE, vm.SelectedDevice?.DeviceProgramInfo.Hardware.DeviceId);
                }
            }
        }

        private void OpenRecordingPad(object sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                // Passes the current playing state along with the program.
                RecordingPadService.Open(this, vm.Program, vm.IsPlaying);
            }
        }

        private void ShowDeviceSettingsOnActiveDevice(object? sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                vm.SelectedDevice?.ShowDeviceSettings();
            }
        }

        private void ExportForSDCardOnActiveDevice(object? sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                vm.SelectedDevice?.ExportToSDCard();
            }
        }

        /// <summary>
        /// Appends one row for the new device instead of rebuilding, so the other rows keep their
        /// state.
        /// </summary>
        private async void AddDeviceToProject(object? sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                var added = await vm.AddDevice();

                if (added)
                {
                    // Relies on AddDevice having put the new device last in Program.Devices.
                    var deviceVM = new DeviceTimelineViewModel(vm.Program.Devices.Last(), vm);
                    var deviceTimeline = new DeviceTimeline(deviceVM);
                    _deviceViewModels.Add(deviceVM);
                    vm.DeviceTimelines.Add(deviceVM);
                    DevicePanel.Children.Add(deviceTimeline);
                    RefreshRecordingPicker(vm);
                    VariationPickerControl.Refresh();
                }
            }
        }

        private void RefreshRecordingPicker(MainProgramViewModel vm)
        {
            // Re-setting the source empties the list and drops the selection. Keep the selection by
            // index and put it back, so adding a device doesn't deselect the current variation.
            var selectedIndex = RecordingSelectComboBox.SelectedIndex;
            RecordingSelectComboBox.ItemsSource = null;
            RecordingSelectComboBox.ItemsSource = vm.Program.AvailableRecordings;
            RecordingSelectComboBox.SelectedIndex = selectedIndex;
        }
        private void UndoClick(object? sender, EventArgs e) => UndoLastEdit();
        private void RedoClick(object? sender, EventArgs e) => RedoLastEdit();

        private void UndoLastEdit()
        {
            // While a dialog is open the history is left alone; otherwise playback stops first.
            if (!ReadyToChangeHistory())
                return;

            // A null edit means there was nothing to undo, and nothing is redrawn.
            var edit = TimelineHistory.Undo();
            if (edit != null)
                ShowRestoredEdit(edit);
        }

        private void RedoLastEdit()
        {
            if (!ReadyToChangeHistory())
                return;

            var edit = TimelineHistory.Redo();
            if (edit != null)
                ShowRestoredEdit(edit);
        }

        private bool ReadyToChangeHistory()
        {
            // Checks the dialog host this window registered under the name "DialogHost".
            if (DialogHostAvalonia.DialogHost.IsDialogOpen("DialogHost"))
                return false;

            if (DataContext is MainProgramViewModel vm)
                StopAllDevices(vm);

            return true;
        }

        /// <summary>
        /// Brings the screen in line with an edit that undo or redo just restored: it selects the
        /// right recording and variation, then updates, reveals and reloads each affected row.
        /// </summary>
        private void ShowRestoredEdit(TimelineEdit edit)
        {
            if (DataContext is not MainProgramViewModel vm)
                return;

            // Undoing or redoing changes the project just like the edit itself did.
            WindowUtils.UnsavedChanges = true;

            if (edit.Device == null)
            {
                // An edit without a single device may have changed anything, so show it all again.
                RenderAllDevices();
                RefreshRecordingPicker(vm);
                return;
            }

            // Jump to the recording the edit was made on, if another one is selected.
            if (edit.Recording != null
                && SharedTimelineState.SelectedRecording?.KnownRecordingId != edit.Recording.KnownRecordingId)
            {
                // Recordings are matched by KnownRecordingId. If none matches, the selected
                // recording stays as it is.
                var restored = vm.Program.AvailableRecordings.FirstOrDefault(r => r.KnownRecordingId == edit.Recording.KnownRecordingId);
                if (restored != null)
                    vm.ShowRecording(restored);
            }

            // Put the variation that was on screen back on screen, in case adding or removing one
            // changed which number is last.
            if (edit.Recording != null)
            {
                var main = edit.Recording.MainRecording;
                // Keeps the edit's variation number only if the main recording still maps that
                // number to this exact object. Otherwise it falls back to 0; for example,
                // VariationNumber 3 is dropped when GetVariation(3) returns a different recording.
                var variation = main.GetVariation(edit.Recording.VariationNumber) == edit.Recording
                    ? edit.Recording.VariationNumber
                    : 0;
                // Only needed when the variation list itself changed or another variation is shown.
                var variationListChanged = edit.Parts.Any(p => p is VariationListPart);
                var shownVariationChanged = !ReferenceEquals(SharedTimelineState.ShownRecordingOf(edit.Device), edit.Recording);
                if (variationListChanged || shownVariationChanged)
                    VariationService.Show(vm.Program, Math.Min(variation, VariationService.MostVariations(vm.Program) - 1));
            }

            // Covers every device the edit touched; devices without a row are skipped.
            foreach (var device in edit.AllDevices())
            {
                var deviceVM = FindDeviceViewModel(device);
                if (deviceVM == null)
                    continue;

                var shown = deviceVM.CurrentRecording;
                if (shown != null)
                    deviceVM.MyTimelineState.FinalFrame = shown.FinalFrame;

                // Show the row that changed, even if it was folded away.
                if (edit.Output != null)
                {
                    // Only outputs that belong to a group have a fold to open.
                    var groupId = OutputGroups.IdOf(edit.Output);
                    if (groupId != null)
                        deviceVM.MyTimelineState.SetGroupCollapsed(groupId, false);
                }

                foreach (var deviceRender in DevicePanel.Children.OfType<DeviceTimeline>())
                {
                    // The row is found by its DataContext, the same view model instance.
                    if (ReferenceEquals(deviceRender.DataContext, deviceVM))
                        deviceRender.Reveal(edit.ChangesAudio);
                }

                // The player keeps the sound it was given, so the restored sound is loaded into it.
                if (edit.ChangesAudio)
                    PubSubService.Publish(PubSubService.AUDIO_DECODED, device.Hardware.DeviceId);
            }

            // An edit to an output may change what the recording pad is bound to.
            if (edit.Output != null)
                RecordingPadService.RaiseBindingsChanged();
        }

        // Starts a fresh project (asking Save/Cancel first), picking the hardware type up front.
        private async void NewProgram(object sender, EventArgs e)
        {
            // Returning false from CheckIfCanClose keeps the current project.
            if (DataContext is MainProgramViewModel existingVm && !await existingVm.CheckIfCanClose())
                return;

            var hardware = await HardwareFactoryExtensions.PromptUserForHardware();
            // A null hardware choice also keeps the current project.
            if (hardware == null)
                return;

            var vm = MainProgramViewModel.CreateNewProgram(hardware);
            DataContext = vm;

            // When nothing is selected, defaults to the first recording if there is one.
            if (vm.SelectedProgram == null && vm.Program.AvailableRecordings.Any())
                vm.SelectedProgram = vm.Program.AvailableRecordings[0];

            RenderAllDevices();
        }

        private void OpenProgram(object sender, EventArgs e)
        {
            // Ctrl+O reaches here while playing too; the File menu is off then, so Open is as well.
            if (DataContext is MainProgramViewModel { IsPlaying: true })
                return;
            OpenProgramFromFile();
        }

        /// <summary>
        /// Replaces DataContext only when loading, or the backup offered after a
        /// ProjectOpenException, returns a view model. file is passed to LoadSavedProgram
        /// unchanged.
        /// </summary>
        private async void OpenProgramFromFile(string? file = null)
        {
            if (DataContext is MainProgramViewModel vm && !await vm.CheckIfCanClose())
                return;

            MainProgramViewModel? newVm = null;
            try
            {
                newVm = await MainProgramViewModel.LoadSavedProgram(file);
            }
            catch (ProjectOpenException ex)
            {
                // The project didn't open, but a recent auto-save might.
                newVm = await MainProgramViewModel.OfferBackupAsync(ex.FilePath);
                // The backup was declined or unavailable, so the current project stays and a
                // ten-second message is shown.
                if (newVm == null)
                {
                    WindowUtils.Snackbar.Show("Failed to open program. Please try again or contact support.", TimeSpan.FromSeconds(10));
                }
            }
            if (newVm != null)
            {
                DataContext = newVm;

                if (newVm.SelectedProgram == null && newVm.Program.AvailableRecordings.Any())
                    newVm.SelectedProgram = newVm.Program.AvailableRecordings[0];

                RenderAllDevices();
                // Called after RenderAllDevices, so the project is on screen before the notes
                // dialog appears.
                ShowLoadProblems();
            }
        }

        // Says what didn't load. It happens after the project is shown, so the show the user sees
        // first isn't a wall of notes.
        private async void ShowLoadProblems()
        {
            if (DataContext is not MainProgramViewModel vm || vm.LoadProblems.Count == 0)
                return;

            // Builds one bullet per problem: two problems A and B become "• A\n• B". The list is
            // cleared before the dialog, so the same notes are not shown again.
            var message = string.Join("\n", vm.LoadProblems.Select(problem => $"• {problem}"));
            vm.LoadProblems.Clear();

            await new AvaloniaDialogs.Views.SingleActionDialog
            {
                Message = $"Some parts of this project couldn't be opened by this version of {WhiteLabel.ProductName} and were left out. Saving will leave them out of the file too.\n\n" + message,
                ButtonText = "OK"
            }.ShowAsync();
        }

        // Actually shuts the window (checks for unsaved changes first in the Closing event).
        private void ActuallyClose()
        {
            // Saves size and position while the window still has them.
            SaveWindowSettings();

            // Remove the Closing handler to prevent infinite loop
            Closing -= OnClosing;

            // Actually close the window
            Close();
        }

        /// <summary>
        /// Setting Cancel happens before the first await, so the close is stopped in time; the real
        /// close happens later in ActuallyClose.
        /// </summary>
        private async void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            // Always cancel the initial close to check for unsaved changes first
            e.Cancel = true;
            if (DataContext is MainProgramViewModel vm)
            {
                // Let any save in progress finish before asking about unsaved changes.
                await SaveQueue.WaitUntilIdleAsync();

                var toClose = await vm.CheckIfCanClose();

                if (toClose)
                {
                    // Services are stopped and row view models disposed before the window closes.
                    await AutosaveService.StopAsync();
                    LiveStreamService.Stop();
                    MidiPadService.Stop();
                    foreach (var deviceVM in _deviceViewModels)
                        deviceVM.Dispose();
                    _deviceViewModels.Clear();

                    ActuallyClose();
                }
                else
                {
                    // Declining to close clears Program.RestartOnExit.
                    Program.RestartOnExit = false;
                }
            }
        }

        // Saves size, position and maximized state for the next launch.
        private void SaveWindowSettings()
        {
            // Writes into the shared settings object and then saves it.
            var settings = ProgramSettingsUtils.Settings;

            settings.Window.Left = Position.X;
            settings.Window.Top = Position.Y;
            settings.Window.Width = Width;
            settings.Window.Height = Height;
            settings.Window.IsMaximized = WindowState == WindowState.Maximized;

            ProgramSettingsUtils.SaveSettings();
        }

        private void OnWindowOpen(object? sender, EventArgs e)
        {
            // Size is restored first. A maximized window skips the position steps below.
            Height = ProgramSettingsUtils.Settings.Window.Height;
            Width = ProgramSettingsUtils.Settings.Window.Width;

            if (ProgramSettingsUtils.Settings.Window.IsMaximized)
            {
                WindowState = WindowState.Maximized;
                return;
            }

            // First launch has no saved position, so just center.
            if (ProgramSettingsUtils.Settings.Window.Left != -1 && ProgramSettingsUtils.Settings.Window.Top != -1)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;

                // Saved coordinates are truncated to whole pixels.
                var pos = new PixelPoint((int)ProgramSettingsUtils.Settings.Window.Left, (int)ProgramSettingsUtils.Settings.Window.Top);

                // Check if the position is on any of the available screens
                var allScreens = Screens.All;
                // The saved position is tested using the current client size at scale 1.0.
                var windowBounds = new PixelRect(pos, PixelSize.FromSize(ClientSize, 1.0));

                var isOnScreen = allScreens.Any(screen => screen.Bounds.Intersects(windowBounds));

                // If no screen intersects the saved area, for example because the monitor it was
                // on is gone, the window is centred at 1000 by 800 instead.
                if (!isOnScreen)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    Width = 1000;
                    Height = 800;
                    return;
                }

                Position = pos;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

        }

        private async void ExportAudioToPC(object? sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                await vm.ExportAudioToPC();
                // Clears the loading flag once the export has finished.
                WindowUtils.IsLoading = false;
            }
        }

        private async void ExportFirmware(object? sender, EventArgs e)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                await vm.ExportFirmware();
            }
        }

        // Takes the focus away from a textbox when clicking anywhere outside it.
        private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // A press on a textbox, or anything inside one, keeps the focus where it is.
            if (e.Source is Visual source &&
                source.FindAncestorOfType<TextBox>(includeSelf: true) != null)
            {
                return;
            }

            // Focus is cleared only when a textbox holds it, so other focused controls keep focus.
            if (FocusManager?.GetFocusedElement() is TextBox)
            {
                FocusManager.ClearFocus();
            }
        }
    }
}
