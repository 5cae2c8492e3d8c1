using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MidiPadStandIn;
using NortaRio.Contracts;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Devices;
using NortaRio.Midi;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.History;
using static NortaRio.Tests.UiWait;

namespace NortaRio.Tests;

public class LiveRecordingTests
{
    [AvaloniaFact]
    public void ATakeIsOneUndoStepAndLeavesLockedOutputsAlone()
    {
        // The PC-410 test device for this take.
        var (program, device) = NewProgram(410);
        var recording = device.Recordings[0];
        recording.FinalFrame = 10;
        // Output 1 is locked and already holds a 7 at frame 3. Clearing history means the take is
        // the only undo step.
        recording.ToggleLock(device.OutputInfo[1].HardwareId);
        recording.Frames[1][3] = 7;
        TimelineHistory.Clear();

        // What Record does: arm, start, then the cursor passes while keys 1 and 2 are held.
        LiveRecordingService.Arm(device, recording, 0);
        LiveRecordingService.Start();
        // Both keys are accepted even though output 1 is locked. The lock shows only in what
        // WriteFrames writes.
        Assert.True(LiveRecordingService.KeyDown(Key.D1, program));
        Assert.True(LiveRecordingService.KeyDown(Key.D2, program));
        // The cursor runs to frame 5 with both keys held. Output 0 gets 255 at frame 5, and locked
        // output 1 keeps its 7 at frame 3.
        LiveRecordingService.WriteFrames(device, recording, 5);
        LiveRecordingService.Stop();

        Assert.Equal(255, recording.Frames[0][5]);
        Assert.Equal([0, 0, 0, 7, 0, 0], recording.Frames[1].Take(6));
        // A single Undo clears the whole take and leaves nothing more to undo.
        Assert.NotNull(TimelineHistory.Undo());
        Assert.All(recording.Frames[0].Take(6), value => Assert.Equal(0, value));
        Assert.False(TimelineHistory.CanUndo);
    }

    [AvaloniaFact]
    public void ATakeReachingTheOldEndClearsWhatLayPastItButNotLockedOutputs()
    {
        var (_, device) = NewProgram(410);
        var recording = device.Recordings[0];
        // The old end is frame 4. Both outputs hold values at frame 6, past it.
        recording.FinalFrame = 4;
        recording.ToggleLock(device.OutputInfo[1].HardwareId);
        recording.Frames[0][6] = 9;
        recording.Frames[1][6] = 7;

        LiveRecordingService.Arm(device, recording, 0);
        LiveRecordingService.Start();
        // The take reaches frame 4, the old end. Frame 6 of unlocked output 0 is cleared, and
        // locked output 1 keeps its 7.
        LiveRecordingService.WriteFrames(device, recording, 4);
        LiveRecordingService.Stop();

        Assert.Equal(0, recording.Frames[0][6]);
        Assert.Equal(7, recording.Frames[1][6]);
    }

    [AvaloniaFact]
    public void DmxChannelsHeldByTheirOwnKeyOrPadRecordFullOn()
    {
        var (program, device) = NewProgram(800);
        var recording = device.Recordings[0];
        // Fog is played by the F key and Haze by MIDI note 3. Both channels are the length of the
        // hardware's frame limit.
        recording.AddDynamicFrames(new DMXInfo("Fog", 7) { RecordKey = nameof(Key.F) }, device.Hardware.MaxFrames);
        recording.AddDynamicFrames(new DMXInfo("Haze", 8) { RecordKey = LiveRecordingService.RecordKeyFor(MidiAddress.Note(3)) }, device.Hardware.MaxFrames);

        LiveRecordingService.Arm(device, recording, 0);
        LiveRecordingService.Start();
        // A single & runs MidiDown even when KeyDown returns false, so both channels are held.
        bool held = LiveRecordingService.KeyDown(Key.F, program) & LiveRecordingService.MidiDown(MidiAddress.Note(3), program);
        LiveRecordingService.WriteFrames(device, recording, 3);
        LiveRecordingService.Stop();

        Assert.True(held);
        Assert.Equal(255, recording.DynamicFrames[0][3]);
        Assert.Equal(255, recording.DynamicFrames[1][3]);
    }

