/*
 * Holds the state behind the main editing window for one AbyssProgram: the window title, the
 * selected device, the bus flags, the undo state and the commands for saving, adding and removing
 * devices, and exporting audio and firmware. Static factory methods build an instance from a new
 * device, a save file, the backup of a save file, an autosave recovery, an SD card folder, or a
 * program read over the bus. Most of them also set the shared opened-program path and the unsaved
 * flag. Much of the state lives in static services (SharedTimelineState, TimelineHistory,
 * WindowUtils), so many properties here only read or write those and raise change notifications.
 * Each constructor call subscribes to bridge-state changes and clears the timeline history, so
 * every new instance starts with an empty undo stack.
 */
using NortaRio.Devices;
using NortaRio.Services.History;
using NortaRio.Utils;
using NortaRio.Utils.Extensions;
using AvaloniaDialogs.Views;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NortaRio.ViewModels;

public partial class MainProgramViewModel : ViewModelBase
{

    public AbyssProgram Program { get; set; }

    private string _saveLocation;
    /// <summary>
    /// The setter raises WindowTitle rather than SaveLocation, because the title shows the file
    /// name once a save location exists.
    /// </summary>
    public string SaveLocation
    {
        get => _saveLocation;
        set
        {
            _saveLocation = value;
            OnPropertyChanged(nameof(WindowTitle));
        }
    }

    public string ProgramName
    {
        get => Program.ProgramName;
        set
        {
            // Returning on an equal value keeps a binding that writes back the same name from
            // marking the program as changed.
            if (value == Program.ProgramName) return; 

            Program.ProgramName = value;
            OnPropertyChanged(nameof(ProgramName));
            WindowUtils.UnsavedChanges = true;
            RefreshWindowTitle();
        }
    }

    public string WindowTitle
    {
        get
        {
            // For example, with no save location, ProgramName "Intro" and unsaved changes, the
            // title is "Intro* - " followed by the product name; once saved to a path, the file
            // name replaces "Intro".
            var title = string.IsNullOrWhiteSpace(SaveLocation)
                ? Program.ProgramName
                : Path.GetFileName(SaveLocation);

            // The asterisk reads the global UnsavedChanges flag, which raises no notification
            // here, so RefreshWindowTitle has to be called for the title to update when that flag
            // changes elsewhere.
            return title + (WindowUtils.UnsavedChanges ? "*" : "") + " - " + Resources.WhiteLabel.ProductName;
        }
    }

    public void RefreshWindowTitle() => OnPropertyChanged(nameof(WindowTitle));

    private Logger Logger = NortaRio.Logging.LoggingService.GetLogger();

    /// <summary>
    /// Defaults to when the instance was made; LoadFromFile overwrites it with the saved creation
    /// time, and CreateSaveFile writes it back, so the original creation time is carried through
    /// every save.
    /// </summary>
    public DateTime ProgramCreationDate = DateTime.Now;
    /// <summary>
    /// The generated SelectedDevice property calls OnSelectedDeviceChanged, which keeps
    /// IsDeviceSelected, the active timeline flags and the bus flags in step.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private NortaRio.ViewModels.Controls.DeviceTimelineViewModel? selectedDevice; 
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isDeviceSelected;
    /// <summary>
    /// Filled by LoadFromFile with the parts ParseProgram had to leave out; it stays empty for
    /// programs that were not loaded from a file.
    /// </summary>
    public List<string> LoadProblems { get; set; } = [];
    public List<NortaRio.ViewModels.Controls.DeviceTimelineViewModel> DeviceTimelines { get; } = [];

    /// <summary>
    /// These three flags are only recomputed by RefreshBusDevices and RefreshBusExport.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _canExportOverBus;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _hasBusDevice;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _canAssignFromBus;



    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isPlaying;
    public bool IsNotPlaying => !IsPlaying;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _canUndo;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _canRedo;

    /// <summary>
    /// TimelineHistory is static and does not notify, so this has to be called after any push,
    /// undo, redo or clear for the buttons to reflect it.
    /// </summary>
    public void RefreshUndoState()
    {
        CanUndo = NortaRio.Services.History.TimelineHistory.CanUndo;
        CanRedo = NortaRio.Services.History.TimelineHistory.CanRedo;
    }
           
