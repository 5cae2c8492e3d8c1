/*
 * Drives the startup window. On load it first shows any pending crash report, then offers each
 * autosaved session for restore, and only when nothing is restored does it release the view
 * model's update prompt and open a file passed in from the shell. The buttons create a new program
 * for chosen hardware, open a saved project with a backup fallback, load from an SD card folder,
 * or read a program off a controller through the bridge dialog. Each successful path ends in the
 * same handoff: a MainProgram window is shown with the view model, made the application's main
 * window, dialogs are rebound to it, and this window closes.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using AvaloniaDialogs.Views;
using DialogHostAvalonia;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NortaRio.Contracts.Devices;
using NortaRio.Devices;
using NortaRio.Models;
using NortaRio.Resources;
using Serilog;
using Serilog.Core;
using Newtonsoft.Json;
using NortaRio.Logging;
using NortaRio.Contracts.Logging;
using NortaRio.Services;
using NortaRio.Utils;
using NortaRio.Utils.Extensions;
using NortaRio.ViewModels;

namespace NortaRio.Views;

public partial class BootWindow : Window
{
    /// <summary>
    /// Set to true at the end of the Loaded handler, after the startup prompts finish and only when
    /// no session was restored.
    /// </summary>
    private bool _isLoaded = false;
    private Logger Logger = LoggingService.GetLogger();
    public BootWindow()
    {
        InitializeComponent();
        if (ProgramUtils.IsBeta()) BetaLabel.IsVisible = true;

        // A published "Exit" message closes this window.
        PubSubService.Subscribe("Exit", () =>
        {
            Close();
        });
        // Each step is awaited before the next, so the crash prompt, the restore offers and the
        // shell file's open run one after another instead of overlapping.
        Loaded += async (s, e) =>
        {
            if (LoggingService.IsRecoveringFromCrash())
            {
                await PromptForCrash();
            }           

            // If unsaved work was restored, the boot window is closing, so skip the update prompt.
            if (await OfferUnsavedWorkAsync())
            {
                return;
            }

            (DataContext as BootWindowViewModel)?.ReadyForUpdatePrompt.TrySetResult();

            _isLoaded = true;
            // Opening the shell file reuses the Open button handler with null sender and args;
            // that handler takes the first argument and clears OpeningArgs.
            if (Program.OpeningArgs != null && Program.OpeningArgs.Length > 0)
                OpenProgram(null, null!);
        };
    }

    /// <summary>
    /// The crash file is read as JSON and shown modally over the desktop lifetime's main window.
    /// Any exception while reading, parsing or showing it is logged and the crash record is cleared
    /// instead. With a non-desktop lifetime nothing is shown and the record is left as it is.
    /// </summary>
    public async Task PromptForCrash()
    {
        try
        {
            var crash = JsonConvert.DeserializeObject<CrashReport>(File.ReadAllText(LoggingService.CrashFile));
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { } mainWindow)
            {
                var prompt = new CrashReportPrompt(crash!);
                await prompt.ShowDialog(mainWindow.MainWindow!);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to parse crash report, clearing it instead");
            LoggingService.ClearCrash();
        }
    }

    /// <summary>
    /// Sessions are offered in the order FindUnsavedWork yields them. Any answer other than true,
    /// including dismissing the dialog, deletes that autosave and moves on. The first successful
    /// restore opens it and returns true, so later sessions are not offered. A failed restore is
    /// logged, reported and deleted, and the loop continues. It returns false when nothing was
    /// restored, including when there was nothing to offer.
    /// </summary>
    private async Task<bool> OfferUnsavedWorkAsync()
    {
        foreach (RecoveryInfo unsavedWorkExists in AutosaveService.FindUnsavedWork())
        {
            var restore = await new TwofoldDialog()
            {
                Message = $"{WhiteLabel.ProductName} didn't close properly, and \"{unsavedWorkExists.ProgramName}\" had unsaved changes as of {unsavedWorkExists.SavedAt:g}.\n\nWould you like to restore them?",
                PositiveText = "Restore",
                NegativeText = "Discard Changes",
            }.ShowAsync();

            if (restore != true)
            {
                AutosaveService.Delete(unsavedWorkExists);
                continue;
            }

            try
            {
                OpenProgram(MainProgramViewModel.LoadRecoveredProgram(unsavedWorkExists));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to restore unsaved work from {SessionId}", unsavedWorkExists.SessionId);
                SnackbarPopup.Show("Unable to restore the unsaved changes", Snackbar.DURATION_LONG);
                AutosaveService.Delete(unsavedWorkExists);
            }
        }

        return false;
    }

    public async void NewProgram(object sender, RoutedEventArgs e)
    {
        // Cancelling the hardware picker, or picking hardware that isn't an IAbyssDevice, leaves
        // the boot window open with nothing created.
        if (await HardwareFactoryExtensions.PromptUserForHardware() is not IAbyssDevice device)
            return;

        // Repeats the handoff performed by OpenProgram(MainProgramViewModel).
        var mainWindow = new MainProgram
        {
            DataContext = MainProgramViewModel.CreateNewProgram(device),
        };
        mainWindow.Show();
        var appLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (appLifetime != null)
        {
            appLifetime.MainWindow = mainWindow;
            DialogService.Initialize(appLifetime.MainWindow);
        }
        this.Close();
    }

    /// <summary>
    /// Serves both the Open button and the shell-file open from Loaded. When there is no shell
    /// file, LoadSavedProgram receives null. A ProjectOpenException turns into an offer of a backup
    /// for the failing path, and a snackbar appears when no backup view model comes back.
    /// </summary>
    private async void OpenProgram(object sender, RoutedEventArgs args)
    {
        try
        {
            string? fileDoubleClickedToOpen = null;
            if (Program.OpeningArgs != null && Program.OpeningArgs.Length > 0)
            {
                fileDoubleClickedToOpen = Program.OpeningArgs[0];
                // The shell's file is opened once; Open Project afterwards asks for a file.
                Program.OpeningArgs = null;
                Logger.Information($"Opening file from shell: {fileDoubleClickedToOpen}");
            }
            MainProgramViewModel? vm = null;
            try
            {
                vm = await LoadingDialog.DoAsync(async () => await MainProgramViewModel.LoadSavedProgram(fileDoubleClickedToOpen));
            }
            catch (ProjectOpenException ex)
            {
                // This runs outside LoadingDialog, so the backup offer is not shown behind the
                // loading overlay.
                vm = await MainProgramViewModel.OfferBackupAsync(ex.FilePath);
                if (vm == null)
                    SnackbarPopup.Show("Unable to Open Project");
            }

            // A null result without an exception means the picker was cancelled.
            if (vm != null)
            {
                OpenProgram(vm);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to in Boot Window Open Program");
            // The exception is logged and reported to the user, since an async void handler has no
            // caller to return it to.
            SnackbarPopup.Show("Unable to Open Project", Snackbar.DURATION_LONG);
        }
    }
    /// <summary>
    /// A blank or cancelled folder choice returns silently. A null view model from the loader gets
    /// the short snackbar, while exceptions are logged and get the long one.
    /// </summary>
    private async void OpenProgramFromSDCard(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await FileDialogService.OpenFolderAsync("Select SD Card");
            if (string.IsNullOrWhiteSpace(folder))
                return;

            var vm = await LoadingDialog.DoAsync(async () => await MainProgramViewModel.LoadProgramFromSDCard(folder, null, null));
            if (vm != null)
            {
                OpenProgram(vm);
            }
            else
            {
                SnackbarPopup.Show("Unable to Open From SD Card");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to in Boot Window Open Program from SD Card");
            SnackbarPopup.Show("Unable to Open From SD Card", Snackbar.DURATION_LONG);
        }
    }

    private async void ConnectToDevice(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new AbyssBridgeDialog(forReading: true);
            var result = await dialog.ShowDialog<object?>(this);
            // Any result other than a ReadChoice, including closing the dialog with null, ends
            // here without reading.
            if (result is not AbyssBridgeDialog.ReadChoice choice)
                return;

            var vm = await ReadProgramAsync(choice);
            if (vm != null)
                OpenProgram(vm);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Reading a program off a controller failed");
            // The exception's own message is shown to the user.
            SnackbarPopup.Show($"Couldn't read the program: {ex.Message}", Snackbar.DURATION_LONG);
        }
    }

    /// <summary>
    /// The progress modal stays in the "DialogHost" host for the whole read, and the finally block
    /// closes it on success, early return or exception. Unknown model numbers and firmware below
    /// the minimum are reported and give null, which ConnectToDevice treats as nothing to open.
    /// </summary>
    private async Task<MainProgramViewModel?> ReadProgramAsync(AbyssBridgeDialog.ReadChoice choice)
    {
        var progress = new FileTransferProgressModal(choice.Name, reading: true);
        DialogHostAvalonia.DialogHost.Show(progress, "DialogHost");
        try
        {
            var hardware = HardwareFactory.GetHardwareByModelNumber(choice.ModelNumber, choice.DeviceId.ToString());
            if (hardware is not IAbyssBusDevice device)
            {
                SnackbarPopup.Show($"PC-{choice.ModelNumber} isn't a controller this version can read from", Snackbar.DURATION_LONG);
                return null;
            }

            // Trust what's actually on the air over what an old receiver claims it is
            if (choice.FirmwareVersion > 0)
                device.CurrentFirmwareVersion = choice.FirmwareVersion;

            // With choice.FirmwareVersion 0, the device keeps its own CurrentFirmwareVersion. A
            // reported 7 against a MinimumFirmwareVersion of 9 stops here with a snackbar.
            if (device.CurrentFirmwareVersion < device.MinimumFirmwareVersion)
            {
                SnackbarPopup.Show($"{choice.Name} is on firmware {device.CurrentFirmwareVersion} and NortaRio needs {device.MinimumFirmwareVersion}", Snackbar.DURATION_LONG);
                return null;
            }

            // Progress<T> posts each BusReadProgress to the context it was created on, here the
            // UI's, so the modal's text and fraction can be updated safely. CancellationToken.None
            // means the read can't be cancelled from this window.
            var progressModal = new Progress<BusReadProgress>(step => progress.Update(step.What, step.Fraction));
            return await MainProgramViewModel.LoadProgramFromDevice(device, choice.IncludeSounds, choice.ReportedName, progressModal, CancellationToken.None);
        }
        finally
        {
            if (DialogHostAvalonia.DialogHost.IsDialogOpen("DialogHost")) DialogHostAvalonia.DialogHost.Close("DialogHost");
        }
    }

    /// <summary>
    /// The new window is shown before this one closes. Making it MainWindow and initializing
    /// DialogService point later dialogs at it. With a non-desktop lifetime it is shown but not
    /// registered.
    /// </summary>
    private void OpenProgram(MainProgramViewModel vm)
    {
        var mainWindow = new MainProgram
        {
            DataContext = vm,
        };
        mainWindow.Show();
        var appLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (appLifetime != null)
        {
            appLifetime.MainWindow = mainWindow;
            DialogService.Initialize(appLifetime.MainWindow);
        }
        this.Close();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag from the custom title bar.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            this.BeginMoveDrag(e);
        }
    }
}