    [AvaloniaFact]
    public void WhatPlaysWhileADeviceIsFoldedIsLeftAlone()
    {
        var (_, device) = NewProgram(410);
        var recording = device.Recordings[0];
        // SetRecords takes the device id to switch the device's recording off while it is folded.
        string id = device.Hardware.DeviceId;
        recording.FinalFrame = 30;
        recording.Frames[0][12] = 9;

        // Folded part way through a take, and unfolded again.
        LiveRecordingService.Arm(device, recording, 0);
        LiveRecordingService.Start();
        LiveRecordingService.WriteFrames(device, recording, 5);
        LiveRecordingService.SetRecords(id, false);
        // Frames written between 5 and 15 fall while the device is folded, so frame 12 must keep
        // its 9.
        LiveRecordingService.WriteFrames(device, recording, 15);
        LiveRecordingService.SetRecords(id, true);
        LiveRecordingService.WriteFrames(device, recording, 18);
        LiveRecordingService.Stop();
        Assert.Equal(9, recording.Frames[0][12]);

        // A take that stopped short of the end, then one the device sat out folded until playback
        // had passed that end.
        recording.FinalFrame = 10;
        LiveRecordingService.Arm(device, recording, 0);
        LiveRecordingService.Start();
        // This take is stopped at once without writing, short of the end at 10.
        LiveRecordingService.Stop();
        recording.FinalFrame = 40;
        recording.Frames[0][20] = 9;
        LiveRecordingService.SetRecords(id, false);
        LiveRecordingService.Arm(device, recording, 0);
        LiveRecordingService.Start();
        // The device is unfolded only after arming, and writing stops at 12. Frame 20 lies past
        // that write, so it must keep its 9.
        LiveRecordingService.SetRecords(id, true);
        LiveRecordingService.WriteFrames(device, recording, 12);
        LiveRecordingService.Stop();
        Assert.Equal(9, recording.Frames[0][20]);
    }

    [AvaloniaFact]
    public void ATakeLeavesOutputsTheRecordingExcludesAlone()
    {
        // A PC-210's outputs are left out of its Ambient recording.
        var (program, device) = NewProgram(210);
        // The Ambient recording is found by its known id, not by position.
        var ambient = device.Recordings.First(r => r.KnownRecordingId == KnownRecordingsIDs.Ambient.Id);
        int length = ambient.FinalFrame;

        LiveRecordingService.Arm(device, ambient, 0);
        LiveRecordingService.Start();
        // The key is still accepted, yet frame 5 of output 0 stays 0 and the length is unchanged.
        Assert.True(LiveRecordingService.KeyDown(Key.D1, program));
        LiveRecordingService.WriteFrames(device, ambient, 5);
        LiveRecordingService.Stop();

        Assert.Equal(0, ambient.Frames[0][5]);
        Assert.Equal(length, ambient.FinalFrame);
    }

    [AvaloniaFact]
    public void RecordingPadLocksAndPlaysOutputs()
    {
        var (program, device) = NewProgram(410);
        SharedTimelineState.SelectedRecording = program.AvailableRecordings[0];
        // This is the device's recording for the recording selected just above.
        var recording = SharedTimelineState.ShownRecordingOf(device)!;
        var owner = new Window();
        owner.Show();
        // The pad dialog is owned by a plain window, not the main program.
        RecordingPadService.Open(owner, program, false);
        var pad = WaitFor(() => owner.OwnedWindows.OfType<RecordingPadDialog>().FirstOrDefault());
        Button Find(string text) => WaitFor(() => pad.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == text));

        // Not recording, a click locks the output.
        Click(pad, Find("Output 1"));
        Assert.True(recording.IsLocked(device.OutputInfo[0].HardwareId));