    /// <summary>
    /// The value is stored in SharedTimelineState, not on this instance, and the setter raises no
    /// change notification itself; callers that need the UI to update go through ShowRecording.
    /// </summary>
    public Contracts.Devices.Recordings.RecordingInfo? SelectedProgram
    {
        get => NortaRio.Models.SharedTimelineState.SelectedRecording;
        set
        {
            NortaRio.Models.SharedTimelineState.SelectedRecording = value;
            // After the shown recording changes, VariationService refits the program's frames to
            // what is now displayed.
            NortaRio.Services.VariationService.FitFramesToWhatIsShown(Program);
        }
    }

    public NortaRio.ViewModels.Controls.VariationPickerViewModel Variations { get; }

    public void ShowRecording(Contracts.Devices.Recordings.RecordingInfo recording)
    {
        SelectedProgram = recording;
        OnPropertyChanged(nameof(SelectedProgram));
    }

    public MainProgramViewModel(AbyssProgram program)
    {
        Program = program; 
        Variations = new NortaRio.ViewModels.Controls.VariationPickerViewModel(this);
        // The variation index is reset before a recording is chosen, so the frame fit done by the
        // SelectedProgram setter uses variation 0.
        NortaRio.Models.SharedTimelineState.SelectedVariation = 0;

        // Prefers the first Ambient recording, falls back to the first recording of any type, and
        // leaves the selection null when the program has no recordings.
        SelectedProgram =
            Program.AvailableRecordings.FirstOrDefault(r => r.Type == Contracts.Devices.Inputs.InputType.Ambient);
        if (SelectedProgram == null)
            SelectedProgram = Program.AvailableRecordings.FirstOrDefault();

        NortaRio.Services.DeviceBinding.Watch(Program);
        // RefreshBusExport runs on every bridge state change, so CanExportOverBus follows the
        // connection without polling.
        NortaRio.Services.PubSubService.Subscribe(NortaRio.Services.PubSubService.BRIDGE_STATE_CHANGED,
            RefreshBusExport);
        RefreshBusDevices();
        // The history is cleared after construction work, so opening or creating a program cannot
        // undo into the previous one.
        NortaRio.Services.History.TimelineHistory.Clear();
        RefreshUndoState();
    }

    private void RefreshBusDevices()
    {
        // True only when the bridge feature flag is on and at least one device's hardware
        // implements IAbyssBusDevice; AddDevice and RemoveDevice call this after changing the
        // list.
        HasBusDevice = NortaRio.Resources.FeatureFlags.ShowAbyssBridge &&
                       Program.Devices.Any(d => d.Hardware is Contracts.Devices.IAbyssBusDevice);
    }

    private void RefreshBusExport()
    {
        // CanAssignFromBus depends only on the selected device; CanExportOverBus also needs a live
        // bridge connection, so with no device selected both are false.
        CanAssignFromBus = NortaRio.Resources.FeatureFlags.ShowAbyssBridge &&
                           SelectedDevice?.SupportsBus == true;
        CanExportOverBus = CanAssignFromBus && NortaRio.Services.BridgeServiceHost.IsConnected;
    }

    public static MainProgramViewModel CreateNewProgram(Contracts.Devices.IAbyssDevice startingDevice)
    {
        var abyssProgram = new AbyssProgram();
        abyssProgram.AddDevice(startingDevice);
        // A new program has no file yet, so the opened path is the "in-memory" marker and the
        // unsaved flag is cleared before the view model is built.
        ProgramUtils.OpenedProgram = "in-memory";

        WindowUtils.UnsavedChanges = false;
        return new MainProgramViewModel(abyssProgram);
    }

    public SaveFiles.V1.SaveFileV1 CreateSaveFile()
    {
        // The save file is generated from the current program and stamped with this program's
        // creation time rather than the time of saving.
        var saveFile = Program.GenerateSaveFile(ProgramUtils.GetVersion());
        saveFile.CreationTime = ProgramCreationDate;
        return saveFile;
    }

