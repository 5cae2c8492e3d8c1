using System;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Inputs;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Models;

public static class SharedTimelineState
{
    /// <summary>
    /// A time that doesn't correspond to any point inside of the recording,
    /// which signals removal of the cursor.
    /// </summary>
    public const long NoCursorTime = -1;

    /// <summary>
    /// Starts with no cursor.
    /// </summary>
    private static long _cursorTime = NoCursorTime;

    public static event EventHandler<long>? OnCursorTimeChange;

    public static long CursorTime => _cursorTime;

    /// <summary>
    /// Any negative time, not only NoCursorTime, counts as no cursor.
    /// </summary>
    public static bool HasCursor => _cursorTime >= 0;

    /// <summary>
    /// Setting the current value does nothing; triggerEvent false updates silently so the setter's
    /// own handler isn't called back.
    /// </summary>
    public static void SetCursorTime(long value, bool triggerEvent = true)
    {
        if (_cursorTime == value)
        {
            return;
        }

        _cursorTime = value;
        if (triggerEvent)
        {
            OnCursorTimeChange?.Invoke(null, value);
        }
    }

    /// <summary>
    /// Announces the current cursor time to all subscribers without changing it.
    /// Used to let a newly created visualizer pick up the current cursor.
    /// </summary>
    public static void AnnounceCursorTime()
    {
        OnCursorTimeChange?.Invoke(null, _cursorTime);
    }

    /// <summary>
    /// Placeholder selection so SelectedRecording is never null before one is chosen.
    /// </summary>
    private static RecordingInfo _selectedRecording = new(InputType.Unknown, -1, "");

    /// <summary>
    /// Which recording the timeline is showing.
    /// Choosing another one resets the selected variation.
    /// </summary>
    public static RecordingInfo SelectedRecording
    {
        get => _selectedRecording;
        set
        {
            // Compared by reference, so an equal but distinct instance still counts as a change.
            if (!ReferenceEquals(_selectedRecording, value))
            {
                _selectedRecording = value;
                // Reset without raising SelectedVariationChanged; listeners learn of it through
                // SelectedRecordingChanged.
                _selectedVariation = 0;
                SelectedRecordingChanged?.Invoke(null, value);
            }
        }
    }

    public static event EventHandler<RecordingInfo>? SelectedRecordingChanged;

    private static int _selectedVariation = 0;

    /// <summary>
    /// Which variation of the selected recording the timeline is showing.
    /// </summary>
    public static int SelectedVariation
    {
        get => _selectedVariation;
        set
        {
            if (_selectedVariation != value)
            {
                _selectedVariation = value;
                SelectedVariationChanged?.Invoke(null, value);
            }
        }
    }

    /// <summary>
    /// Sets the selected variation and announces it, even if it didn't change.
    /// </summary>
    public static void AnnounceVariation(int number)
    {
        _selectedVariation = number;
        SelectedVariationChanged?.Invoke(null, number);
    }

    public static event EventHandler<int>? SelectedVariationChanged;

    /// <summary>
    /// The recording a device holds for the selected recording, in the selected variation if it has one.
    /// </summary>
    public static Recording? ShownRecordingOf(IDeviceProgram? device)
    {
        // Matches by id against the selected recording.
        var of = device?.Recordings.FirstOrDefault(r => r.KnownRecordingId == SelectedRecording?.KnownRecordingId);
        // Falls back to the recording itself when that variation doesn't exist.
        return of?.GetVariation(SelectedVariation) ?? of;
    }
}

/// <summary>
/// A region of interest within the recordings, limited to some outputs.
/// </summary>
public class TimelineSelection
{
    public int StartFrame { get; }
    public int EndFrame { get; }

    public int Length { get { return EndFrame - StartFrame; } }
    
    public TimelineSelection(int anchorFrame, int includedFrame, IEnumerable<OutputInfo> outputs)
    {
        // For dragging in either direction to work the same, 
        // sorting is required as frames can be distributed "in any way"
        StartFrame = Math.Max(0, Math.Min(anchorFrame, includedFrame));
        // End is exclusive, so anchor 5 and included 3 give frames 3 to 6 with a Length of 3.
        EndFrame = Math.Max(anchorFrame, includedFrame) + 1;
        // Copied into a set so duplicate outputs count once and later changes to the source don't
        // affect it.
        Outputs = new HashSet<OutputInfo>(outputs);
    }
    
    public HashSet<OutputInfo> Outputs { get; }
}