        // Recording, holding an output's pad, or its key, plays it.
        LiveRecordingService.Start();
        var output2 = Find("Output 2");
        // Holding the Output 2 pad turns on the output at index 1. Key 3 turns on index 2.
        pad.MouseDown(Middle(pad, output2), MouseButton.Left);
        Assert.True(LiveRecordingService.IsOn(device.OutputInfo[1]));
        pad.KeyPress(Key.D3, RawInputModifiers.None, PhysicalKey.Digit3, "3");
        Assert.True(LiveRecordingService.IsOn(device.OutputInfo[2]));
        // Both outputs are held up to frame 2, so both get 255 there.
        LiveRecordingService.WriteFrames(device, recording, 2);
        pad.MouseUp(Middle(pad, output2), MouseButton.Left);
        pad.KeyRelease(Key.D3, RawInputModifiers.None, PhysicalKey.Digit3, "3");
        // Releasing the pad and the key turns both outputs off.
        Assert.False(LiveRecordingService.IsOn(device.OutputInfo[1]) || LiveRecordingService.IsOn(device.OutputInfo[2]));
        LiveRecordingService.Stop();
        Assert.Equal(255, recording.Frames[1][2]);
        Assert.Equal(255, recording.Frames[2][2]);
        pad.Close();
    }

    [AvaloniaFact]
    public void MidiPadIsGreetedDrivesOutputsLearnsAndIsNoticedUnplugged()
    {
        var root = Directory.CreateTempSubdirectory("midi-pad-").FullName;
        Environment.SetEnvironmentVariable("NORTARIO_ALSA_ROOT", root);
        var (program, device) = NewProgram(800);
        var note = device.OutputInfo[0];
        var fader = device.OutputInfo[6];
        // Output 0 follows pad note 0, and output 6 follows the pad's first fader.
        note.RecordKey = LiveRecordingService.RecordKeyFor(MidiAddress.Note(0));
        fader.RecordKey = LiveRecordingService.RecordKeyFor(MidiAddress.Control(StandInPad.FirstFader));
        MidiPadService.Start();
        MidiPadService.Program = program;
        try
        {
            using var pad = new StandInPad(root);
            // This waits for a connection, at least one greeting to the pad, and a 1 in its light
            // for button 113.
            WaitFor(() => MidiPadService.Connected != null && pad.Greetings > 0 && RecordLight(pad) == 1 ? pad : null);

            // Go to Start, one of its transport buttons.
            SharedTimelineState.SetCursorTime(500, false);
            pad.Press(114);
            WaitFor(() => SharedTimelineState.CursorTime == 0 ? pad : null);

            // Its pads and faders drive outputs.
            LiveRecordingService.Start();
            pad.Press(0);
            WaitFor(() => LiveRecordingService.IsOn(note) ? pad : null);
            pad.Release(0);
            // A fader at its top value of 127 gives the top level of 255.
            pad.MoveFader(0, 127);
            WaitFor(() => LiveRecordingService.LevelOf(fader) == 255 ? pad : null);
            LiveRecordingService.Stop();

            // Learning binds the next control pressed.
            bool learned = false;
            RecordingPadService.Listen(new OutputAssignment(device.OutputInfo[1], new Border(), () => learned = true, _ => { }));
            pad.Press(5);
            WaitFor(() => learned ? pad : null);
            Assert.Equal("midi:note:5", device.OutputInfo[1].RecordKey);
            // Note 5 is labelled Pad 6, one higher than its note number.
            Assert.Equal("Pad 6", MidiPadService.Label(device.OutputInfo[1].RecordKey));

            // A fader learned onto an output sets it to where the fader stands.
            learned = false;
            RecordingPadService.Listen(new OutputAssignment(device.OutputInfo[7], new Border(), () => learned = true, _ => { }));
            // Fader 1 at 100 gives 100 * 255 / 127 = 200.8, which is checked as 201.
            pad.MoveFader(1, 100);
            WaitFor(() => learned ? pad : null);
            Assert.Equal(201, LiveRecordingService.LevelOf(device.OutputInfo[7]));

            // Disposing the pad unplugs it, so Connected must return to null. The using block
            // disposes it again on exit.
            pad.Dispose();
            WaitFor(() => MidiPadService.Connected == null ? pad : null);
        }
        finally
        {
            // This runs even when an assert fails, so the variable and the directory do not
            // outlive the test.
            Environment.SetEnvironmentVariable("NORTARIO_ALSA_ROOT", null);
            Directory.Delete(root, true);
        }
    }

    private static (AbyssProgram Program, IDeviceProgram Device) NewProgram(int model)
    {
        FreshStart();
        var program = new AbyssProgram();
        // Each device gets a new random id.
        var device = program.AddDevice(HardwareFactory.GetHardware(model, Guid.NewGuid().ToString())!);
        return (program, device);
    }

    private static int RecordLight(StandInPad pad)
    {
        // A light that was never set reads as 0.
        lock (pad.ButtonLights)
            return pad.ButtonLights.GetValueOrDefault(113);
    }

    private static Point Middle(Window window, Control control) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;

    private static void Click(Window window, Control control)
    {
        // A press and release at the middle of the control. One RunJobs pass lets the handlers
        // run.
        window.MouseDown(Middle(window, control), MouseButton.Left);
        window.MouseUp(Middle(window, control), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