    public async System.Threading.Tasks.Task<bool> SaveProgram()
    {
        // With no location this goes to SaveProgramAs, which sets SaveLocation and calls back
        // here, so the second call always takes the path below.
        if (string.IsNullOrWhiteSpace(SaveLocation))
        {
            return await SaveProgramAs();
        }

        // The path and change count are captured before the await, so edits made while the queued
        // write runs are judged against the state that was actually written.
        var savePath = SaveLocation;
        var changeCountBeingSaved = WindowUtils.ChangeCount;

        try
        {
            var saveFile = CreateSaveFile();
            await NortaRio.Services.SaveQueue.RunAsync(() =>
                SaveFiles.SaveFileHandler.SaveTo(savePath, saveFile, true));
        }
        catch (Exception exception)
        {
            // On failure the opened path and unsaved flag are left as they were, and false tells
            // callers such as CheckIfCanClose not to proceed.
            Logger.Error(exception, "Failed to save program to " + savePath);
            WindowUtils.Snackbar.Show("FAILED TO SAVE PROJECT! PLEASE TRY AGAIN OR CONTACT SUPPORT FROM HELP MENU",
                TimeSpan.FromSeconds(20));
            return false;
        }

        ProgramUtils.OpenedProgram = savePath;

        // Example: the count is 5 when the save starts and an edit during the write raises it to
        // 6; the counts differ, so the program stays marked unsaved.
        if (WindowUtils.ChangeCount == changeCountBeingSaved)
        {
            WindowUtils.UnsavedChanges = false;
        }

        WindowUtils.Snackbar.Show("Project Saved to \"" + savePath + "\"", TimeSpan.FromSeconds(10));
        return true;
    }

    public async System.Threading.Tasks.Task<bool> SaveProgramAs()
    {
        // The suggested name is the program name plus the product's file extension; a null name
        // suggests just the extension.
        var fileName = (Program.ProgramName ?? "") + Resources.WhiteLabel.FileExtension;
        var selectedDialog = await NortaRio.Services.FileDialogService.SaveFileAsync(
            "Save " + Resources.WhiteLabel.ProductName + " Project", fileName,
            Resources.WhiteLabel.ProductName + " Project", ["*" + Resources.WhiteLabel.FileExtension]);

        // A cancelled dialog returns false without touching SaveLocation.
        if (string.IsNullOrWhiteSpace(selectedDialog)) return false;

        SaveLocation = selectedDialog;
        return await SaveProgram();
    }

    public async System.Threading.Tasks.Task<bool> AddDevice()
    {
        var dialog = new SelectDeviceDialog();
        var result = await NortaRio.Services.DialogService.ShowDialogAsync<SelectDeviceResult>(dialog);

        // A dismissed device picker and a declined setup both return before anything is recorded
        // in history or added to the program.
        if (result == null) return false;

        if (!await result.Device.AskSetupOptions()) return false;

        var edit = new NortaRio.Services.History.TimelineEdit("Add Device");
        edit.Parts.Add(new NortaRio.Services.History.DeviceListPart(Program));
        NortaRio.Services.History.TimelineHistory.Push(edit);
        Program.AddDevice(result.Device, result.FriendlyName);

        WindowUtils.UnsavedChanges = true;
        // DeviceBinding is rechecked after the device list changes, followed by the bus-device
        // flag.
        NortaRio.Services.DeviceBinding.Recheck();
        RefreshBusDevices();

        return true;
    }

