/*
 * Headless tests of the sound editor. Most of them open it through OpenEditor and drive it with
 * simulated mouse, wheel and drag-and-drop input at window points computed from timeline times,
 * then check the SoundEditorViewModel's clips, selection, zoom and scroll. Tone builds sine
 * sources, and Drag sends a press, two moves and a release. One test opens the editor for a device
 * through the tools menu and applies the mix, checking through TimelineHistory that the change
 * undoes in one step. Another records a take from a capture device.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using NortaRio.Contracts.Devices;
using NortaRio.Devices;
using NortaRio.Services.History;
using NortaRio.Tools;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Editing;
using NortaRio.Tools.Audio.Encoding;
using NortaRio.Tools.Common;
using NortaRio.Tools.Common.Controls;
using NortaRio.Tools.SoundEditor;
using NortaRio.Tools.SoundEditor.Record;
using NortaRio.Tools.SoundEditor.Timeline;
using NortaRio.ViewModels;
using static NortaRio.Tests.UiWait;

namespace NortaRio.Tests;

public class SoundEditorTests
{
    [AvaloniaFact]
    public void TheTimelineSelectsMovesTrimsFadesScrollsAndZooms()
    {
        var (window, editor, timeline) = OpenEditor();
        var clip = editor.AddGeneratedSound(Tone("tone", 2), 0);
        // The selection is cleared after adding, so the click below has to select the clip itself.
        editor.SelectedClipId = null;
        Dispatcher.UIThread.RunJobs();
        // Once layout has run, the viewport width equals the timeline's width, so TimeToX
        // positions land on the control.
        Assert.Equal(timeline.Bounds.Width, editor.ViewportWidth);
        // Turns a time into window coordinates: TimeToX gives x inside the timeline, y defaults to
        // 60, and TranslatePoint maps the point into the window, where the simulated mouse events
        // are delivered.
        Point At(double seconds, double y = 60) => timeline.TranslatePoint(new Point(editor.TimeToX(seconds), y), window)!.Value;

        window.MouseDown(At(1), MouseButton.Left);
        window.MouseUp(At(1), MouseButton.Left);
        Assert.Equal(clip.Id, editor.SelectedClipId);

        // A move lands on the playhead when it comes within a few pixels of it, and undoes in one step.
        editor.Playhead = 0.5;
        // Without snapping, dragging from 1 s to 1.49 s would move the start from 0 to 0.49; the
        // playhead at 0.5 is close enough that the clip lands on 0.5.
        Drag(window, At(1), At(1.49));
        Assert.Equal(0.5, clip.Start, 6);
        editor.Undo();
        // Assert.Single also checks that the undo left exactly one clip in the project.
        clip = Assert.Single(editor.Project.AllClips);
        Assert.Equal(0, clip.Start);

        // The drag starts one pixel inside the clip's right edge at 2 s and ends at 1.5 s, which
        // trims the end to SourceOut 1.5.
        Drag(window, At(2) - new Point(1, 0), At(1.5));
        Assert.Equal(1.5, clip.SourceOut, 1);
        // Four pixels right of the start and 52 pixels above y = 60 (so y = 8) is the fade-in
        // handle; dragging it by 0.5 s sets FadeIn to about 0.5.
        Drag(window, At(0) + new Point(4, -52), At(0.5) + new Point(4, -52));
        Assert.Equal(0.5, clip.FadeIn, 1);

        var zoom = editor.PixelsPerSecond;
        // Wheeling up with Control zooms in, which raises PixelsPerSecond; wheeling down without
        // modifiers scrolls later in time.
        window.MouseWheel(At(1), new Vector(0, 3), RawInputModifiers.Control);
        Assert.True(editor.PixelsPerSecond > zoom);
        var scroll = editor.ScrollSeconds;
        window.MouseWheel(At(1), new Vector(0, -1));
        Assert.True(editor.ScrollSeconds > scroll);
    }

    [AvaloniaFact]
    public void ADuplicateIsAClipOfItsOwn()
    {
        var (window, editor, _) = OpenEditor();
        var clip = editor.AddGeneratedSound(Tone("tone", 1), 0);
        editor.DuplicateSelected();
        // The duplicate becomes the selection and has an id of its own.
        Assert.NotEqual(clip.Id, editor.SelectedClipId);
        // Deleting the selected copy leaves the original.
        editor.DeleteSelected();
        Assert.Same(clip, Assert.Single(editor.Project.AllClips));
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task FilesDroppedOnTheTimelineLandWhereTheyAreDropped()
    {
        var (window, editor, timeline) = OpenEditor();
        editor.AddGeneratedSound(Tone("tone", 2), 0);
        var file = Path.Combine(Path.GetTempPath(), $"drop-{Guid.NewGuid():N}.wav");
        // A 0.2 s beep is written as a WAV under a unique temp name, and the file name becomes the
        // clip's name.
        File.WriteAllBytes(file, WavWriter.ToBytes(Tone("beep", 0.2).Audio));
        var transfer = new DataObject();
        transfer.Set(DataFormats.FileNames, new[] { file });

        // Below the only lane: a new track at that time.
        var spot = timeline.TranslatePoint(new Point(editor.TimeToX(1.25), 180), window)!.Value;
        // DragEnter is sent before Drop, as a real drag would do.
        window.DragDrop(spot, RawDragEventType.DragEnter, transfer, DragDropEffects.Copy);
        window.DragDrop(spot, RawDragEventType.Drop, transfer, DragDropEffects.Copy);
        await UntilAsync(() => editor.Project.Tracks.Count == 2);

        var dropped = Assert.Single(editor.Project.Tracks[1].Clips);
        Assert.Equal(Path.GetFileNameWithoutExtension(file), dropped.Name);
        Assert.Equal(1.25, dropped.Start, 1);
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task TheDevicesEditorAppliesTheMixToItsRecordingAsOneUndoStep()
    {
        // What the waveform button of a device's Audio row leads to, over the program's own host.
        FreshStart();
        var program = new AbyssProgram();
        var device = program.AddDevice(HardwareFactory.GetHardware(410, Guid.NewGuid().ToString())!);
        var main = new Window { DataContext = new MainProgramViewModel(program) };
        main.Show();
        var host = new MainProgramToolHost(main);
        var tool = ToolRegistry.All.OfType<SoundEditorTool>().Single();
        // The task is not awaited; the editor window is found instead among the main window's
        // owned windows.
        _ = ToolsMenu.OpenAsync(tool, host, h => tool.OpenForAsync(h, device));
        var window = WaitFor(() => main.OwnedWindows.OfType<SoundEditorWindow>().FirstOrDefault());
        var editor = window.Editor;
        var target = Assert.IsType<AudioTarget>(editor.SelectedTarget);
        Assert.Same(device, target.Device);
        Assert.False(target.HasAudio);

        editor.AddGeneratedSound(Tone("tone", 1), 0);
        await editor.ApplyToTargetAsync();

        Assert.True(target.HasAudio);
        Assert.NotNull(target.SoundProject);
        // The applied mix comes from a 1 s tone, so the recording is expected to last more than
        // 0.9 s.
        Assert.True(target.ProgramSeconds > 0.9);
        Assert.False(editor.HasUnsentWork);
        // A single undo removes the audio, so applying counts as one history step.
        TimelineHistory.Undo();
        Assert.False(target.HasAudio);
        // Clears the shared history so later tests start without these steps.
        TimelineHistory.Clear();
    }

    [AvaloniaFact(Timeout = Hung)]
    public async Task ARecordedTakeLandsAtThePlayhead()
    {
        // Needs a capture device: on a machine without one, the PulseAudio stand-in of the README.
        var (window, editor, _) = OpenEditor();
        editor.AddGeneratedSound(Tone("tone", 2), 0);
        editor.Playhead = 1.5;
        var recorder = new RecordSoundViewModel(editor);
        var record = new RecordSoundWindow(recorder);
        record.Show(window);
        Dispatcher.UIThread.RunJobs();
        // The message shown on failure is the recorder's error text.
        Assert.True(recorder.HasMicrophone, recorder.Error);
        // The meter moves once sound comes in.
        await UntilAsync(() => recorder.Level > 0);

        await recorder.ToggleRecordingAsync();
        // About 600 ms of recording; the take's duration is then only required to fall between 0.3
        // and 3 s.
        await Task.Delay(600);
        await recorder.ToggleRecordingAsync();
        await UntilAsync(() => editor.Project.Tracks.Count == 2);

        var take = Assert.Single(editor.Project.Tracks[1].Clips);
        Assert.Equal("Recording 1", take.Name);
        // The take starts at the playhead, 1.5, on a new second track.
        Assert.Equal(1.5, take.Start);
        Assert.InRange(take.Duration, 0.3, 3);
        record.Close();
    }

    [Fact]
    public void TimesRoundBeforeTheMinuteIsTaken()
    {
        // 59.6 rounds to 60 before minutes are split off, which gives "1:00" rather than "0:60";
        // 59.9996 rounds the same way at millisecond precision.
        Assert.Equal("1:00", TimeRuler.FormatTime(59.6, precise: false));
        Assert.Equal("1:00.000", TimeRuler.FormatTime(59.9996));
    }

    private static (SoundEditorWindow, SoundEditorViewModel, TimelineView) OpenEditor()
    {
        FreshStart();
        var editor = new SoundEditorViewModel(new DesignToolHost());
        var window = new SoundEditorWindow(editor);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The timeline control is looked up by its name, "Timeline".
        return (window, editor, window.FindControl<TimelineView>("Timeline")!);
    }

    // closes without the unsent-work prompt, so no window of these tests is left to catch later dialogs
    private static void Close(SoundEditorWindow window)
    {
        foreach (var track in window.Editor.Project.Tracks) track.Clips.Clear();
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

    // a mono sine, as a sound the editor holds
    private static SoundSource Tone(string name, double seconds)
    {
        // 44100 samples per second: two seconds gives 88200 samples of a 440 Hz sine at amplitude
        // 0.5.
        var samples = new float[(int)(seconds * 44100)];
        for (var i = 0; i < samples.Length; i++) samples[i] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 44100);
        return new SoundSource(name, new PcmBuffer(samples, 44100, 1));
    }

    private static void Drag(Window window, Point from, Point to)
    {
        window.MouseDown(from, MouseButton.Left);
        // The extra move to the midpoint makes the drag arrive in two steps.
        window.MouseMove(from + (to - from) / 2);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
    }
}
