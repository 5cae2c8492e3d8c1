using System;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.History;
using NortaRio.Utils;

namespace NortaRio;

/// <summary>
/// Copy, cut, clear and paste the timeline editor's frame selection across outputs. Copying takes
/// the selected rows; pasting starts at the first selected row on the device, or at the focused row
/// when none is selected, and fills the rows below it in order.
/// </summary>
public static class TimelineClipboard
{
    // The selection the last copy or paste left, so a repeated paste continues after it.
    private static TimelineSelection _continueAfter;

    /// <summary>
    /// Row order matches the device's row order, so a paste maps the first copied output to its
    /// first target row.
    /// </summary>
    private static List<int[]> _copied = new(); // One list of frame values per copied output.

    public static void Copy(OutputTimeline focused)
    {
        TimelineSelection selection = focused.MyTimeline.Selection;
        if (selection == null) return;
        _copied = SelectedRows(focused, selection).Select(row => ReadFrames(row.Frames, selection.StartFrame, selection.Length)).ToList();
        _continueAfter = selection;
        int fps = focused.MyProgram.Hardware.FPS;
        WindowUtils.Snackbar.Show($"Copied {TimelineUtils.FrameToTimestamp(selection.Length, fps)} from {_copied.Count} output(s)", TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Copies the selection and then zeroes it in the selected rows.
    /// </summary>
    public static void Cut(OutputTimeline focused)
    {
        Copy(focused);
        Clear(focused, "Cut");
        // Cleared after Cut, so a paste right after a cut starts at the selection's start instead
        // of after it.
        _continueAfter = null;
    }

    public static void Clear(OutputTimeline focused, string editName = "Clear")
    {
        TimelineSelection selection = focused.MyTimeline.Selection;
        if (selection == null) return;
        TimelineEdit edit = new(editName, focused.MyProgram, focused.Recording, focused.Info);
        foreach (OutputTimeline row in SelectedRows(focused, selection))
        {
            // Locked outputs keep their frames and add no undo part.
            if (row.Recording.IsLocked(row.Info.HardwareId)) continue;
            // Clamped to the frames the row holds.
            int end = Math.Min(selection.EndFrame, row.Frames.Count);
            if (end <= selection.StartFrame) continue;
            // The undo part is taken before zeroing so it holds the old values.
            edit.Parts.Add(FramesPart.Of(row.Frames, selection.StartFrame, end - selection.StartFrame));
            for (int frame = selection.StartFrame; frame < end; frame++) row.Frames[frame] = 0;
        }
        FinishEdit(focused, edit);
    }

    public static void Paste(OutputTimeline focused)
    {
        if (_copied.Count == 0) return;
        TimelineState timeline = focused.MyTimeline;
        List<OutputTimeline> rows = focused.RowsOnDevice();
        // A repeated paste starts where the last one ended, so pastes follow each other.
        TimelineSelection selection = timeline.Selection;
        int start;
        int startIndex;
        if (selection != null && rows.Any(r => selection.Outputs.Contains(r.Info)))
        {
            // Compared by reference: only the exact selection the last copy or paste left makes
            // the paste continue after it.
            start = ReferenceEquals(selection, _continueAfter) ? selection.EndFrame : selection.StartFrame;
            startIndex = rows.FindIndex(r => selection.Outputs.Contains(r.Info));
        }
        else
        {
            start = timeline.HasCursor ? timeline.CursorFrame : timeline.ScrollOffset;
            startIndex = rows.IndexOf(focused);
        }
        if (startIndex < 0) return;
        Recording recording = focused.Recording;
        // With a locked length a paste may not pass the final frame; otherwise it may fill up to
        // the hardware limit.
        int ceiling = recording.IsLengthLocked ? timeline.FinalFrame : focused.MyProgram.Hardware.MaxFrames;
        TimelineEdit edit = new("Paste", focused.MyProgram, recording, rows[startIndex].Info);
        // Added first so undo also restores the final frame; it alone does not count as a change.
        edit.Parts.Add(new EndFramePart(recording));
        List<OutputTimeline> selected = new();
        int end = start;
        // Extra copied outputs beyond the last row on the device are dropped.
        for (int index = 0; index < _copied.Count && startIndex + index < rows.Count; index++)
        {
            OutputTimeline row = rows[startIndex + index];
            // Locked and skipped rows still join the new selection so the next paste keeps the
            // same rows.
            selected.Add(row);
            if (row.Recording.IsLocked(row.Info.HardwareId)) continue;
            int[] frames = _copied[index];
            // Example: 30 copied frames at start 90 with a ceiling of 100 paste only 10.
            int count = Math.Min(frames.Length, Math.Min(ceiling, row.Frames.Count) - start);
            if (count <= 0) continue;
            edit.Parts.Add(FramesPart.Of(row.Frames, start, count));
            for (int frame = 0; frame < count; frame++)
            {
                int value = frames[frame];
                if (row.IsDigital && value > 0) value = 255; // Digital values are 0 or max.
                row.Frames[start + frame] = value;
            }
            // The furthest end across rows, since rows may be clipped to different lengths.
            end = Math.Max(end, start + count);
        }
        // Grow the recording to cover the pasted frames unless its length is locked.
        if (end > timeline.FinalFrame && !recording.IsLengthLocked) timeline.FinalFrame = end;
        if (end > start)
        {
            // The selection takes its last included frame, hence the minus one; the stored
            // reference lets the next paste continue after it.
            _continueAfter = new TimelineSelection(start, end - 1, selected.Select(r => r.Info));
            timeline.Selection = _continueAfter;
        }
        FinishEdit(focused, edit);
    }

    private static List<OutputTimeline> SelectedRows(OutputTimeline focused, TimelineSelection selection) => focused.RowsOnDevice().Where(r => selection.Outputs.Contains(r.Info)).ToList();

    private static int[] ReadFrames(List<int> frames, int start, int length)
    {
        int[] values = new int[length];
        for (int frame = 0; frame < length && start + frame < frames.Count; frame++) values[frame] = frames[start + frame];
        return values;
    }

    private static void FinishEdit(OutputTimeline focused, TimelineEdit edit)
    {
        // Returns without pushing history, redrawing or resending when every row was locked or out
        // of range.
        if (edit.Parts.All(p => p is EndFramePart)) return; // No output was changed.
        TimelineHistory.Push(edit, null);
        WindowUtils.UnsavedChanges = true;
        PubSubService.Publish(PubSubService.REDRAW_FRAMES, focused.MyProgram.Hardware.DeviceId);
        LiveStreamService.Resend(focused.MyProgram, focused.Recording);
        MidiPadService.Resend(focused.MyProgram, focused.Recording);
    }
}