    public async System.Threading.Tasks.Task<bool> RemoveDevice(NortaRio.Contracts.Devices.IDeviceProgram device)
    {
        var response = await new TwofoldDialog
        {
            Message = "Are you sure you want to remove \"" + device.FriendlyName + "\" from the program?",
            PositiveText = "Yes, Remove",
            NegativeText = "No"
        }.ShowAsync();

        // Only an explicit "Yes" (true) proceeds; a dismissed dialog (null) is treated like "No".
        if (response != true) return false;

        // The history entry is pushed before the removal, like AddDevice, so it records the device
        // list as it was before this change.
        var edit = new NortaRio.Services.History.TimelineEdit("Remove " + device.FriendlyName);
        edit.Parts.Add(new NortaRio.Services.History.DeviceListPart(Program));
        NortaRio.Services.History.TimelineHistory.Push(edit);

        Program.Devices.Remove(device);
        WindowUtils.UnsavedChanges = true;
        RefreshBusDevices();
        NortaRio.Services.DeviceBinding.Recheck();

        WindowUtils.UnsavedChanges = true;
        return true;
    }
    public static async Task<MainProgramViewModel?> LoadSavedProgram(string? file = null)
    {
        var logger = NortaRio.Logging.LoggingService.GetLogger();

        // With no file given, the user picks one; an empty selection returns null before anything
        // is logged.
        if (string.IsNullOrWhiteSpace(file))
        {
            var dialogResult =
                await NortaRio.Services.FileDialogService.OpenFileAsync("Select " + Resources.WhiteLabel.ProductName + " Project", Resources.WhiteLabel.ProductName + " Project", ["*" + Resources.WhiteLabel.FileExtension]);
            if (dialogResult.Count == 0) return null;
            file = dialogResult[0];
        }

        logger.Information("Loading saved file from " + file);

        // Also catches a blank path returned by the dialog.
        if (string.IsNullOrWhiteSpace(file)) return null;

        try
        {
            var program = LoadFromFile(file);
            ProgramUtils.OpenedProgram = file;
            WindowUtils.UnsavedChanges = false;
            return program;
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to load or parse save file from " + file);
            // Any load or parse error is logged and rethrown wrapped in ProjectOpenException with
            // the file path, so the caller gets the path along with the cause.
            throw new NortaRio.Models.ProjectOpenException(file, e);
        }
    }

    private static MainProgramViewModel LoadFromFile(string file)
    {
        var saveFile = SaveFiles.SaveFileHandler.LoadFrom(file);
        var problems = new List<string>();
        // ParseProgram reports parts it could not read through the problems list instead of
        // failing, and that list is kept on the view model as LoadProblems.
        var loadedProgram = AbyssProgram.ParseProgram(saveFile, problems);

        if (problems.Count > 0)
            NortaRio.Logging.LoggingService.GetLogger()
                .Warning("Parts of {File} were left out: {Skipped}", file, problems);

        // The object initializer runs after the constructor, so the history clear and subscription
        // happen first, and setting SaveLocation here raises the WindowTitle notification.
        return new MainProgramViewModel(loadedProgram)
        {
            ProgramCreationDate = saveFile.CreationTime,
            SaveLocation = file,
            LoadProblems = problems
        };
    }

    /// <summary>
    /// Returns null when no backup exists, when the user does not choose "Open Backup", or when the
    /// backup also fails to load; that last failure is logged and not rethrown.
    /// </summary>
    public static async System.Threading.Tasks.Task<MainProgramViewModel?> OfferBackupAsync(string file)
    {
        var backupPath = SaveFiles.SaveFileHandler.GetBackupPath(file);
        if (!File.Exists(backupPath))
            return null;

        var choice = await new TwofoldDialog
        {
            Message =
                $"\"{Path.GetFileName(file)}\" couldn't be opened.\n\nThere is a backup from the save before it, made {File.GetLastWriteTime(backupPath):g}. Open the backup instead?",
            PositiveText = "Open Backup",
            NegativeText = "Cancel"
        }.ShowAsync();

        if (choice != true)
            return null;

        try
        {
            var program = LoadFromFile(backupPath);
            // SaveLocation stays on the original file so the next save overwrites it, while the
            // opened path records that the content came from the backup; marking it unsaved makes
            // closing prompt for that save.
            program.SaveLocation = file; 
            ProgramUtils.OpenedProgram = backupPath; 
            WindowUtils.UnsavedChanges = true; 
            return program;
        }
        catch (Exception e)
        {
            NortaRio.Logging.LoggingService.GetLogger().Error(e, "Failed to open the backup at " + backupPath);
            return null;
        }
    }

    public static MainProgramViewModel LoadRecoveredProgram(NortaRio.Services.RecoveryInfo recovered)
    {
        // Loads the autosaved copy but points SaveLocation at the original path; when that path is
        // null, a later SaveProgram goes to Save As and the opened path becomes "in-memory".
        var program = LoadFromFile(NortaRio.Services.AutosaveService.GetProgramPath(recovered));
        program.SaveLocation = recovered.OriginalPath;
        ProgramUtils.OpenedProgram = recovered.OriginalPath ?? "in-memory";
        WindowUtils.UnsavedChanges = true;

        // The recovery is adopted only after a successful load, since an exception from
        // LoadFromFile leaves this method before this line.
        NortaRio.Services.AutosaveService.Adopt(recovered);
        return program;
    }
    public static async Task<MainProgramViewModel?> LoadProgramFromDevice(Contracts.Devices.IAbyssBusDevice device,
       bool includeSounds, string? reportedName = null,
       System.IProgress<NortaRio.Services.BusReadProgress>? progress = null,
       System.Threading.CancellationToken cancellationToken = default)
    {
        // A DeviceId that does not parse as an unsigned 64-bit number returns null before any
        // transfer starts.
        if (!ulong.TryParse(device.DeviceId, out var busId)) return null;
        var folder = await NortaRio.Services.BusProgramReader.ReceiveAsync(busId, includeSounds, progress, cancellationToken);
        try
        {
            return await LoadProgramFromSDCard(folder, device, reportedName);
        }
        finally
        {
            NortaRio.Services.BusProgramReader.Delete(folder);
        }
    }

