/*
 * A user control row that displays and edits one output's frame track within a recording. The
 * constructor stores the row's context and its name and tooltip callbacks. Each Loaded event
 * builds a fresh OutputTimeline over the frame list picked by IsFixedOutput, taken from
 * Recording.Frames or Recording.DynamicFrames at OutputIndex. The lock, settings and effect
 * actions each build a TimelineEdit whose parts describe what changes, push it to TimelineHistory,
 * then refresh the labels and redraw the timeline. Row height depends on display type and the
 * minimized flag, so it is reapplied to the timeline whenever either one changes.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Audio;
using NortaRio.Effects;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.Audio;
using NortaRio.Services.History;
using NortaRio.Utils;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Svg.Skia;
using DialogHostAvalonia;

namespace NortaRio;

public partial class DeviceTimelineOutputRow : UserControl
{
    /// <summary>
    /// Created in OnLoad, so it is null until the row first loads; RedrawFrames guards for that,
    /// but the action handlers assume it is set.
    /// </summary>
    private OutputTimeline OutputTimeline;
    private Func<OutputInfo, int, string> _GenerateToolTip;
    private Func<OutputInfo, int, string> _GenerateName;
    /// <summary>
    /// Together with the display type, this decides the row height; the minimize button is shown
    /// only for analog outputs.
    /// </summary>
    private bool isMinimized = false;

    /// <summary>
    /// Computed once in the constructor; it gates the effects button in ToggleLock and
    /// SetRowButtonsVisible.
    /// </summary>
    private readonly bool _hasEffects;

    public TimelineState MyTimelineState { get; }
    public IDeviceProgram Program { get; }
    public OutputInfo Output { get; }
    public Recording Recording { get; }
    public int OutputIndex { get; }
    public bool IsFixedOutput { get; }

    public void RedrawFrames()
    {
        // The null-conditional covers calls that arrive before the first Loaded event has created
        // the timeline.
        OutputTimeline?.EventToRedrawEverything();
    }

    /// <summary>
    /// The parameterless constructor fills every argument from DesignData and uses the output's own
    /// Name as the tooltip.
    /// </summary>
    public DeviceTimelineOutputRow() : this(DesignData.Timeline, DesignData.Program, DesignData.Output, DesignData.Recording, 0, (o, i) => o.Name, isFixedOutput: true) { }

    public DeviceTimelineOutputRow(TimelineState myTimelineState, IDeviceProgram program, OutputInfo output, Recording recording, int outputIndex, Func<OutputInfo, int, string> tooltipFunc, Func<OutputInfo, int, string> nameFunc = null, bool isFixedOutput = true)
    {
        MyTimelineState = myTimelineState;
        Program = program;
        Output = output;
        Recording = recording;
        OutputIndex = outputIndex;
        IsFixedOutput = isFixedOutput;
        _GenerateToolTip = tooltipFunc;
        // The name callback is optional and falls back to the output's Name; the tooltip callback
        // has no fallback and is invoked on every state refresh.
        _GenerateName = nameFunc ?? ((o, i) => o.Name);

        // Any non-empty catalog for this output counts as having effects.
        _hasEffects = EffectCatalog.CreateFor(output).Count > 0;

        // Named controls exist only after InitializeComponent, and the Loaded handler relies on
        // them.
        InitializeComponent();

        Loaded += OnLoad;
        Unloaded += OnUnload;
    }

    private void OnLoad(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        UpdateLockAndMinimizeState();

        // A reload removes the previous timeline first, so the panel never holds two of them.
        if (OutputTimeline != null) PutTimelineHere.Children.Remove(OutputTimeline);

        // The frame list passed here is the same list that GetFrames returns, so in-place edits by
        // effects change what this timeline draws.
        OutputTimeline = new OutputTimeline(myTimelineState: MyTimelineState, program: Program, output: this.Output, recording: this.Recording, index: OutputIndex, frames: IsFixedOutput ? Recording.Frames[OutputIndex] : Recording.DynamicFrames[OutputIndex])
        {
            Height = GetRowHeight(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        PutTimelineHere.Children.Add(OutputTimeline);
    }

    /// <summary>
    /// Analog or other non-digital and not minimized gives 100; minimized gives 30; digital always
    /// gives 30.
    /// </summary>
    private int GetRowHeight() => (Output.DisplayType != OutputType.Digital && !isMinimized) ? 100 : 30;

    private void OnUnload(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {

    }

    public void UpdateLockAndMinimizeState()
    {
        // A locked output shows a red name, an arrow cursor and the locked icon, and its button
        // offers "Unlock"; unlocked rows get white text and a hand cursor.
        if (Recording.IsLocked(Output.HardwareId))
        {
            this.RowWrapper.Cursor = new(StandardCursorType.Arrow);

            OutputNameLabel.Foreground = SolidColorBrush.Parse("#F53B3B");
            LockIcon.Path = "/Assets/svg/locked.svg";
            ToolTip.SetTip(LockButton, "Unlock");
        }
        else
        {
            OutputNameLabel.Foreground = SolidColorBrush.Parse("#FFF");
            this.RowWrapper.Cursor = new(StandardCursorType.Hand);

            LockIcon.Path = "/Assets/svg/unlocked.svg";
            ToolTip.SetTip(LockButton, "Lock");
        }

        // Non-analog outputs also clear isMinimized, so a row that stops being analog can't stay
        // stuck at the minimized height.
        if (Output.DisplayType == OutputType.Analog)
        {
            MinimizeButton.IsVisible = true;
        }
        else
        {
            MinimizeButton.IsVisible = false;
            isMinimized = false;
        }

        // Name and tooltip are regenerated on every refresh, so renames made in the settings
        // dialog appear here.
        OutputNameLabel.Text = _GenerateName.Invoke(Output, OutputIndex);
        ToolTip.SetTip(OutputNameLabel, _GenerateToolTip.Invoke(Output, OutputIndex));
    }

    public async void ToggleMaximizedState(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        isMinimized = !isMinimized;

        if (isMinimized)
        {
            MinimizeIcon.Path = "/Assets/svg/maximize.svg";
            ToolTip.SetTip(MinimizeButton, "Maximize");
            LeftActionButtons.Orientation = Orientation.Horizontal;
        }
        else
        {
            OutputTimeline.Height = GetRowHeight();
            MinimizeIcon.Path = "/Assets/svg/minimize.svg";
            ToolTip.SetTip(MinimizeButton, "Minimize");
            LeftActionButtons.Orientation = Orientation.Vertical;
        }

        // Reapplying the height is what makes the timeline shrink to 30 or grow back to 100.
        OutputTimeline.Height = GetRowHeight();
    }

    public async void ToggleLock(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        // The label is chosen before the lock flips, so it names the action being taken.
        String label = this.Recording.IsLocked(this.Output.HardwareId) ? "Unlock " + this.Output.Name: "Lock " + this.Output.Name;
        TimelineEdit edit = new(label, Program, Recording, Output);
        edit.Parts.Add(new LockPart(Recording));
        TimelineHistory.Push(edit);

        Recording.ToggleLock(this.Output.HardwareId);
        UpdateLockAndMinimizeState();
        // The effects button stays hidden while the output is locked or has no effects.
        FXBtn.IsVisible = !Recording.IsLocked(this.Output.HardwareId) && _hasEffects;
    }

    public async void LaunchSettings(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Kept so a display type change made inside the dialog can be detected afterwards.
        var previousType = Output.DisplayType;
        var confirmed = false;

        var edit = new TimelineEdit(label: "Change " + this.Output.Name, program: Program, recording: Recording, output: Output);
        edit.Parts.Add(new OutputPart(Output));

        // Fixed outputs snapshot their frames for a later diff; dynamic outputs record their DMX
        // channels as a history part instead.
        int[]? framesBefore = null;
        if (IsFixedOutput) framesBefore = GetFrames().ToArray();
        else edit.Parts.Add(new DmxChannelsPart(Recording));

        // Dynamic outputs are cast to DMXInfo and receive the slots taken by the other dynamic
        // outputs; fixed outputs get the plain settings modal.
        var result = IsFixedOutput
            ? await DialogHost.Show(new OutputSettingsModal(this.Output))
            : await DialogHost.Show(new DMXSettingsModal((DMXInfo)this.Output, showRemoveButton: true,
                usedSlots: Recording.DynamicOutputInfo.Where(o => o != Output).Select(o => o.Slot).ToList()));

        // Only a true result counts as confirmed; a false, null or other dialog result leaves
        // confirmed false and pushes no history entry.
        if (result is true)
        {
            // Frames are converted only on the change into digital, and only for fixed outputs.
            if (IsFixedOutput && Output.DisplayType != previousType && Output.DisplayType == OutputType.Digital)
            {
                OutputUtils.ConvertOutputsToDigital(Recording, OutputIndex);
            }

            if (Output.DisplayType != previousType)
            {
                OutputTimeline.Height = GetRowHeight();
            }

            confirmed = true;

        } else if (result is DMXSettingsModalResult resultDMX && (resultDMX.WasSaved || resultDMX.Remove))
        {
            // Removing clears this dynamic frame, renames the edit and asks the device to
            // re-render; a plain save only marks the change as confirmed.
            if (resultDMX.Remove)
            {
                edit.Name = "Remove " + this.Output.Name;
                Recording.ClearDynamicFrame(OutputIndex);
                PubSubService.Publish(PubSubService.RERENDER_DEVICE, Program.Hardware.DeviceId);
            }

            confirmed = true;
        }

        // remove minimization state to prevent bugged behaviour
        if (Output.DisplayType == OutputType.Digital)
        {
            isMinimized = false;
        }

        if (confirmed)
        {
            // ChangedSince yields null when nothing differs, and then no frames part is added.
            if (framesBefore != null)
            {
                var part = FramesPart.ChangedSince(GetFrames(), framesBefore);
                if (part != null) edit.Parts.Add(part);
            }

            // Only confirmed changes reach history, set the unsaved flag and resend state to the
            // live stream and MIDI pad services.
            TimelineHistory.Push(edit);
            WindowUtils.UnsavedChanges = true;
            UpdateLockAndMinimizeState();
            OutputTimeline.EventToRedrawEverything();
            LiveStreamService.Resend(Program, Recording);
            MidiPadService.Resend(Program, Recording);
            // A record key set here may bind the output to a fader, whose position then applies.
            RecordingPadService.RaiseBindingsChanged();
        }
    }

    public async void LaunchEffects(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Locked outputs take no effects, even if this handler is reached without the hidden
        // button.
        if (Recording.IsLocked(Output.HardwareId))
            return;

        // Playback stops before the dialog opens.
        PubSubService.Publish(PubSubService.STOP_PLAYING);

        var frames = GetFrames();

        var target = new EffectTarget(
            OutputType:  Output.DisplayType,
            Fps:         Program.Hardware.FPS,
            CursorFrame: MyTimelineState.CursorFrame,
            FinalFrame:  MyTimelineState.FinalFrame,
            FrameCount:  Math.Min(frames.Count, Program.Hardware.MaxFrames),
            Audio:       GetDecodedAudio());

        var selection = MyTimelineState.Selection;
        // With a selection, the effect starts at the selection start and covers the selection
        // length.
        if (selection is not null)
            target = target with { CursorFrame = selection.StartFrame, SelectedLength = selection.Length };

        // The key "deviceId/hardwareId" identifies this output both to the dialog and to
        // EffectMemory.
        var outputKey = Program.Hardware.DeviceId + "/" + Output.HardwareId;

        var effect = await DialogService.ShowDialogAsync<EffectBase?>(
            new ApplyEffectDialog(Output, _GenerateName.Invoke(Output, OutputIndex), outputKey, target));
        // A cancelled dialog returns null, and an effect without a target also leaves everything
        // unchanged.
        if (effect?.Target is null)
            return;

        EffectMemory.Remember(outputKey, effect);

        var edit = new TimelineEdit(label: effect.Name + " on " + this.Output.Name, program: Program, recording: Recording, output: Output);
        edit.Parts.Add(new OutputPart(Output));
        edit.Parts.Add(new EndFramePart(Recording));

        // The snapshot is taken before the type switch and Apply, because both can rewrite the
        // frames.
        var framesBefore = frames.ToArray();

        // The type is switched before Apply, so a conversion to digital happens before the effect
        // writes frames.
        SwitchDisplayType(effect.Target.OutputType);
        var result = effect.Apply(frames);

        // The final frame only ever grows here, and only when the recording length isn't locked.
        if (result.EndFrame > MyTimelineState.FinalFrame && !Recording.IsLengthLocked)
            MyTimelineState.FinalFrame = result.EndFrame;

        // Apply mutates the frames list in place, so the diff compares it against the snapshot.
        var part = FramesPart.ChangedSince(frames, framesBefore);
        if (part is not null)
            edit.Parts.Add(part);

        TimelineHistory.Push(edit);
        WindowUtils.UnsavedChanges = true;
        UpdateLockAndMinimizeState();
        this.OutputTimeline.EventToRedrawEverything();
    }

    /// <summary>
    /// Decodes the recording's embedded audio on first use and returns the cached result afterwards.
    /// </summary>
    private AudioData? GetDecodedAudio()
    {
        // Decoding runs only when there is audio and no cached result; without audio this returns
        // null.
        if (Recording.DecodedAudioData is null && Recording.AudioData is not null)
            Recording.DecodedAudioData = AudioDecodingService.DecodeToFrames(Recording.AudioData, Program.Hardware.FPS);

        return Recording.DecodedAudioData;
    }

    /// <summary>
    /// This uses the same selector as OnLoad, so it returns the list the timeline draws.
    /// </summary>
    private List<int> GetFrames() => IsFixedOutput ? Recording.Frames[OutputIndex] : Recording.DynamicFrames[OutputIndex];

    /// <summary>
    /// Switches the row to the render type an effect targets. A row that's already that type is left
    /// untouched; switching a fixed output to digital converts its frames first.
    /// </summary>
    private void SwitchDisplayType(OutputType type)
    {
        if (Output.DisplayType == type)
            return;

        Output.DisplayType = type;

        if (type == OutputType.Digital)
        {
            if (IsFixedOutput) OutputUtils.ConvertOutputsToDigital(Recording, OutputIndex);
            isMinimized = false;
        }

        // The height is reapplied because both the type and the minimized flag may have changed.
        OutputTimeline.Height = GetRowHeight();
    }

    public void LaunchSettingsDblClick(object sender, TappedEventArgs args)
    {
        // The null event args go unused by LaunchSettings.
        LaunchSettings(sender, null);
    }

    public void RowWrapper_PointerEntered(object sender, PointerEventArgs args)
    {
        SetRowButtonsVisible(visible: true);
    }

    public void RowWrapper_PointerExited(object sender, PointerEventArgs args)
    {
        // On exit, the buttons stay visible only while a mouse button is held and the pointer
        // still falls within the bounds.
        var pointer = args.GetCurrentPoint(RowWrapper).Properties;
        var isPointerHeldDown = pointer.IsLeftButtonPressed || pointer.IsRightButtonPressed || pointer.IsMiddleButtonPressed;
        SetRowButtonsVisible(visible: isPointerHeldDown && IsPointerInsideRow(args));
    }

    public void RowWrapper_PointerMoved(object sender, PointerEventArgs args)
    {
        SetRowButtonsVisible(visible: IsPointerInsideRow(args));
    }

    public void RowWrapper_PointerReleased(object sender, PointerReleasedEventArgs args)
    {
        SetRowButtonsVisible(visible: IsPointerInsideRow(args));
    }

    /// <summary>
    /// True while the pointer is within the row's bounds.
    /// </summary>
    private bool IsPointerInsideRow(PointerEventArgs args)
    {
        // Bounds are half-open, so with a width of 300, X = 299.9 counts as inside and X = 300
        // does not.
        var position = args.GetPosition(RowWrapper);
        return position.X >= 0 && position.Y >= 0
            && position.X < RowWrapper.Bounds.Width
            && position.Y < RowWrapper.Bounds.Height;
    }

    private void SetRowButtonsVisible(bool visible)
    {
        SettingsBtn.IsVisible = visible;
        // The effects button needs all three conditions: hover, an unlocked output and at least
        // one available effect.
        FXBtn.IsVisible = visible && !Recording.IsLocked(Output.HardwareId) && _hasEffects;
    }
}
