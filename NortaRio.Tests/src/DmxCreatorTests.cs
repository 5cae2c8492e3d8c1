/*
 * Drives the DMX Creator tool in a headless Avalonia session. Each test builds a new show with one
 * device through NewShow, opens an editor on it through Creator and patches fixtures through
 * AddFixtures. It then acts through the view model, or through simulated mouse input on a shown
 * window, and checks what lands on the device's recordings or the fixtures' frames. Pump runs the
 * UI dispatcher and the render timer for a span of wall-clock time, so that timer-driven playback,
 * recording and layout can move on. WaitFor and the Hung timeout come from UiWait.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NortaRio.Contracts.Devices;
using NortaRio.Devices.Hardware;
using NortaRio.Services;
using NortaRio.Tools;
using NortaRio.Tools.Common;
using NortaRio.Tools.DmxCreator;
using NortaRio.Tools.DmxCreator.Controls;
using NortaRio.Tools.DmxCreator.Dialogs;
using NortaRio.Tools.Dmx.Fixtures;
using NortaRio.Utils;
using NortaRio.ViewModels;
using static NortaRio.Tests.UiWait;

namespace NortaRio.Tests;

// The DMX Creator from a new show with a PC-800, as the program opens it after New Project.
public class DmxCreatorTests
{
    [AvaloniaFact]
    public void OpensFromToolsMenuAndFromAddDmxChannel()
    {
        var (main, host, device) = NewShow();
        var tools = NativeMenu.GetMenu(main)!.Items.OfType<NativeMenuItem>().First(i => i.Header == "Tools");
        Assert.Contains(tools.Menu!.Items.OfType<NativeMenuItem>(), i => i.Header == "DMX Creator");

        // What the DMX channel dialog's "Add Fixtures with DMX Creator" button publishes.
        PubSubService.Publish(PubSubService.OPEN_DMX_CREATOR, device.Hardware.DeviceId);
        // The window is not assumed to open at once on publishing, so WaitFor polls the main
        // window's owned windows until a DmxCreatorWindow appears and returns it.
        var window = WaitFor(() => main.OwnedWindows.OfType<DmxCreatorWindow>().FirstOrDefault());
        Assert.Same(device, window.Editor.SelectedDevice);
        Assert.Equal("Ambient", window.Editor.SelectedRecording.Name);

        // Tools > DMX Creator on an open window brings the same one forward.
        var tool = ToolRegistry.All.OfType<DmxCreatorTool>().Single();
        // The returned task is discarded rather than awaited; the assert that follows only checks
        // that no second DMX Creator window was added.
        _ = ToolsMenu.OpenAsync(tool, host, tool.OpenAsync);
        Assert.Single(main.OwnedWindows.OfType<DmxCreatorWindow>());
        window.Close();
    }

    [AvaloniaFact]
    public void AddFixtureGoesOnEveryRecordingAndRefusesAClash()
    {
        var (_, host, device) = NewShow();
        var editor = Creator(host);
        AddFixtures(editor, "generic-drgb", 2);

        // Two Dimmer + RGB fixtures give eight dynamic outputs on every recording of the device,
        // four channels each (2 × 4 = 8).
        Assert.All(device.Recordings, r => Assert.Equal(8, r.DynamicOutputInfo.Count));
        Assert.Equal(["Dimmer + RGB 1", "Dimmer + RGB 2"], editor.Fixtures.Select(f => f.Name));
        Assert.True(WindowUtils.UnsavedChanges);

        var clash = new AddFixtureModel(editor.Library, editor) { SelectedProfile = editor.Library.Find("generic-drgb") };
        // With addresses 1 to 8 taken by the two fixtures, a fresh dialog proposes 9 as the next
        // free start address.
        Assert.Equal(9, clash.StartAddress);
        // Address 3 overlaps the first fixture, so the dialog refuses to add and names the
        // clashing address.
        clash.StartAddress = 3;
        Assert.False(clash.CanAdd);
        Assert.Contains("DMX 3 is already used", clash.AddressText);
    }

    [AvaloniaFact]
    public void CustomFixtureIsKeptExportedAndImported()
    {
        var (_, host, _) = NewShow();
        var editor = Creator(host);
        var build = new CustomFixtureModel(null) { Name = "Skull Eyes" };
        build.Channels[0].Role = RoleChoice.All.First(r => r.Role == ChannelRole.Intensity);
        // Two named ranges are written here, which is why the imported profile's first channel is
        // expected to have two ranges.
        build.Channels[0].RangesText = "Off 0-9, On 10-255";
        var dialog = new AddFixtureModel(editor.Library, editor);
        // SaveCustom stores the built profile in the library and also selects it in the dialog, as
        // the Assert.Same checks.
        dialog.SaveCustom(build.Build()!);
        var saved = Assert.Single(editor.Library.Custom);
        Assert.Same(saved, dialog.SelectedProfile);

        // The profile is written out before it is deleted, so the round trip through FixtureFile
        // is the only way it can come back.
        var file = FixtureFile.Write(saved);
        dialog.DeleteCustom(saved);
        Assert.Empty(editor.Library.Custom);
        // The single profile read from the file is imported with the flag set to true and passed
        // to ShowImported, which selects it.
        dialog.ShowImported([editor.Library.ImportCustom(Assert.Single(FixtureFile.Read(file)), true)]);
        Assert.Equal("Skull Eyes", dialog.SelectedProfile!.Name);
        Assert.Equal(2, dialog.SelectedProfile.Channels[0].Ranges.Count);
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task FixturesAreRenamedReaddressedTintedAndRemoved()
    {
        var (_, host, device) = NewShow();
        var window = new DmxCreatorWindow(Creator(host));
        // The window is shown with host.Owner, so the confirm dialog opened by the removal becomes
        // one of its owned windows, where WaitFor looks for it.
        window.Show(host.Owner);
        var editor = window.Editor;
        AddFixtures(editor, "generic-dimmer", 2);

        var lamp = editor.Fixtures[0];
        editor.SelectFixture(lamp);
        lamp.Name = "Skull";
        // Start address and tint are set on the selected fixture; every recording must then carry
        // an output tagged with the new name, at slot 20, with Red written as "#FF0000".
        editor.PrimaryStartAddress = 20;
        editor.PrimaryTint = Avalonia.Media.Colors.Red;
        Assert.All(device.Recordings, r => Assert.Contains(r.DynamicOutputInfo,
            o => o.Metadata[FixturePatch.TagName] == "Skull" && o.Slot == 20 && o.Color == "#FF0000"));

        // Removal waits for confirmation, so it is started without await, the dialog's confirm
        // button is clicked, and only then is the task awaited.
        var removing = editor.RemoveSelectedAsync();
        WaitFor(() => window.OwnedWindows.OfType<ConfirmDialog>().FirstOrDefault())
            .FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await removing;
        // Of the two single-channel dimmers only the unselected one is left, so each recording
        // keeps exactly one output.
        Assert.All(device.Recordings, r => Assert.Single(r.DynamicOutputInfo));
        window.Close();
    }

    [AvaloniaFact]
    public void AClickOnTheEmptyStageClearsTheSelection()
    {
        var (_, host, _) = NewShow();
        var window = new DmxCreatorWindow(Creator(host));
        window.Show(host.Owner);
        var editor = window.Editor;
        AddFixtures(editor, "generic-dimmer", 1);
        editor.SelectFixture(editor.Fixtures[0]);
        Pump(100);

        // Right of the last lamp.
        var stage = window.FindControl<StagePreview>("Stage")!.FindAncestorOfType<ScrollViewer>()!;
        // A point 20 px in from the right edge of the stage's scroll viewer and 30 px down, in
        // window coordinates, lies past the only lamp.
        var empty = stage.TranslatePoint(new Point(stage.Bounds.Width - 20, 30), window)!.Value;
        window.MouseDown(empty, MouseButton.Left);
        window.MouseUp(empty, MouseButton.Left);
        Assert.Empty(editor.SelectedFixtures);
        window.Close();
    }

    [AvaloniaFact]
    public void ProgrammerWritesOntoTheSelectedStretch()
    {
        var (_, host, _) = NewShow();
        var editor = Creator(host);
        AddFixtures(editor, "generic-rgb", 1);
        // The stretch runs from 1 s to 2 s. With blue on the third channel, at 30 fps frame 29
        // stays 0, frames 30 and 59 are 255, and frame 60 is 0 again.
        editor.SetTimeRange(1, 2);
        editor.ApplySwatch(ColorSwatch.Defaults.First(s => s.Name == "Blue"));

        var blue = editor.Fixtures[0].Frames[2];
        int fps = editor.Fps;
        Assert.Equal([0, 255, 255, 0], new[] { fps - 1, fps, 2 * fps - 1, 2 * fps }.Select(f => blue[f]));
        // After the write the program is expected to be 2 seconds long.
        Assert.Equal(2, editor.ProgramSeconds);
    }

    [AvaloniaFact]
    public void EffectsWriteWithStagger()
    {
        var (_, host, _) = NewShow();
        var editor = Creator(host);
        // The editor takes up the shared program cursor, which earlier tests may have left away from 0.
        editor.Playhead = 0;
        AddFixtures(editor, "generic-dimmer", 2);
        editor.EffectsExpanded = true;
        editor.SelectedEffect = editor.Effects.First(e => e.Name == "Strobe");
        // LookFull sets the look at full, so the strobe swings between 0 and 255, the only two
        // values found in the first two seconds.
        editor.LookFull();
        editor.Stagger = 0.1;
        editor.AddToTimeline();

        int fps = editor.Fps;
        var first = editor.Fixtures[0].Frames[0];
        var second = editor.Fixtures[1].Frames[0];
        Assert.Equal([0, 255], first.Take(2 * fps).Distinct().Order());
        Assert.NotEqual(first.Take(fps), second.Take(fps));
        // A stagger of 0.1 s is fps / 10 frames (3 at 30 fps): frame i of the second fixture must
        // equal frame i + fps / 10 of the first.
        Assert.Equal(first.Skip(fps / 10).Take(fps), second.Take(fps));
    }

    [AvaloniaFact]
    public void LanesPickAStretchDrawLevelsAndZoom()
    {
        var (_, host, _) = NewShow();
        var window = new DmxCreatorWindow(Creator(host));
        window.Show(host.Owner);
        var editor = window.Editor;
        AddFixtures(editor, "generic-dimmer", 1);
        Pump(100);
        var lanes = window.GetVisualDescendants().OfType<FixtureLanes>().Single();
        // The editor's viewport width must follow the lanes' laid-out width, which TimeToX then
        // relies on when turning seconds into x.
        Assert.Equal(lanes.Bounds.Width, editor.ViewportWidth);
        // Converts a time in seconds and a y within the lanes into the window coordinates that the
        // mouse helpers take.
        Point At(double seconds, double y) => lanes.TranslatePoint(new Point(editor.TimeToX(seconds), y), window)!.Value;

        // Across the fixture's own lane: a stretch.
        Drag(window, At(1, 20), At(3, 20));
        Assert.Equal(1, editor.SelectionStart!.Value, 1);
        Assert.Equal(2, editor.SelectionLength, 1);

        // On its opened channel: the level drawn, full at the top of the row.
        double top = PatchedFixture.LaneHeight + 2;
        Drag(window, At(4, top), At(5, top));
        Assert.Equal(255, editor.Fixtures[0].ValueAt(0, (int)(4.5 * editor.Fps)));

        double zoom = editor.PixelsPerSecond;
        // Wheel up with Control held is expected to zoom in, raising pixels per second.
        window.MouseWheel(At(2, 20), new Vector(0, 1), RawInputModifiers.Control);
        Assert.True(editor.PixelsPerSecond > zoom);
        window.Close();
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task PlaysAndRecordsATakeFromTheFaders()
    {
        var (_, host, _) = NewShow();
        var editor = Creator(host);
        AddFixtures(editor, "generic-dimmer", 1);
        // The recording is set to two seconds of frames, so playback and the take have room to
        // run.
        host.SetRecordingLength(editor.Target, 2 * editor.Fps);

        await editor.TogglePlayAsync();
        Pump(300);
        Assert.True(editor.Playhead > 0);
        editor.Stop();
        // Stop puts the playhead back at 0 rather than leaving it where playback was.
        Assert.Equal(0, editor.Playhead);

        await editor.ToggleRecordAsync();
        // The fader is moved while recording, so the take holds 200 from early on; it is read back
        // 0.1 s in, at frame fps / 10.
        editor.Controls[0].Value = 200;
        Pump(300);
        await editor.ToggleRecordAsync();
        Assert.False(editor.IsRecording);
        Assert.Equal(200, editor.Fixtures[0].ValueAt(0, editor.Fps / 10));
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task ArtNetDrivesThePreviewAndRecordsArmedFixtures()
    {
        var (_, host, _) = NewShow();
        var editor = Creator(host);
        AddFixtures(editor, "generic-dimmer", 2);
        // The second fixture is disarmed: its live value still follows Art-Net, but the take must
        // leave it at 0.
        editor.Fixtures[1].IsArmed = false;
        editor.IsArtNetOn = true;
        using var console = new UdpClient();
        // Builds an 18-byte header followed by 512 channel bytes and sends it to the loopback
        // address on port 6454. The first two channel bytes, 180 and 90, are the values the
        // asserts expect on the two dimmers.
        void Send() { var dmx = new byte[18 + 512]; "Art-Net\0"u8.CopyTo(dmx); dmx[9] = 0x50; dmx[11] = 14; dmx[16] = 2; dmx[18] = 180; dmx[19] = 90; console.Send(dmx, dmx.Length, "127.0.0.1", 6454); }

        // Each poll resends a packet and calls UpdateLive by hand, and returns "" only to end the
        // wait once the first fixture shows 180.
        WaitFor(() => { Send(); editor.UpdateLive(); return editor.Fixtures[0].Live[0] == 180 ? "" : null; });
        Assert.Equal(90, editor.Fixtures[1].Live[0]);

        await editor.ToggleRecordAsync();
        // Ten packets, about 30 ms apart, give the recorder input across several frames.
        for (int i = 0; i < 10; i++) { Send(); Pump(30); }
        await editor.ToggleRecordAsync();
        Assert.Equal(180, editor.Fixtures[0].ValueAt(0, 1));
        Assert.Equal(0, editor.Fixtures[1].ValueAt(0, 1));
        // The editor is disposed at the end, since Art-Net was switched on for it.
        editor.Dispose();
    }

    [AvaloniaFact]
    public void UndoAndRedo()
    {
        var (_, host, _) = NewShow();
        var editor = Creator(host);
        AddFixtures(editor, "generic-dimmer", 1);
        editor.SetTimeRange(0, 1);
        editor.LookFull();

        // The first undo takes back the full look and the second the added fixture; two redos
        // restore both, in that order. Frame 10 lies inside the first second at any rate above 10
        // fps.
        editor.Undo();
        Assert.Equal(0, editor.Fixtures[0].ValueAt(0, 10));
        editor.Undo();
        Assert.Empty(editor.Fixtures);
        editor.Redo();
        editor.Redo();
        Assert.Equal(255, editor.Fixtures[0].ValueAt(0, 10));
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task EditsSurviveSaveAndReopen()
    {
        var (main, host, _) = NewShow();
        var editor = Creator(host);
        AddFixtures(editor, "generic-rgb", 1);
        editor.SetTimeRange(0, 1);
        editor.ApplySwatch(ColorSwatch.Defaults.First(s => s.Name == "Red"));

        var show = (MainProgramViewModel)main.DataContext!;
        // A unique temporary path keeps this save apart from any other run.
        show.SaveLocation = Path.Combine(Path.GetTempPath(), $"dmx-{Guid.NewGuid():N}.abs");
        Assert.True(await show.SaveProgram());
        var reopened = await MainProgramViewModel.LoadSavedProgram(show.SaveLocation);
        // The reopened show holds new objects, so the recording is matched by KnownRecordingId,
        // not by reference.
        var recording = reopened!.Program.Devices[0].Recordings.Single(r => r.KnownRecordingId == editor.SelectedRecording.KnownRecordingId);
        // FixturePatch.Read rebuilds the patched fixtures from the reopened recording's outputs;
        // the name, level and the RGB's first channel role must all survive.
        var fixture = Assert.Single(FixturePatch.Read(recording));
        Assert.Equal(editor.Fixtures[0].Name, fixture.Name);
        Assert.Equal(255, fixture.ValueAt(0, 10));
        Assert.Equal(ChannelRole.Red, fixture.Channels[0].Role);
    }

    // A new show with one PC-800, shown as New Project shows it, and a host for its tools.
    private static (MainProgram Main, MainProgramToolHost Host, IDeviceProgram Device) NewShow()
    {
        FreshStart();
        // The device gets a fresh GUID as its id, and the view model is built as New Project
        // builds it.
        var main = new MainProgram { DataContext = MainProgramViewModel.CreateNewProgram(new PC800 { DeviceId = Guid.NewGuid().ToString() }) };
        main.Show();
        // Dialogs need the shown main window set up before any test opens one; RunJobs then
        // flushes the UI work queued by showing it.
        DialogService.Initialize(main);
        Dispatcher.UIThread.RunJobs();
        return (main, new MainProgramToolHost(main), ((MainProgramViewModel)main.DataContext).Program.Devices[0]);
    }

    private static DmxCreatorViewModel Creator(IToolHost host)
        => new(host, new DmxCreatorSession(new FixtureLibrary(Path.Combine(Path.GetTempPath(), $"fixtures-{Guid.NewGuid():N}.json"))));

    private static void AddFixtures(DmxCreatorViewModel editor, string profileId, int count)
    {
        // Goes through the same dialog model as the UI: the profile is looked up by id, the count
        // is set, and the built request is handed to the editor.
        var dialog = new AddFixtureModel(editor.Library, editor) { SelectedProfile = editor.Library.Find(profileId) };
        dialog.Count = count;
        editor.AddFixtures(dialog.BuildRequest()!);
    }

    private static void Drag(Window window, Point from, Point to)
    {
        window.MouseDown(from, MouseButton.Left);
        // Four moves at quarter steps between the points let move handlers see the drag progress
        // instead of a bare press and release.
        for (int i = 1; i <= 4; i++) window.MouseMove(from + (to - from) * i / 4);
        window.MouseUp(to, MouseButton.Left);
    }

    private static void Pump(int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            System.Threading.Thread.Sleep(5);
        }
    }
}