    public static async Task<MainProgramViewModel?> LoadProgramFromSDCard(string? folder = null,
        Contracts.Devices.IAbyssDevice? knownDevice = null, string? knownName = null)
    {
        var logger = NortaRio.Logging.LoggingService.GetLogger();

        try
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = await NortaRio.Services.FileDialogService.OpenFolderAsync("Select SD Card");
            }

            if (string.IsNullOrWhiteSpace(folder))
            {
                return null;
            }

            // Hardware is chosen in order: the known device, then the hardware id from the
            // folder's descriptor file (with a fresh GUID as its id), then the user's pick in a
            // device dialog.
            var hardware = knownDevice;
            // The descriptor is loaded even when the device is known, because it still supplies
            // the program name and device details below.
            var existingDescriptorFile = Devices.NortaRioDescriptorFactory.Load(folder);
            if (hardware == null)
            {
                if (existingDescriptorFile != null)
                {
                    hardware = Devices.HardwareFactory.GetHardware(
                        existingDescriptorFile.KnownHardwareId,
                        Guid.NewGuid().ToString());
                }
                else
                {
                    // The dialog is shown through the UI thread dispatcher, so this works when the
                    // method is reached from a background thread, such as after a bus transfer.
                    var result = await Avalonia.Threading.Dispatcher.UIThread
                        .InvokeAsync(async () =>
                        {
                            var dialog = new SelectDeviceDialog();
                            dialog.HideNameField();
                            return await NortaRio.Services.DialogService.ShowDialogAsync<SelectDeviceResult>(dialog);
                        });

                    hardware = result?.Device;
                }
            }

            if (hardware == null) return null;

            // Returns null when the chosen hardware finds no saved program in the folder, or when
            // loading the device program yields nothing.
            if (!hardware.DoesFolderHaveSavedProgram(folder)) return null;

            var device = Devices.DeviceProgram.LoadFromSDCard(folder, hardware);
            if (device == null) return null;

            var program = new AbyssProgram();

            if (existingDescriptorFile != null && !string.IsNullOrWhiteSpace(existingDescriptorFile.ProgramName))
            {
                program.ProgramName = existingDescriptorFile.ProgramName;
            }

            program.AddDevice(device);

            device.PopulateDetailsFromDescriptorFile(existingDescriptorFile);

            // The name reported for the device is used only when there is no descriptor file, so a
            // descriptor's details take precedence.
            if (existingDescriptorFile == null && !string.IsNullOrWhiteSpace(knownName))
            {
                device.FriendlyName = knownName;
            }

