using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using NortaRio.Models;
using System;

namespace NortaRio;

/// <summary>
/// Keeps scrolling the timeline while the pointer rests near its right edge during a drag.
/// The closer the pointer is to the edge, the faster it scrolls. Moving it back out of the
/// edge zone stops the scrolling.
/// </summary>
public sealed class TimelineAutoScroll
{
    // Width of the edge zone while frames are narrow.
    private const double EdgePixels = 50.0;

    // Frame width from which the edge zone is measured in frames instead.
    private const double FramesShownWidth = 15.0;

    // Width of the edge zone in frames once frames are wide.
    private const int EdgeFrames = 2;

    // Per 16 ms tick at full speed.
    private const double MaxPixelsPerTick = 20.0;

    private readonly Control _area;
    private readonly TimelineState _timeline;
    private readonly DispatcherTimer _timer;
    private Point _pointer;
    private Action<Point> _drag;
    private double _pixels;

    public TimelineAutoScroll(Control area, TimelineState timeline)
    {
        _area = area;
        _timeline = timeline;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += (_, _) => Scroll();
    }

    /// <summary>
    /// Keep <paramref name="drag"/> going at the last <paramref name="pointer"/> position while
    /// the pointer stays in the edge zone, so the timeline keeps scrolling between mouse moves.
    /// </summary>
    /// <param name="pointer">The pointer position in the area's own coordinates.</param>
    /// <param name="drag">The drag to keep moving, replayed with the pointer's x held inside the area.</param>
    public void Follow(Point pointer, Action<Point> drag)
    {
        _pointer = pointer;
        _drag = drag;
        // Starting the timer only inside the zone keeps it from ticking after the pointer has
        // left.
        if (Speed() > 0)
        {
            _timer.Start();
            return;
        }
        Stop();
    }

    public void Stop()
    {
        _timer.Stop();
        _drag = null;
        // Reset so a new drag does not inherit a partial frame from the last one.
        _pixels = 0;
    }

    // A fixed zone while frames are narrow, a number of frames once they are wide.
    private double EdgeZone()
    {
        // Example: at a frame width of 10 the zone is 50 pixels; at a width of 20 it is 40, two
        // frames.
        return _timeline.FrameWidth < FramesShownWidth ? EdgePixels : _timeline.FrameWidth * EdgeFrames;
    }

    private double Speed()
    {
        double width = _area.Bounds.Width;
        double edge = EdgeZone();
        if (width <= edge) return 0; // Area too narrow for an edge zone.
        // Zero at the zone's inner edge, rising to 1 at the right edge, and held at 1 past it.
        // Example: width 500, zone 50, pointer at 475 gives 0.5.
        return Math.Clamp((_pointer.X - (width - edge)) / edge, 0, 1);
    }

    private void Scroll()
    {
        double speed = Speed();
        TimelineState timeline = _timeline;
        if (speed <= 0 || _drag == null || timeline.DeviceProgram == null)
        {
            Stop();
            return;
        }
        // Leftover pixels carry over, so slow speeds still scroll whole frames.
        double frameWidth = timeline.FrameWidth;
        _pixels += speed * MaxPixelsPerTick;
        // Example: speed 0.25 adds 5 pixels a tick, so with 15-pixel frames one frame scrolls
        // every third tick.
        int frames = (int)(_pixels / frameWidth);
        if (frames == 0) return; // The remainder is used next tick.
        _pixels -= frames * frameWidth;
        // Stop once the last frame is in view.
        int shown = (int)(_area.Bounds.Width / frameWidth);
        // The furthest offset that still fills the area; never negative, even when every frame
        // already fits.
        int last = Math.Max(0, timeline.DeviceProgram.Hardware.MaxFrames - shown);
        int next = Math.Min(timeline.ScrollOffset + frames, last);
        if (next == timeline.ScrollOffset) return; // Already at the end.
        timeline.ScrollOffset = next;
        double useful = _area.Bounds.Width;
        // Replay the drag with the pointer held inside the area.
        _drag(new Point(Math.Clamp(_pointer.X, 0, useful - 1), _pointer.Y));
    }
}
