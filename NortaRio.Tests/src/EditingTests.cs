/*
 * Headless Avalonia tests that drive the main window as a user would, through menu items, dialog
 * buttons, key presses and mouse gestures, and then check the program model and its undo and redo
 * history. Each test calls Open, which builds a main window and picks a device model through File
 * > New. The Menu, Answer, Click and Press helpers raise events directly and then call Run. Run
 * pumps the dispatcher and the render timer, so bindings, layout and queued handlers have settled
 * before each assert. Press defaults to the Control modifier, so Press(main, Key.Z) is Ctrl+Z and
 * Key.Y is Ctrl+Y.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DialogHostAvalonia;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Devices;
using NortaRio.Effects;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.History;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Encoding;
using NortaRio.ViewModels;
using static NortaRio.Tests.UiWait;

namespace NortaRio.Tests;

public class EditingTests
{
    [AvaloniaFact]
    public void DevicesAreAddedRenamedRemovedAndUndone()
    {
        // The program starts with a PC-410. The device added below is a PC-800, so the two rows
        // can be told apart.
        var (main, vm) = Open(410);
        Menu(main, "Project", "Add Device");
        // WaitFor waits on null. Conditions elsewhere in these tests are written as cond ? "" :
        // null so it has a non-null value to wait for.
        var select = WaitFor(() => main.OwnedWindows.OfType<SelectDeviceDialog>().FirstOrDefault());
        select.FindControl<TextBox>("DeviceNicknameField")!.Text = "Stage Left";
        // The device choice is a button whose Tag is the IAbyssDevice, found by the model number
        // in its product name.
        Click(select.GetVisualDescendants().OfType<Button>().First(b => b.Tag is IAbyssDevice d && d.ProductName.Contains("PC-800")));
        Click(select.FindControl<Button>("ContinueButton")!);
        // ElementAtOrDefault(1) stays null until the second device is in the list, so this waits
        // for the dialog to finish.
        var added = WaitFor(() => vm.Program.Devices.ElementAtOrDefault(1));
        Assert.Equal("Stage Left", added.FriendlyName);

        // Typing a name is one step.
        var timeline = WaitFor(() => vm.DeviceTimelines.FirstOrDefault(d => d.DeviceProgramInfo == added));
        timeline.FriendlyName = "S";
        timeline.FriendlyName = "Side";

        // Taken before the removal as a weak reference, so the test itself does not keep the row
        // alive.
        var firstRow = RowOf(main, vm.Program.Devices[0]);
        // Remove Device acts on the selected timeline, so the added device is the one removed.
        vm.SelectedDevice = timeline;
        Menu(main, "Project", "Remove Device");
        Answer("Yes, Remove");
        WaitFor(() => vm.Program.Devices.Count == 1 ? "" : null);
        // The rows rebuilt after a removal are freed, not kept rendering.
        Until(() =>
        {
            // A finalizer can free more objects, so Until repeats the collection until the weak
            // reference reports the row gone.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return !firstRow.IsAlive;
        }, "the first device's old row to be freed");

        // Undo runs newest first. The first Ctrl+Z brings the device back with its last name, the
        // second undoes the merged rename, and the third undoes the add. Ctrl+Y then redoes the
        // add.
        Press(main, Key.Z);
        // The predicate checks that the same instance came back, not a copy with the same name.
        Assert.Equal("Side", Assert.Single(vm.Program.Devices, d => d == added).FriendlyName);
        Press(main, Key.Z);
        Assert.Equal("Stage Left", added.FriendlyName);
        Press(main, Key.Z);
        Assert.Single(vm.Program.Devices);
        Press(main, Key.Y);
        Assert.Equal(2, vm.Program.Devices.Count);
    }

    [AvaloniaFact]
    public void DeviceSettingsCancelRestoresAndSaveIsUndone()
    {
        // The test expects the first CheckBox in the settings dialog to be bound to this first
        // bool option.
        var (main, vm) = Open(800);
        var option = vm.Program.Devices[0].DeviceConfig.First(o => o.GetValue() is bool);
        bool before = (bool)option.GetValue();
        CheckBox ToggleInSettings()
        {
            Menu(main, "Device", "Device Settings");
            var box = WaitFor(() => (Dialog as Control)?.GetVisualDescendants().OfType<CheckBox>().FirstOrDefault());
            box.IsChecked = !box.IsChecked;
            // The option changes as soon as the box is ticked, before any Save. Close must
            // therefore put the old value back.
            Assert.NotEqual(before, option.GetValue());
            return box;
        }

        Click(ToggleInSettings().FindAncestorOfType<DeviceSettingsModal>()!.FindControl<Button>("CloseButton")!);
        Assert.Equal(before, option.GetValue());

        // The second pass keeps the change with Save, and one Ctrl+Z must restore the first value.
        ToggleInSettings();
        Answer("Save");
        Assert.NotEqual(before, option.GetValue());
        Press(main, Key.Z);
        Assert.Equal(before, option.GetValue());
    }

    [AvaloniaFact]
    public void OutputsAreEditedCopiedPastedAndUndone()
    {
        var (main, vm) = Open(410);
        // The pattern returns the list only once all four output rows of the PC-410 are built.
        var rows = WaitFor(() => main.GetVisualDescendants().OfType<OutputTimeline>().ToList() is { Count: 4 } r ? r : null);
        var recording = rows[0].Recording;

        // Two seconds typed into the length box, then ten frames switched on with Shift and the
        // arrow keys.
        SharedTimelineState.SetCursorTime(0);
        var length = main.GetVisualDescendants().OfType<DurationTextBox>().Single();
        length.Focus();
        length.Text = "00:00:02";
        // Moving the focus off the length box is what commits the typed text. Run then lets the
        // commit land.
        rows[0].Focus();
        Run();
        // Two seconds at 60 frames a second make a final frame of 120.
        Assert.Equal(2 * 60, recording.FinalFrame);
        // Shift pressed alone starts a selection at frame 0. Nine Shift+Right presses reach frame
        // 9, so ten frames are set to 255.
        Press(main, Key.LeftShift, KeyModifiers.Shift);
        for (int i = 0; i < 9; i++)
            Press(main, Key.Right, KeyModifiers.Shift);
        var drawn = recording.Frames[0].Take(40).ToList();
        Assert.Equal(Enumerable.Repeat(255, 10), drawn.Take(10));

        // Copy it onto the third output with the keyboard.
        rows[0].MyTimeline.Selection = new TimelineSelection(0, 39, [rows[0].Info]);
        rows[0].Focus();
        Press(main, Key.C);
        // The paste target is a one-frame selection at frame 0 of output 2. The pasted 40 frames
        // start there.
        rows[2].MyTimeline.Selection = new TimelineSelection(0, 0, [rows[2].Info]);
        rows[2].Focus();
        Press(main, Key.V);
        Assert.Equal(drawn, recording.Frames[2].Take(40));

        // Three undos run newest first: the paste, then the drawn frames, then the length, which
        // returns FinalFrame to 0.
        Press(main, Key.Z);
        Assert.All(recording.Frames[2].Take(40), v => Assert.Equal(0, v));
        Press(main, Key.Z);
        Assert.All(recording.Frames[0].Take(40), v => Assert.Equal(0, v));
        Press(main, Key.Z);
        Assert.Equal(0, recording.FinalFrame);
    }

    [AvaloniaFact]
    public void AFastDragDrawsOneSolidRun()
    {
        var (main, vm) = Open(800);
        var row = WaitFor(() => main.GetVisualDescendants().OfType<OutputTimeline>().FirstOrDefault(r => r.IsDigital));
        var canvas = row.FindControl<Canvas>("CursorCanvas")!;
        // This maps a frame to window coordinates at the middle of the frame cell and halfway down
        // the canvas. With FrameWidth 10, frame 5 gives x = 55 in canvas space before translation.
        Point At(int frame) => canvas.TranslatePoint(new Point((frame + 0.5) * row.MyTimeline.FrameWidth, canvas.Bounds.Height / 2), main)!.Value;

        // Four frames a move, each move drawn before the next, as a quick mouse gives them.
        main.MouseMove(At(5));
        main.MouseDown(At(5), MouseButton.Left);
        Run();
        // Ten moves reach frames 9, 13, and so on up to 45. Each move skips three frames that the
        // drawing must fill in.
        for (int frame = 9; frame <= 45; frame += 4)
        {
            main.MouseMove(At(frame), RawInputModifiers.LeftMouseButton);
            Run();
        }
        main.MouseUp(At(45), MouseButton.Left, RawInputModifiers.LeftMouseButton);
        Run();

        // Frames 5 to 45 inclusive are 41 values. A gap anywhere would show up here as a zero.
        Assert.Equal(Enumerable.Repeat(255, 41), row.Frames.Skip(5).Take(41));
    }

    [AvaloniaFact]
    public void TheValueTipOpensBesideThePointer()
    {
        var (main, vm) = Open(800);
        // This test uses the first row that is not digital.
        var row = WaitFor(() => main.GetVisualDescendants().OfType<OutputTimeline>().FirstOrDefault(r => !r.IsDigital));
        var canvas = row.FindControl<Canvas>("CursorCanvas")!;
        // The pointer rests in the middle of frame 0, halfway down the canvas.
        var point = canvas.TranslatePoint(new Point(row.MyTimeline.FrameWidth / 2, canvas.Bounds.Height / 2), main)!.Value;

        main.MouseMove(point);
        Run();

        // Over the tip, the pointer would leave the row and a click would go to the tip.
        Assert.True(GlobalState.Tooltip.IsOpen);
        var tip = (Visual)GlobalState.Tooltip.Host!;
        // The tip's bounds, moved into window coordinates, must not contain the pointer position.
        Assert.False(new Rect(tip.TranslatePoint(default, main)!.Value, tip.Bounds.Size).Contains(point));
    }

    [AvaloniaFact]
    public void DmxChannelsAreAddedEditedAndDeleted()
    {
        var (main, vm) = Open(800);
        var recording = vm.DeviceTimelines[0].CurrentRecording!;
        // Slots 7 and 1 are taken before the dialog suggests one.
        recording.AddDynamicFrames(new DMXInfo("Fog", 7, "#FF6000"), 100);
        recording.AddDynamicFrames(new DMXInfo("Haze", 1, "#FF6000"), 100);

        // The suggested slot is a free one.
        Menu(main, "Device", "Add DMX Channel");
        // With slots 1 and 7 taken, the dialog offers 8.
        Assert.Equal(8, WaitFor(() => Dialog as DMXSettingsModal).Slot);
        Answer("Save");
        Assert.Equal(3, recording.DynamicOutputInfo.Count);

        // From its row: a taken slot is refused, closing changes nothing, Delete is offered.
        DMXSettingsModal Settings()
        {
            var row = WaitFor(() => main.GetVisualDescendants().OfType<DeviceTimelineOutputRow>().FirstOrDefault(r => r.Output.Name == "Fog"));
            // The row's handler is called directly, with the row as sender.
            row.LaunchSettings(row, new RoutedEventArgs());
            return WaitFor(() => Dialog as DMXSettingsModal);
        }
        var modal = Settings();
        // Slot 1 belongs to Haze. Save is refused, so the same modal stays open and Fog keeps slot
        // 7.
        modal.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = 1;
        Answer("Save");
        Assert.Same(modal, Dialog);
        Assert.Equal(7, ((DMXInfo)recording.DynamicOutputInfo[0]).Slot);
        Click(modal.FindControl<Button>("CloseButton")!);
        // Closing added no history step, so this Ctrl+Z undoes the channel saved at the start and
        // leaves two channels.
        Press(main, Key.Z);
        Assert.Equal(2, recording.DynamicOutputInfo.Count);

        Click(Settings().FindControl<Button>("DeleteBtn")!);
        Answer("Yes");
        WaitFor(() => recording.DynamicOutputInfo.Count == 1 ? "" : null);
        // Undo of the delete puts Fog back ahead of Haze, in its old place.
        Press(main, Key.Z);
        Assert.Equal(new[] { "Fog", "Haze" }, recording.DynamicOutputInfo.Select(o => o.Name));
    }

    [AvaloniaFact]
    public void EveryEffectRendersItsOptionsAndWritesFrames()
    {
        var (main, vm) = Open(800);
        var recording = vm.DeviceTimelines[0].CurrentRecording!;
        // The recording is given two seconds of 220 Hz audio before any effect is listed.
        recording.AudioData = Mp3Encoder.Encode(Sine(2, 220));
        foreach (var name in new[] { "Output 1", "Output 7" })
        {
            var row = WaitFor(() => main.GetVisualDescendants().OfType<DeviceTimelineOutputRow>().FirstOrDefault(r => r.Output.Name == name));
            row.LaunchEffects(row, new RoutedEventArgs());
            var dialog = WaitFor(() => main.OwnedWindows.OfType<ApplyEffectDialog>().FirstOrDefault());
            var effects = dialog.GetVisualDescendants().OfType<Button>().Where(b => b.Tag is EffectBase).ToList();
            // The dialog must show one button for each effect that EffectCatalog builds for this
            // output.
            Assert.Equal(EffectCatalog.CreateFor(row.Output).Count, effects.Count);
            foreach (var button in effects)
            {
                Click(button);
                Assert.NotEmpty(dialog.FindControl<StackPanel>("EffectOptions")!.Children);
                // A buffer of 300 zero frames. An effect passes if it writes any positive value
                // into it.
                var frames = new List<int>(new int[300]);
                ((EffectBase)button.Tag!).Apply(frames);
                Assert.True(frames.Any(v => v > 0), ((EffectBase)button.Tag!).Name + " wrote nothing on " + name);
                // Back returns to the list so the next effect button can be clicked.
                Click(dialog.FindControl<Button>("BackButton")!);
            }

            var before = recording.Frames[row.OutputIndex].ToList();
            Click(effects[1]);
            Click(dialog.FindControl<Button>("ApplyButton")!);
            // This waits until the applied effect has changed the frames, then checks that one
            // Ctrl+Z restores them.
            WaitFor(() => recording.Frames[row.OutputIndex].SequenceEqual(before) ? null : "");
            Press(main, Key.Z);
            Assert.Equal(before, recording.Frames[row.OutputIndex]);
        }
    }

    [AvaloniaFact]
    public void WavAudioIsAddedPlayedAndUndone()
    {
        var (main, vm) = Open(800);
        // A unique name in the temp folder, deleted at the end of the test.
        var wav = Path.Combine(Path.GetTempPath(), "nortario-editing-" + Guid.NewGuid() + ".wav");
        File.WriteAllBytes(wav, WavWriter.ToBytes(Sine(1, 440)));
        ProjectFileTests.Picker.Install(main);
        ProjectFileTests.Picker.Answer = wav;
        var timeline = vm.DeviceTimelines[0];
        var recording = timeline.CurrentRecording!;

        Menu(main, "Device", "Add/Change Audio");
        // DecodedAudioData stays null until the chosen file has been loaded.
        WaitFor(() => recording.DecodedAudioData);
        // Kept as an MP3, as the controllers play, and the recording takes its length.
        Assert.InRange(Mp3Trimmer.LengthInMilliseconds(recording.AudioData), 900, 1200);
        // One second at 60 frames a second is about 60, with room for encoder padding.
        Assert.InRange(recording.FinalFrame, 50, 70);

        SharedTimelineState.SetCursorTime(0);
        // Space toggles playback. Modifiers must be None here, because Press defaults to Control.
        Press(main, Key.Space, KeyModifiers.None);
        WaitFor(() => vm.IsPlaying ? "" : null);
        // The playback clock is a dispatcher timer, so the dispatcher runs for a while.
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(400));
        Dispatcher.UIThread.PushFrame(frame);
        // 400 ms at 60 frames a second is about 24 frames. The cursor must have moved but must
        // still be inside the one-second recording.
        Assert.InRange(timeline.MyTimelineState.CursorFrame, 6, 59);
        Press(main, Key.Space, KeyModifiers.None);
        Assert.False(vm.IsPlaying);

        // One Ctrl+Z removes the audio entirely.
        Press(main, Key.Z);
        Assert.Null(recording.AudioData);
        File.Delete(wav);
    }

    // Each test starts as the program does, with a main window of its own, and picks its device
    // with File > New.
    private static (MainProgram, MainProgramViewModel) Open(int model)
    {
        FreshStart();
        // The window starts with its own view model for the same model, and a size that gives the
        // rows room to lay out.
        var main = new MainProgram { DataContext = MainProgramViewModel.CreateNewProgram(HardwareFactory.GetHardware(model, "first")!), Width = 1200, Height = 900 };
        main.Show();
        // Dialogs are opened through this window.
        DialogService.Initialize(main);
        // File > New replaces DataContext. Comparing against the old one tells when the new
        // program is in place.
        var old = main.DataContext;
        Menu(main, "File", "New");
        var select = WaitFor(() => main.OwnedWindows.OfType<SelectDeviceDialog>().FirstOrDefault());
        Click(select.GetVisualDescendants().OfType<Button>().First(b => b.Tag is IAbyssDevice d && d.ProductName.Contains("PC-" + model)));
        Click(select.FindControl<Button>("ContinueButton")!);
        var vm = WaitFor(() => main.DataContext != old ? main.DataContext as MainProgramViewModel : null);
        WaitFor(() => vm.DeviceTimelines.FirstOrDefault());
        // The first device is selected, so Device menu items act on it.
        vm.SelectedDevice = vm.DeviceTimelines[0];
        main.Activate();
        Run();
        return (main, vm);
    }

    /// <summary>
    /// NoInlining keeps the query's references to the row in this call's frame and out of the
    /// caller's. Otherwise the caller could keep the row alive during the collection loop.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference RowOf(MainProgram main, IDeviceProgram device) =>
        new(main.GetVisualDescendants().OfType<DeviceTimeline>().Single(row => row.DataContext!.DeviceProgramInfo == device));

    /// <summary>
    /// Mono samples at 44100 a second with amplitude 0.5. One second gives 44100 samples.
    /// </summary>
    private static PcmBuffer Sine(double seconds, double hz) =>
        new(Enumerable.Range(0, (int)(44100 * seconds)).Select(i => (float)(0.5 * Math.Sin(i * hz * 2 * Math.PI / 44100))).ToArray(), 44100, 1);

    /// <summary>
    /// Null while no dialog is open in the host named DialogHost.
    /// </summary>
    private static object? Dialog => DialogHost.GetDialogSession("DialogHost")?.Content;

    // clicks a menu item as the menu bar does
    private static void Menu(Window window, params string[] path)
    {
        // Each header is matched at one level, and the walk then steps into that item's submenu. A
        // leaf gives an empty list.
        IEnumerable<NativeMenuItemBase> items = NativeMenu.GetMenu(window)!.Items;
        NativeMenuItem item = null!;
        foreach (var header in path)
        {
            item = items.OfType<NativeMenuItem>().First(i => i.Header == header);
            items = item.Menu?.Items ?? [];
        }
        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
        Run();
    }

    // clicks the button with this text in the open dialog
    private static void Answer(string text) =>
        Click(WaitFor(() => (Dialog as Control)?.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == text)));

    private static void Click(Button button)
    {
        // Click is raised directly on the button without pointer input. Run then lets the handlers
        // finish.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run();
    }

    // a key pressed and released on what has the focus in the window
    private static void Press(Window window, Key key, KeyModifiers modifiers = KeyModifiers.Control)
    {
        // Keys go to the focused element, or to the window when nothing has focus.
        var target = window.FocusManager?.GetFocusedElement() as Interactive ?? window;
        target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });
        target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = key, KeyModifiers = modifiers });
        Run();
    }

    private static void Run()
    {
        // Five passes, because work queued by one pass, such as layout or bindings, is handled by
        // the next.
        for (int i = 0; i < 5; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }
}