            // The program has no save location, so it is marked unsaved and a later save goes
            // through Save As.
            WindowUtils.UnsavedChanges = true;
            return new MainProgramViewModel(program);
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to load program from SD Card");
            throw;
        }
    }

    public async System.Threading.Tasks.Task<bool> CheckIfCanClose()
    {
        if (WindowUtils.UnsavedChanges)
        {
            var response = await new ThreefoldDialog
            {
                Message = "Are you sure you want to exit? You have unsaved changes.",
                PositiveText = "Close",
                NeutralText = "Save & Close",
                NegativeText = "Don't Close"
            }.ShowAsync();

            // A dismissed dialog keeps the window open, "Close" discards changes, and "Save &
            // Close" closes only if the save succeeds, so a failed or cancelled save keeps the
            // window open.
            if (!response.HasValue)
            {
                return false;
            }

            if (response.Value == ThreefoldDialog.ButtonType.Positive)
            {
                return true;
            }
            else if (response.Value == ThreefoldDialog.ButtonType.Negative)
            {
                return false;
            }
            else
            {
                return await SaveProgram();
            }
        }
        return true;
    }

    public async System.Threading.Tasks.Task PlayAudio()
    {
    }

    public async System.Threading.Tasks.Task ExportAudioToPC()
    {
        NortaRio.Utils.WindowUtils.IsLoading = true;

        // Export only goes ahead when a device with audio hardware is selected and its shown
        // recording has audio data.
        var device = SelectedDevice;
        if (device == null) return;
        if (!device.DeviceProgramInfo.Hardware.HasAudio) return;

        var selectedProgram = SelectedProgram;
        var recording = NortaRio.Models.SharedTimelineState.ShownRecordingOf(device.DeviceProgramInfo);
        if (recording == null || recording.AudioData == null) return;

        // For example, device "Left", program "Storm" and variation 7 give
        // "Left_Storm_007_audio.mp3"; a recording that is not a variation gives
        // "Left_Storm_audio.mp3".
        var variationSuffix = recording.IsVariation ? "_" + (recording.VariationNumber).ToString("000") : "";
        var fileName = device.DeviceProgramInfo.FriendlyName + "_" + selectedProgram.Name + variationSuffix + "_audio.mp3";

        var selectedDialog = await NortaRio.Services.FileDialogService.SaveFileAsync("Save Location", fileName, "Audio File", ["*.mp3"]);
        if (selectedDialog == null) return;

        // Any existing file is deleted before the raw audio bytes are written to the chosen path.
        if (File.Exists(selectedDialog))
        {
            File.Delete(selectedDialog);
        }

        File.WriteAllBytes(selectedDialog, recording.AudioData);
    }

    public async System.Threading.Tasks.Task ExportFirmware()
    {
        var hardware = SelectedDevice?.DeviceProgramInfo.Hardware;
        if (hardware == null) return;

        // The firmware stream is disposed when the method returns, on every path including the
        // early returns below.
        using var firmware = NortaRio.Services.FirmwareService.OpenFirmware(hardware);
        if (firmware is null)
        {
            WindowUtils.Snackbar.Show($"Firmware for the {hardware.ProductName} is not available",
                TimeSpan.FromSeconds(10));
            return;
        }

        // The dialog suggests the hardware's firmware name; a cancelled dialog returns without a
        // message.
        var path = await NortaRio.Services.FileDialogService.SaveFileAsync("Export Firmware", hardware.FirmwareName,
            "Firmware", ["*.BIN"]);
        if (path is null) return;

        try
        {
            await using var file = File.Create(path);
            await firmware.CopyToAsync(file);
        }
        catch (Exception exception)
        {
            NortaRio.Logging.LoggingService.GetLogger().Error(exception,
                "Failed to export {Product} firmware to {Path}", hardware.ProductName, path);
            WindowUtils.Snackbar.Show("Couldn't save the firmware: " + exception.Message, TimeSpan.FromSeconds(10));
            return;
        }

        // The success message reports the version FirmwareService lists as available, read after
        // the copy has finished.
        var version = NortaRio.Services.FirmwareService.GetAvailableVersion(hardware);
        WindowUtils.Snackbar.Show($"Saved {hardware.ProductName} firmware version {version} to \"{path}\"",
            TimeSpan.FromSeconds(10));
    }

    partial void OnSelectedDeviceChanged(NortaRio.ViewModels.Controls.DeviceTimelineViewModel? oldValue, NortaRio.ViewModels.Controls.DeviceTimelineViewModel? newValue)
    {
        IsDeviceSelected = newValue != null;

        // Only the timeline equal to the new selection is marked active; a null selection clears
        // the flag on every timeline.
        foreach (var deviceVm in DeviceTimelines)
        {
            deviceVm.IsActiveDevice = (deviceVm == newValue);
        }

        // Bus flags and the variation picker both depend on the selected device, so they are
        // refreshed after each change.
        RefreshBusExport();
        Variations.Refresh();
    }

    partial void OnIsPlayingChanged(bool value)
    {
        // IsNotPlaying is computed from IsPlaying, so its notification has to be raised by hand
        // whenever IsPlaying changes.
        OnPropertyChanged(nameof(IsNotPlaying));
    }
}
