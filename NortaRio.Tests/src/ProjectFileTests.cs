/*
 * Headless Avalonia tests that build a show through the program's view models, write it out by
 * saving, SD-card export, audio export and firmware export, then read it back and compare. Picker,
 * a DispatchProxy registered as Avalonia's storage provider factory, hands the path in
 * Picker.Answer to the file and folder pickers, and Install also sets the desktop main window and
 * the dialog service host, so it must run before the program opens a picker or dialog. Each test
 * starts with FreshStart. Draw puts recognisable frames, audio and a locked DMX channel into the
 * last recording, and AssertSameShow compares two devices output by output and recording by
 * recording. Click and Press answer dialogs by raising Click on the button whose content equals
 * the given text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaDialogs.Views;
using Newtonsoft.Json;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Devices;
using NortaRio.Models;
using NortaRio.SaveFiles;
using NortaRio.Services;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Encoding;
using NortaRio.Utils;
using NortaRio.ViewModels;
using NortaRio.Views;
using static NortaRio.Tests.UiWait;

// The program's windows share static state (dialog host, recovery folder, selected recording), so
// the window tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NortaRio.Tests;

public class ProjectFileTests
{
    /// <summary>
    /// A new temp folder per run, unique through the GUID in its name and created once on first use
    /// of the class; every file the tests write goes under it.
    /// </summary>
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nortario-files-" + Guid.NewGuid())).FullName;
    /// <summary>
    /// Half a second of silence (22050 samples at 44100 Hz, one channel) encoded as mono MP3; drawn
    /// recordings get these bytes as audio, and the audio export is expected to reproduce them
    /// exactly.
    /// </summary>
    private static readonly byte[] Mp3 = Mp3Encoder.Encode(new PcmBuffer(new float[22050], 44100, 1), new Mp3EncoderOptions { Mono = true });

    [AvaloniaFact(Timeout = Hung)]
    public async Task SavedShowOpensTheSame()
    {
        FreshStart();
        var vm = MainProgramViewModel.CreateNewProgram(HardwareFactory.GetHardware(800, "a")!);
        // This test drives the view model without a MainProgram, so the pickers and dialogs are
        // hosted by a plain window.
        Picker.Install(Show(new Window()));
        var device = vm.Program.Devices[0];
        var recording = Draw(device);
        OutputGroups.Set(device.OutputInfo[0], "front", "Front");
        device.OutputInfo[1].RecordKey = "Q";
        // The fingerprint is taken from the same Mp3 bytes that Draw set as the audio, so after
        // reopening, Describes(AudioData) is expected to hold.
        recording.SoundProject = new SoundProjectData { MixFingerprint = SoundProjectData.Fingerprint(Mp3) };
        recording.AddVariation().VariationName = "Softer";
        vm.ProgramName = "Saved show";
        // While changes are unsaved the title contains an asterisk; once saved it is expected to
        // be exactly the file name followed by " - NortaRio".
        Assert.Contains("*", vm.WindowTitle);

        Picker.Answer = Path.Combine(Dir, "saved.abs");
        // SaveProgramAs gets its path from the save picker, which answers with Picker.Answer.
        Assert.True(await vm.SaveProgramAs());
        Assert.Equal("saved.abs - NortaRio", vm.WindowTitle);

        // The open picker answers with the same Picker.Answer, so this reads back the file just
        // written.
        var opened = (await MainProgramViewModel.LoadSavedProgram())!;
        var again = opened.Program.Devices[0];
        AssertSameShow(device, again);
        Assert.Equal("Saved show", opened.ProgramName);
        Assert.Equal("Front", again.OutputInfo[0].Metadata[OutputGroups.KeyName]);
        Assert.Equal("Q", again.OutputInfo[1].RecordKey);
        // The recording is matched by KnownRecordingId rather than by its position in the list.
        var reopened = again.Recordings.Single(r => r.KnownRecordingId == recording.KnownRecordingId);
        // The lock that Draw set on the slot-5 DMX channel has to survive the round trip.
        Assert.True(reopened.IsLocked(reopened.DynamicOutputInfo[0].HardwareId));
        Assert.True(reopened.SoundProject!.Describes(reopened.AudioData));
        Assert.Equal("Softer", Assert.Single(reopened.Variations).VariationName);

        // Cancelling the picker opens nothing and is no failure.
        Picker.Answer = null;
        Assert.Null(await MainProgramViewModel.LoadSavedProgram());
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task DamagedShowOffersItsBackup()
    {
        FreshStart();
        var path = Path.Combine(Dir, "damaged.abs");
        var vm = MainProgramViewModel.CreateNewProgram(HardwareFactory.GetHardware(410, "b")!);
        var main = Show(new MainProgram { DataContext = vm });
        Picker.Install(main);
        vm.SaveLocation = path;
        // The file is saved twice with different names before being overwritten with text that is
        // not a show; the test then expects the program to offer an "Open Backup" choice.
        await vm.SaveProgram();
        vm.ProgramName = "Later";
        await vm.SaveProgram();
        File.WriteAllText(path, "not a show");

        Picker.Answer = path;
        // The Ctrl+O style binding is found by its key and executed as a shortcut would be; the
        // command is not awaited, so Click waits for the dialog to appear.
        main.KeyBindings.First(k => k.Gesture.Key == Key.O).Command!.Execute(null);
        await Click<TwofoldDialog>(main, "Open Backup");

        // Waiting for the name "Untitled Project" rather than "Later" picks out the program as it
        // was before the second save.
        var backup = await WaitForAsync(() => main.DataContext is MainProgramViewModel { ProgramName: "Untitled Project" } b ? b : null);
        // The opened copy keeps the damaged file's path and counts as unsaved.
        Assert.Equal(path, backup.SaveLocation);
        Assert.True(WindowUtils.UnsavedChanges);
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task UnsavedWorkIsOfferedOnTheNextStart()
    {
        FreshStart();
        // What the autosave of a program that was closed without saving leaves behind.
        var folder = Directory.CreateDirectory(Path.Combine(ProgramSettingsUtils.SettingsFolder, "Recovery")).FullName;
        // The "N" format gives 32 hex digits with no hyphens, and this one name ties the .abs and
        // the .json of a single recovery entry together.
        var session = Guid.NewGuid().ToString("N");
        var lost = MainProgramViewModel.CreateNewProgram(HardwareFactory.GetHardware(210, "c")!);
        lost.Program.ProgramName = "Lost work";
        SaveFileHandler.SaveTo(Path.Combine(folder, session + ".abs"), lost.CreateSaveFile());
        File.WriteAllText(Path.Combine(folder, session + ".json"), JsonConvert.SerializeObject(new RecoveryInfo { ProgramName = "Lost work", OriginalPath = Path.Combine(Dir, "lost.abs"), SavedAt = DateTime.Now }));

        var boot = new BootWindow { DataContext = new BootWindowViewModel() };
        Picker.Install(Show(boot));
        // The boot window offers the recovered session in a dialog, and Restore accepts it.
        await Click<TwofoldDialog>(boot, "Restore");

        var main = await WaitForAsync(() => Desktop.MainWindow as MainProgram);
        var vm = Assert.IsType<MainProgramViewModel>(main.DataContext);
        Assert.Equal("Lost work", vm.ProgramName);
        Assert.Equal(Path.Combine(Dir, "lost.abs"), vm.SaveLocation);
        // Restoring is expected to remove the recovery copy.
        Assert.False(File.Exists(Path.Combine(folder, session + ".abs")));
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task SdCardExportOpensAsTheSameShowForEachModel()
    {
        FreshStart();
        var vm = MainProgramViewModel.CreateNewProgram(HardwareFactory.GetHardware(800, "d")!);
        // The three models, 800, 410 and 210, sit in one program, and each gets its own export
        // below.
        vm.Program.AddDevice(HardwareFactory.GetHardware(410, "e")!);
        vm.Program.AddDevice(HardwareFactory.GetHardware(210, "f")!);
        vm.Program.ProgramName = "Card show";
        foreach (var device in vm.Program.Devices)
        {
            Draw(device);
            foreach (var option in device.DeviceConfig)
            {
                // Every boolean option is flipped and every drop-down moved to its last option, so
                // a setting lost in the export shows up in the comparison below.
                if (option is ConfigBase<bool> flag) flag.Value = !flag.Value;
                if (option is DropDownConfig list) list.Value = list.Options[^1].Value;
            }
        }
        var main = Show(new MainProgram { DataContext = vm });
        Picker.Install(main);
        // The timelines are built after the window shows, so the loop waits until all three exist.
        await WaitForAsync(() => vm.DeviceTimelines.Count == 3 ? vm : null);

        foreach (var timeline in vm.DeviceTimelines)
        {
            var device = timeline.DeviceProgramInfo;
            // One folder per model, for example card800, card410 and card210, so the exports do
            // not mix.
            Picker.Answer = Directory.CreateDirectory(Path.Combine(Dir, "card" + device.Hardware.ModelNumber)).FullName;
            timeline.ExportToSDCard();
            // A device behind the firmware this build has gets it offered along; take it. The export
            // is over when it says so: the loading flag it raises is lowered by other work too, such
            // as the timelines decoding their audio.
            await WaitForAsync(() =>
            {
                // A dialog may or may not appear during the export; whenever one is there, its
                // positive button is pressed.
                if (main.GetVisualDescendants().OfType<TwofoldDialog>().FirstOrDefault() is { } offer)
                    Press(offer, offer.PositiveText!);
                // The export counts as done only when the snackbar shows this exact text for this
                // device.
                return ((TextBlock)WindowUtils.Snackbar.Content!).Text == $"Export for {device.FriendlyName} Finished" ? main : null;
            });

            var read = (await MainProgramViewModel.LoadProgramFromSDCard(Picker.Answer))!;
            Assert.Equal("Card show", read.ProgramName);
            AssertSameShow(device, read.Program.Devices[0]);
            // Configuration is compared as ordered "key=value" strings, which catches both changed
            // values and reordered options.
            Assert.Equal(device.DeviceConfig.Select(o => $"{o.Key}={o.GetValue()}"), read.Program.Devices[0].DeviceConfig.Select(o => $"{o.Key}={o.GetValue()}"));
        }
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task AudioAndFirmwareExport()
    {
        FreshStart();
        var vm = MainProgramViewModel.CreateNewProgram(HardwareFactory.GetHardware(800, "g")!);
        var recording = Draw(vm.Program.Devices[0]);
        var main = Show(new MainProgram { DataContext = vm });
        Picker.Install(main);
        // The recording is picked by id from AvailableRecordings, so it is the same one Draw
        // filled.
        vm.ShowRecording(vm.Program.AvailableRecordings.First(r => r.KnownRecordingId == recording.KnownRecordingId));
        // The selected device is the first timeline, set once that timeline exists.
        vm.SelectedDevice = (await WaitForAsync(() => vm.DeviceTimelines.FirstOrDefault()));

        Picker.Answer = Path.Combine(Dir, "audio.mp3");
        await vm.ExportAudioToPC();
        WindowUtils.IsLoading = false; // as the menu's handler does after it
        // The exported MP3 must equal the stored bytes exactly, so the export writes the audio
        // unchanged.
        Assert.Equal(Mp3, File.ReadAllBytes(Picker.Answer));

        Picker.Answer = Path.Combine(Dir, "PC-800.BIN");
        var firmware = new MemoryStream();
        FirmwareService.OpenFirmware(vm.Program.Devices[0].Hardware)!.CopyTo(firmware);
        await vm.ExportFirmware();
        // The exported firmware is expected to equal the bytes FirmwareService serves for this
        // device's hardware.
        Assert.Equal(firmware.ToArray(), File.ReadAllBytes(Picker.Answer));
        // The build carries a placeholder, not a real image.
        Assert.StartsWith("placeholder PC-800 firmware image", System.Text.Encoding.ASCII.GetString(ProgramUtils.GetEmbeddedResourceBytes("Firmware/PC-800.BIN")));

        // Closing with unsaved changes asks first; Don't Close keeps the window.
        WindowUtils.UnsavedChanges = true;
        // Close is intercepted while UnsavedChanges is true; answering "Don't Close" must leave
        // the window visible.
        main.Close();
        await Click<ThreefoldDialog>(main, "Don't Close");
        Assert.True(main.IsVisible);
    }

    // A few frames, audio and (where there is DMX) a locked channel in slot 5, on the last recording.
    private static Recording Draw(IDeviceProgram device)
    {
        // Frames is indexed by output, then frame: output 0 at frame 2 and the last output at
        // frame 29 are set, and 29 is the last frame under FinalFrame = 30.
        var recording = device.Recordings[^1];
        recording.FinalFrame = 30;
        recording.Frames[0][2] = recording.Frames[^1][29] = 255;
        recording.AudioData = Mp3;
        if (device.Hardware.ModelNumber == 800)
        {
            // Only model 800 gets the DMX channel; the new channel is given as many frames as an
            // output has, and its frame 4 is set to 128.
            var fog = new DMXInfo("Fog", 5);
            recording.AddDynamicFrames(fog, recording.Frames[0].Count);
            recording.DynamicFrames[0][4] = 128;
            // The lock is toggled once from its starting state, which the round-trip test then
            // expects to read as locked.
            recording.ToggleLock(fog.HardwareId);
        }
        // The flag is raised as an edit in the program would raise it, so the title and close
        // prompts treat the show as changed.
        WindowUtils.UnsavedChanges = true;
        return recording;
    }

    private static void AssertSameShow(IDeviceProgram expected, IDeviceProgram actual)
    {
        // Outputs are compared in order by name and record key.
        Assert.Equal(expected.OutputInfo.Select(o => (o.Name, o.RecordKey)), actual.OutputInfo.Select(o => (o.Name, o.RecordKey)));
        foreach (var (was, now) in expected.Recordings.Zip(actual.Recordings))
        {
            Assert.Equal(was.FinalFrame, now.FinalFrame);
            // Frames past the original FinalFrame are left out of the comparison, for both the
            // fixed and the dynamic channels.
            Assert.Equal(was.Frames.Select(f => f.Take(was.FinalFrame)), now.Frames.Select(f => f.Take(was.FinalFrame)));
            Assert.Equal(was.DynamicFrames.Select(f => f.Take(was.FinalFrame)), now.DynamicFrames.Select(f => f.Take(was.FinalFrame)));
            Assert.Equal(was.DynamicOutputInfo.Select(d => (d.Name, d.Slot)), now.DynamicOutputInfo.Select(d => (d.Name, d.Slot)));
            // Missing audio on either side is treated as empty.
            Assert.Equal(was.AudioData ?? [], now.AudioData ?? []);
        }
    }

    private static T Show<T>(T window) where T : Window
    {
        window.Show();
        return window;
    }

    private static async Task Click<T>(Window window, string button) where T : BaseDialog
    {
        // Waits until a dialog of type T appears in the window's visual tree, then presses the
        // named button on it.
        Press(await WaitForAsync(() => window.GetVisualDescendants().OfType<T>().FirstOrDefault()), button);
    }

    private static void Press(BaseDialog dialog, string button) =>
        dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Stands in for the person at the file pickers: every picker answers <see cref="Answer"/>, or is
    /// cancelled when it is null.
    /// </summary>
    public class Picker : DispatchProxy
    {
        /// <summary>
        /// Shared by every proxy; it is read at the moment a picker is called, so setting it just
        /// before the call decides the answer.
        /// </summary>
        public static string? Answer;
        /// <summary>
        /// The path a proxied file or folder reports through its Path property.
        /// </summary>
        private string _path = "";

        public static void Install(Window mainWindow)
        {
            // The program's windows ask Avalonia's service locator for their storage provider; it takes
            // services only from inside Avalonia, hence the reflection.
            var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(null)!;
            // These two calls are Bind<IStorageProviderFactory>().ToConstant(new Factory()), made
            // through reflection, and they replace the factory for the whole application.
            var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
            binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(binding, [new Factory()]);
            // The pickers open over the main window of the desktop lifetime, the dialogs over the
            // dialog service's, as the program sets them for its main window.
            Desktop.MainWindow = mainWindow;
            DialogService.Initialize(mainWindow);
            // A snackbar is made only if none exists yet, because the SD-card export test reads
            // its text.
            WindowUtils.Snackbar ??= new Snackbar();
        }

        private static T Item<T>(string path)
        {
            // Create<T, Picker> makes a proxy implementing T whose calls all go to Invoke below.
            var item = Create<T, Picker>();
            ((Picker)(object)item!)._path = path;
            return item;
        }

        /// <summary>
        /// Calls are told apart by method name alone. get_Path builds a Uri from _path, so the
        /// answer must be an absolute path. Each picker returns one item for a non-null Answer, or
        /// an empty list (a null file for saving) as a cancel. Any other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Path" => new Uri(_path),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Answer is { } a ? [Item<IStorageFolder>(a)] : []),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Answer is { } a ? [Item<IStorageFile>(a)] : []),
            "SaveFilePickerAsync" => Task.FromResult(Answer is { } a ? Item<IStorageFile>(a) : null),
            _ => null,
        };

        private class Factory : IStorageProviderFactory
        {
            /// <summary>
            /// Each call yields a new proxy, and topLevel is ignored.
            /// </summary>
            public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Picker>();
        }
    }
}
