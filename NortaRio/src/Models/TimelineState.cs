/*
 * Holds the view state of one timeline: cursor, hover, end frame, zoom, scroll offset, selection
 * and collapsed groups. Each setter raises its change event only when the stored value actually
 * differs, so listeners repaint only on real changes. The end frame has two writers: FinalFrame
 * flags unsaved changes, while ShowRecordingLength updates it from a recording without doing so.
 */
using System;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Utils;

namespace NortaRio.Models;

public class TimelineState
{
    /// <summary>
    /// Both start at NoCursor, so HasCursor stays false until a frame of 0 or more is set.
    /// </summary>
    private int _cursorFrame = NoCursor;
    private int _hoverFrame = NoCursor;
    public int _endFrame = 300;
    private double _frameWidth = 2;

    private readonly System.Collections.Generic.HashSet<string> _collapsedGroups = new();

    /// <summary>
    /// The device program currently driving this timeline.
    /// </summary>
    public IDeviceProgram DeviceProgram { get; set; }

    public const int NoCursor = -1;
    public const double MinFrameWidth = 0.001;
    public const double MaxFrameWidth = 30;

    public event EventHandler<int> CursorFrameChanged;
    public bool HasCursor => _cursorFrame >= 0;
    public int CursorFrame
    {
        get => _cursorFrame;
        set
        {
            if (_cursorFrame != value)
            {
                _cursorFrame = value;
                CursorFrameChanged?.Invoke(null, value);
            }
        }
    }

    public event EventHandler CursorLookChanged;

    /// <summary>
    /// Changes no frame and only notifies listeners, so cursors can be repainted when just their
    /// look changes.
    /// </summary>
    public void RedrawCursors()
    {
        CursorLookChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<int> HoverFrameChanged;

    public int HoverFrame
    {
        get => _hoverFrame;
        set
        {
            if (_hoverFrame != value)
            {
                _hoverFrame = value;
                HoverFrameChanged?.Invoke(this, value);
            }
        }
    }

    public int FinalFrame
    {
        get => _endFrame;
        set
        {
            if (_endFrame != value)
            {
                // Only this writer marks the window as having unsaved changes.
                WindowUtils.UnsavedChanges = true;
                _endFrame = value;
                FinalFrameChanged?.Invoke(this, value);
            }
        }
    }

    public event EventHandler<int> FinalFrameChanged;

    /// <summary>
    /// Same update and event as FinalFrame, but leaves the unsaved-changes flag alone; an equal
    /// value returns early with no event.
    /// </summary>
    public void ShowRecordingLength(int finalFrame)
    {
        if (_endFrame == finalFrame)
        {
            return;
        }

        _endFrame = finalFrame;
        FinalFrameChanged?.Invoke(this, finalFrame);
    }

    public Recording ShownRecording => SharedTimelineState.ShownRecordingOf(DeviceProgram);

    /// <summary>
    /// False when no recording is shown.
    /// </summary>
    public bool IsEndLocked => ShownRecording?.IsLengthLocked ?? false;

    public double FrameWidth
    {
        get => _frameWidth;
        set
        {
            // Clamping happens before the comparison: setting 50 stores 30, and setting 50 again
            // raises nothing.
            var newValue = Math.Clamp(value, MinFrameWidth, MaxFrameWidth);
            if (_frameWidth != newValue)
            {
                _frameWidth = newValue;
                FrameWidthChanged?.Invoke(this, newValue);
            }
        }
    }

    public event EventHandler<double> FrameWidthChanged;

    private int _scrollOffset;
    public int ScrollOffset
    {
        get => _scrollOffset;
        set
        {
            if (_scrollOffset != value)
            {
                _scrollOffset = value;
                ScrollOffsetChanged?.Invoke(this, value);
            }
        }
    }

    public event EventHandler<int> ScrollOffsetChanged;

    /// <summary>
    /// Plain property with no change event.
    /// </summary>
    public int FinalDisplayedFrame { get; set; }

    public event EventHandler SelectionChanged;

    private TimelineSelection _selection;
    public TimelineSelection Selection
    {
        get => _selection;
        set
        {
            // Compares references, so a different but equal selection object still raises
            // SelectionChanged.
            if (!ReferenceEquals(_selection, value))
            {
                _selection = value;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool IsGroupCollapsed(string groupId)
    {
        return _collapsedGroups.Contains(groupId);
    }

    /// <summary>
    /// HashSet ignores adding a present id or removing an absent one, so repeated calls are
    /// harmless.
    /// </summary>
    public void SetGroupCollapsed(string groupId, bool collapsed)
    {
        if (collapsed)
        {
            _collapsedGroups.Add(groupId);
        }
        else
        {
            _collapsedGroups.Remove(groupId);
        }
    }
}
