/*
 * Draws and edits the project held by a SoundEditorViewModel. The view keeps no project data of
 * its own: each render reads tracks, clips, zoom and playhead from the view model, and edits are
 * written straight onto the clip objects before the view model is told the project changed. A left
 * press on a clip stores that clip and an untouched clone. Each move past the drag threshold
 * rebuilds the clip from the clone plus the total pointer offset, so snapping and clamping never
 * build up, and release clears that state. The control's height comes from the track count, and
 * its width goes back to the view model as the viewport width.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using NortaRio.Logging;
using NortaRio.Services;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Decoding;
using NortaRio.Tools.Audio.Editing;
using NortaRio.Tools.Common;
using NortaRio.Tools.Common.Controls;

namespace NortaRio.Tools.SoundEditor.Timeline;

/// <summary>
/// The Sound Editor's tracks over time: one lane per track, at the height of the track headers,
/// with each clip drawn where it plays, and the playhead and program end over them.
/// <para>
/// Click selects a clip (or the track under an empty spot), dragging a clip moves it (to another
/// lane too), dragging its edges trims it, the squares on its top corners set its fades. Moves
/// and trims snap to the other clips' edges and the playhead; Shift places exactly. The wheel
/// scrolls in time, Ctrl/Cmd-wheel zooms around the pointer, Alt/Shift-wheel is left to the
/// scroller for the lanes. Files dropped or picked by double-clicking land at that time and lane.
/// </para>
/// </summary>
public sealed class TimelineView : Control
{
    private static readonly IBrush LaneBrush = new SolidColorBrush(Color.Parse("#1B2028"));
    private static readonly IBrush SelectedLaneBrush = new SolidColorBrush(Color.Parse("#20262F"));
    private static readonly IPen LanePen = new Pen(new SolidColorBrush(Color.Parse("#44FFFFFF")));
    private static readonly IBrush ClipBrush = new SolidColorBrush(Color.Parse("#3D6FA3"));
    private static readonly IBrush SelectedClipBrush = new SolidColorBrush(Color.Parse("#5B93CC"));
    /// <summary>
    /// Silence wins over selection in the fill, so a selected clip on a muted track shows its
    /// selection only through the outline pen.
    /// </summary>
    private static readonly IBrush MutedClipBrush = new SolidColorBrush(Color.Parse("#4A5360"));
    private static readonly IPen ClipPen = new Pen(new SolidColorBrush(Color.Parse("#86C4FF")));
    private static readonly IPen SelectedClipPen = new Pen(Brushes.White, 2);
    private static readonly IPen WavePen = new Pen(new SolidColorBrush(Color.Parse("#D0E6FF")), 1);
    private static readonly IBrush FadeBrush = new SolidColorBrush(Color.Parse("#88000814"));
    private static readonly IPen FadePen = new Pen(new SolidColorBrush(Color.Parse("#FFD166")), 1.5);
    private static readonly IBrush HandleBrush = new SolidColorBrush(Color.Parse("#FFD166"));
    private static readonly Typeface Typeface = new(FontFamily.Default);

    /// <summary>How close, in pixels, the pointer must be to a clip edge or fade handle to grab it.</summary>
    private const double GrabPixels = 6;
    /// <summary>
    /// Side in pixels of the square fade handles; FadeHandle also uses it to keep each handle
    /// inside the clip box.
    /// </summary>
    private const double HandleSize = 8;
    /// <summary>The pointer must move this far before a press on a clip becomes a drag.</summary>
    private const double DragThreshold = 3;
    /// <summary>
    /// Gap in pixels between the lane edges and the clip box, top and bottom, so a clip is
    /// TrackHeight minus 8 pixels tall.
    /// </summary>
    private const double ClipInset = 4;

    /// <summary>
    /// None means no drag is in progress; HitTest returns None exactly when it finds no clip.
    /// </summary>
    private enum DragKind { None, Move, TrimStart, TrimEnd, FadeIn, FadeOut }

    private SoundEditorViewModel? _editor;
    private readonly ContextMenu _clipMenu;

    /// <summary>
    /// _drag, _dragClip and _original are set together on a left press over a clip and cleared
    /// together on release; OnPointerMoved edits only while all three are set.
    /// </summary>
    private DragKind _drag;
    private SoundClip? _dragClip;
    /// <summary>
    /// Clone taken at the press; every drag step is computed from it rather than from the live
    /// clip, so the result depends only on the total pointer offset.
    /// </summary>
    private SoundClip? _original;
    private Point _pressedAt;
    /// <summary>
    /// Stays false until the pointer leaves the DragThreshold square, so a plain click selects
    /// without recording undo or changing the clip.
    /// </summary>
    private bool _dragStarted;

    public TimelineView()
    {
        // Clips scrolled partly out of view would otherwise paint outside the control.
        ClipToBounds = true;
        // Lets a press take keyboard focus.
        Focusable = true;
        AddHandler(DragDrop.DragOverEvent, (_, e) => FileDrop.ShowEffect(e));
        AddHandler(DragDrop.DropEvent, OnDrop);
        DoubleTapped += OnDoubleTapped;

        // The menu acts on the selected clip; a right press selects the clip under it before
        // opening the menu, so the items act on the clip that was clicked.
        var reverse = new MenuItem { Header = "Reverse" };
        reverse.Click += (_, _) => _editor?.ToggleReverseSelected();
        var duplicate = new MenuItem { Header = "Duplicate", InputGesture = new KeyGesture(Key.D, KeyModifiers.Control) };
        duplicate.Click += (_, _) => _editor?.DuplicateSelected();
        var delete = new MenuItem { Header = "Delete", InputGesture = new KeyGesture(Key.Delete) };
        delete.Click += (_, _) => _editor?.DeleteSelected();
        _clipMenu = new ContextMenu { ItemsSource = new[] { reverse, duplicate, delete } };
    }

    public SoundEditorViewModel? Editor
    {
        get => _editor;
        set
        {
            // The old view model is unhooked before the new one is hooked, so a replaced model can
            // no longer redraw this control.
            if (_editor != null)
            {
                _editor.ViewChanged -= InvalidateVisual;
                _editor.ProjectChanged -= OnProjectChanged;
            }
            _editor = value;
            if (_editor != null)
            {
                _editor.ViewChanged += InvalidateVisual;
                _editor.ProjectChanged += OnProjectChanged;
                // Pushes the width only if the control is already laid out; otherwise the model
                // keeps its own until OnSizeChanged reports one.
                _editor.ViewportWidth = Bounds.Width > 0 ? Bounds.Width : _editor.ViewportWidth;
            }
            // Runs even when the editor is set to null, so the lanes and height go away.
            OnProjectChanged();
        }
    }

    private void OnProjectChanged()
    {
        // A change in track count changes the height, so measure is invalidated as well as render.
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Asks for no width of its own and a height of one lane per track; for example, 3 tracks give
    /// 3 × TrackHeight.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(0, (_editor?.Project.Tracks.Count ?? 0) * SoundEditorViewModel.TrackHeight);

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // Zoom to fit, paging and the scroll range all work from the width the lanes have.
        if (_editor != null && e.NewSize.Width > 0) _editor.ViewportWidth = e.NewSize.Width;
    }

    // -- drawing --------------------------------------------------------------

    public override void Render(DrawingContext context)
    {
        // The background is filled first and covers the whole control, so the space below the last
        // lane and a control with no editor still paint.
        context.FillRectangle(LaneBrush, new Rect(Bounds.Size));
        if (_editor == null) return;

        var y = 0.0;
        // Computed once: if any track is soloed, every track that isn't soloed is drawn as silent,
        // the same as a muted one.
        var soloing = _editor.Project.Tracks.Any(t => t.Solo);
        foreach (var track in _editor.Project.Tracks)
        {
            if (track.Id == _editor.SelectedTrackId)
                context.FillRectangle(SelectedLaneBrush, new Rect(0, y, Bounds.Width, SoundEditorViewModel.TrackHeight));
            var silent = track.Muted || (soloing && !track.Solo);
            foreach (var clip in track.Clips)
            {
                var box = ClipBox(clip, y);
                // Clips wholly left or right of the visible width are skipped.
                if (box.Right < 0 || box.X > Bounds.Width) continue;
                DrawClip(context, clip, box, clip.Id == _editor.SelectedClipId, silent, track.GainDb);
            }
            y += SoundEditorViewModel.TrackHeight;
            // The separator sits at y − 0.5 so a 1-pixel line lands on the last pixel row of the
            // lane.
            context.DrawLine(LanePen, new Point(0, y - 0.5), new Point(Bounds.Width, y - 0.5));
        }

        // The program end is marked only when it is above zero; the playhead is always drawn.
        if (_editor.ProgramSeconds > 0)
            TimeRuler.Vertical(context, TimeRuler.EndPen, _editor.TimeToX(_editor.ProgramSeconds), Bounds.Height);
        TimeRuler.Vertical(context, TimeRuler.CursorPen, _editor.TimeToX(_editor.Playhead), Bounds.Height);
    }

    private Rect ClipBox(SoundClip clip, double laneTop)
    {
        var x1 = _editor!.TimeToX(clip.Start);
        var x2 = _editor.TimeToX(clip.End);
        // The width is at least 1 pixel, so a very short clip stays visible and can be hit; for
        // example, a 0.001 s clip at 100 px/s would be 0.1 px and becomes 1 px.
        return new Rect(x1, laneTop + ClipInset, Math.Max(1, x2 - x1), SoundEditorViewModel.TrackHeight - 2 * ClipInset);
    }

    private void DrawClip(DrawingContext context, SoundClip clip, Rect box, bool selected, bool silent, double trackGainDb)
    {
        context.DrawRectangle(silent ? MutedClipBrush : selected ? SelectedClipBrush : ClipBrush,
            selected ? SelectedClipPen : ClipPen, box, 3, 3);
        // The clip shape bounds the waveform, fades and name so none of them spill past the box.
        using (context.PushClip(box))
        {
            DrawWaveform(context, clip, box, trackGainDb);
            DrawFades(context, clip, box);
            var name = new FormattedText(clip.Reverse ? clip.Name + " (reversed)" : clip.Name,
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, 11, Brushes.White);
            // Using max(box.X, 0) keeps the name at the left edge of the view while the clip's
            // start is scrolled off to the left.
            context.DrawText(name, new Point(Math.Max(box.X, 0) + 6, box.Y + 4));
        }
    }

    /// <summary>One min/max stroke per pixel column, read from the source's peaks through the clip's trim, tempo and direction.</summary>
    private void DrawWaveform(DrawingContext context, SoundClip clip, Rect box, double trackGainDb)
    {
        var source = _editor!.Project.SourceOf(clip);
        // A clip whose source can't be found is drawn as an empty box.
        if (source == null) return;
        var peaks = source.Peaks;
        var middle = box.Y + box.Height / 2;
        // Half the box height less a 2-pixel margin, so full-scale peaks stop short of the border.
        var half = box.Height / 2 - 2;
        // Clip and track gain are added in dB before conversion, so the drawn height follows the
        // level the clip plays at.
        var gain = AudioFormat.DbToGain(clip.GainDb + trackGainDb);
        // Only columns inside both the clip and the control are walked, so the cost is bounded by
        // the visible width.
        var from = Math.Max(0, Math.Floor(box.X));
        var to = Math.Min(Bounds.Width, Math.Ceiling(box.Right));
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            for (var x = from; x < to; x++)
            {
                // Each column's pixel span x to x+1 becomes timeline times, then source positions
                // through the clip's own mapping.
                var s1 = clip.SourcePositionAt(_editor.XToTime(x));
                var s2 = clip.SourcePositionAt(_editor.XToTime(x + 1));
                // Starting at 0 makes every stroke cross the centre line; the channels are merged
                // by taking the widest min and max over all of them.
                float lo = 0, hi = 0;
                for (var channel = 0; channel < peaks.Channels; channel++)
                {
                    var range = peaks.Range(channel, s1, s2);
                    lo = Math.Min(lo, range.Min);
                    hi = Math.Max(hi, range.Max);
                }
                // Scaled peaks are clamped to ±1 so high gain can't draw past the box; y grows
                // downward, so the top comes from the max and the bottom from the min.
                var top = middle - Math.Min(1, hi * gain) * half;
                var bottom = middle - Math.Max(-1, lo * gain) * half;
                g.BeginFigure(new Point(x + 0.5, top), false);
                // Setting the bottom to at least top + 1 keeps a 1-pixel tick for silence; the
                // +0.5 centres each stroke on its pixel column.
                g.LineTo(new Point(x + 0.5, Math.Max(bottom, top + 1)));
                g.EndFigure(false);
            }
        }
        // All the columns go into one geometry and one draw call.
        context.DrawGeometry(null, WavePen, geometry);
    }

    private void DrawFades(DrawingContext context, SoundClip clip, Rect box)
    {
        // The fade-in ends FadeIn seconds after the clip's start; the fade-out begins FadeOut
        // seconds before its end.
        var fadeInX = _editor!.TimeToX(clip.Start + clip.FadeIn);
        var fadeOutX = _editor.TimeToX(clip.End - clip.FadeOut);
        if (clip.FadeIn > 0)
        {
            // The shaded triangle sits above the ramp line, which runs from the bottom corner to
            // the top at the fade's end.
            Triangle(context, new Point(box.X, box.Y), new Point(fadeInX, box.Y), new Point(box.X, box.Bottom));
            context.DrawLine(FadePen, new Point(box.X, box.Bottom), new Point(fadeInX, box.Y));
        }
        if (clip.FadeOut > 0)
        {
            Triangle(context, new Point(fadeOutX, box.Y), new Point(box.Right, box.Y), new Point(box.Right, box.Bottom));
            context.DrawLine(FadePen, new Point(fadeOutX, box.Y), new Point(box.Right, box.Bottom));
        }
        // The handles are drawn even when the fades are zero; they then sit in the top corners so
        // a fade can be dragged out from nothing.
        context.FillRectangle(HandleBrush, FadeHandle(fadeInX, box, left: true));
        context.FillRectangle(HandleBrush, FadeHandle(fadeOutX, box, left: false));
    }

    private static void Triangle(DrawingContext context, Point a, Point b, Point c)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(a, true);
            g.LineTo(b);
            g.LineTo(c);
            g.EndFigure(true);
        }
        // Filled with no outline; the ramp line is drawn separately by DrawFades.
        context.DrawGeometry(FadeBrush, null, geometry);
    }

    /// <summary>The handle sits inside the clip at the top, at the end of the fade.</summary>
    private static Rect FadeHandle(double x, Rect box, bool left)
        => new(Math.Clamp(left ? x : x - HandleSize, box.X, Math.Max(box.X, box.Right - HandleSize)), box.Y, HandleSize, HandleSize);

    // -- hit testing ----------------------------------------------------------

    private int LaneAt(double y) => (int)Math.Floor(y / SoundEditorViewModel.TrackHeight);

    /// <summary>
    /// For each clip, the point is first rejected if it is outside the clip's span widened by
    /// GrabPixels or outside its vertical band. After that the fade handles, grown by 2 pixels,
    /// come first, then the start and end edges, then the body. That order puts the handles ahead
    /// of the trim edges in the corners.
    /// </summary>
    private (SoundClip? clip, DragKind kind) HitTest(Point point)
    {
        var lane = LaneAt(point.Y);
        if (_editor == null || lane < 0 || lane >= _editor.Project.Tracks.Count) return (null, DragKind.None);
        // Later clips are drawn on top, so they are found first.
        foreach (var clip in Enumerable.Reverse(_editor.Project.Tracks[lane].Clips))
        {
            var box = ClipBox(clip, lane * SoundEditorViewModel.TrackHeight);
            // WithX(box.X) turns Contains into a test of the vertical band alone.
            if (point.X < box.X - GrabPixels || point.X > box.Right + GrabPixels || !box.Contains(point.WithX(box.X))) continue;
            if (FadeHandle(_editor.TimeToX(clip.Start + clip.FadeIn), box, left: true).Inflate(2).Contains(point)) return (clip, DragKind.FadeIn);
            if (FadeHandle(_editor.TimeToX(clip.End - clip.FadeOut), box, left: false).Inflate(2).Contains(point)) return (clip, DragKind.FadeOut);
            // The start edge is checked first, so on a clip under 12 pixels wide, where both edges
            // are in reach, the start wins; a point up to 6 pixels outside the clip still grabs
            // the edge.
            if (Math.Abs(point.X - box.X) <= GrabPixels) return (clip, DragKind.TrimStart);
            if (Math.Abs(point.X - box.Right) <= GrabPixels) return (clip, DragKind.TrimEnd);
            if (box.Contains(point)) return (clip, DragKind.Move);
        }
        return (null, DragKind.None);
    }

    /// <summary>
    /// Move and None both give null, the default cursor.
    /// </summary>
    private static Cursor? CursorFor(DragKind kind) => kind switch
    {
        DragKind.TrimStart or DragKind.TrimEnd => new Cursor(StandardCursorType.SizeWestEast),
        DragKind.FadeIn or DragKind.FadeOut => new Cursor(StandardCursorType.Hand),
        _ => null,
    };

    // -- pointer --------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_editor == null) return;
        Focus();
        var point = e.GetPosition(this);
        var properties = e.GetCurrentPoint(this).Properties;
        // The hit test runs before selection, so the same result drives both selection and drag
        // kind.
        var (clip, kind) = HitTest(point);

        // A click on a clip selects it, a click on an empty spot selects that lane's track.
        if (clip != null) _editor.SelectedClipId = clip.Id;
        else
        {
            // An empty spot clears the clip selection; the track changes only if the point is
            // inside a lane, so a press below the last lane just clears.
            _editor.SelectedClipId = null;
            var lane = LaneAt(point.Y);
            if (lane >= 0 && lane < _editor.Project.Tracks.Count) _editor.SelectedTrackId = _editor.Project.Tracks[lane].Id;
        }

        // Selection has already been updated above; the menu opens only over a clip, but the press
        // is handled either way.
        if (properties.IsRightButtonPressed)
        {
            if (clip != null) _clipMenu.Open(this);
            e.Handled = true;
            return;
        }
        // Only a left press on a clip starts a drag; any other press just selects.
        if (!properties.IsLeftButtonPressed || clip == null) return;

        _drag = kind;
        _dragClip = clip;
        _original = clip.Clone();
        _pressedAt = point;
        _dragStarted = false;
        // Capture keeps moves and the release coming to this control while the pointer is outside
        // it.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_editor == null) return;
        var point = e.GetPosition(this);
        // Hover time is updated on every move, clamped at zero, whether or not a drag is in
        // progress.
        _editor.HoverTime = Math.Max(0, _editor.XToTime(point.X));

        if (_drag == DragKind.None || _dragClip == null || _original == null)
        {
            // With no drag, the cursor shows what a press here would grab.
            Cursor = CursorFor(HitTest(point).kind);
            return;
        }
        if (!_dragStarted)
        {
            // Movement below the threshold on both axes is ignored, so a jittery click doesn't
            // edit the clip.
            if (Math.Abs(point.X - _pressedAt.X) < DragThreshold && Math.Abs(point.Y - _pressedAt.Y) < DragThreshold) return;
            _dragStarted = true;
            // One undo step for the whole drag, taken before the first change.
            _editor.RecordUndo();
        }

        // Shift is read on each move, so pressing or releasing it mid-drag switches between
        // snapped and exact placement.
        var exact = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Seconds from the total horizontal pixels since the press; for example, 50 px at 100 px/s
        // is 0.5 s.
        var delta = (point.X - _pressedAt.X) / _editor.PixelsPerSecond;
        switch (_drag)
        {
            case DragKind.Move:
                Move(_dragClip, _original, delta, exact);
                // The lane is taken from the pointer on each step, so a move can cross tracks and
                // come back.
                MoveToLane(_dragClip, LaneAt(point.Y));
                break;
            case DragKind.TrimStart:
                TrimStart(_dragClip, _original, Snap(_original.Start + delta, _dragClip, exact));
                break;
            case DragKind.TrimEnd:
                TrimEnd(_dragClip, _original, Snap(_original.End + delta, _dragClip, exact));
                break;
            case DragKind.FadeIn:
                _dragClip.FadeIn = Math.Max(0, _original.FadeIn + delta);
                break;
            case DragKind.FadeOut:
                // Dragging the fade-out handle left lengthens the fade, so the offset is
                // subtracted.
                _dragClip.FadeOut = Math.Max(0, _original.FadeOut - delta);
                break;
        }
        // Runs for every kind, since a move between lanes or a trim can leave fades longer than
        // the clip allows.
        _dragClip.ClampFades();
        _editor.NotifyProjectChanged();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Clears the drag whatever button is released; if the drag never started, the clip was
        // only selected and no undo was recorded.
        _drag = DragKind.None;
        _dragClip = null;
        _original = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // During a drag the pointer is captured and still editing, so the hover time is kept.
        if (_editor != null && _drag == DragKind.None) _editor.HoverTime = null;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Alt or Shift leave the wheel to the scroller around the lanes, which scrolls them up and down.
        if (_editor == null || e.KeyModifiers.HasFlag(KeyModifiers.Alt) || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
        // Each wheel notch zooms by a factor of 1.2 around the pointer's x, so Delta.Y of 1 gives
        // 1.2 and −1 gives 1/1.2. Otherwise the view scrolls 60 pixels per notch, converted to
        // seconds, using the horizontal delta when there is one; the negation makes wheel-down
        // move later in time.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            _editor.ZoomAround(Math.Pow(1.2, e.Delta.Y), e.GetPosition(this).X);
        else
            _editor.ScrollBy(-(Math.Abs(e.Delta.X) > 0 ? e.Delta.X : e.Delta.Y) * 60 / _editor.PixelsPerSecond);
        // Marking the event handled stops the surrounding scroller from also scrolling the lanes
        // vertically.
        e.Handled = true;
    }

    // -- edits ----------------------------------------------------------------

    /// <summary>
    /// The nearest other clip edge, the playhead or 0 within <see cref="SoundEditorViewModel.SnapPixels"/>,
    /// else the time itself. The clip being dragged never snaps to itself.
    /// </summary>
    private double? SnapTarget(double seconds, SoundClip dragged)
    {
        // Candidates are the start and end of every other clip on any track, plus the playhead and
        // 0.
        var edges = _editor!.Project.AllClips.Where(c => c.Id != dragged.Id)
            .SelectMany(c => new[] { c.Start, c.End })
            .Append(_editor.Playhead).Append(0);
        // First can't fail because the playhead and 0 are always in the list.
        var nearest = edges.OrderBy(edge => Math.Abs(edge - seconds)).First();
        // The pixel reach is converted to seconds at the current zoom, so snapping feels the same
        // on screen; for example, a reach of 8 px at 200 px/s is 0.04 s.
        return Math.Abs(nearest - seconds) <= SoundEditorViewModel.SnapPixels / _editor.PixelsPerSecond ? nearest : null;
    }

    /// <summary>
    /// Exact placement skips snapping; otherwise the time snaps to a target if one is in reach and
    /// is left unchanged if not.
    /// </summary>
    private double Snap(double seconds, SoundClip dragged, bool exact)
        => exact ? seconds : SnapTarget(seconds, dragged) ?? seconds;

    private void Move(SoundClip clip, SoundClip original, double delta, bool exact)
    {
        // The start is clamped at 0 before snapping, so the clip can't be pushed before the
        // timeline's start.
        var start = Math.Max(0, original.Start + delta);
        if (!exact)
        {
            // Whichever end of the clip is nearer to something to snap to wins.
            var byStart = SnapTarget(start, clip);
            var byEnd = SnapTarget(start + original.Duration, clip);
            // The end whose snap is closer wins, and the start wins a tie. For example, a 3 s clip
            // at 4.95 with targets at 5.0 and 8.0 gives distances of 0.05 and 0.02, so the end
            // snaps and the start becomes 5.0.
            if (byStart is { } s && (byEnd is not { } e1 || Math.Abs(s - start) <= Math.Abs(e1 - start - original.Duration))) start = s;
            else if (byEnd is { } e2) start = e2 - original.Duration;
        }
        // Clamped again because snapping by the end can pull the start below zero.
        clip.Start = Math.Max(0, start);
    }

    private void MoveToLane(SoundClip clip, int lane)
    {
        var tracks = _editor!.Project.Tracks;
        // A pointer above or below the lanes leaves the clip where it is.
        if (lane < 0 || lane >= tracks.Count) return;
        var from = _editor.Project.TrackOf(clip);
        var to = tracks[lane];
        // Nothing happens if the clip's track isn't found or the lane hasn't changed.
        if (from == null || from == to) return;
        from.Clips.Remove(clip);
        // The clip is appended, so on its new lane it is drawn on top and found first by HitTest.
        to.Clips.Add(clip);
        _editor.SelectedTrackId = to.Id;
    }

    /// <summary>
    /// Moves the clip's left edge to the given time, keeping the sound under the rest of it where
    /// it was. The left edge plays the end of the source when the clip is reversed.
    /// </summary>
    private void TrimStart(SoundClip clip, SoundClip original, double time)
    {
        // The source's length caps how far an edge can open; if the source is missing, the clip's
        // original SourceOut serves as the cap.
        var limit = _editor!.Project.SourceOf(clip)?.DurationSeconds ?? original.SourceOut;
        // Timeline seconds times tempo give source seconds; for example, at tempo 2, dragging 0.5
        // s moves the source by 1 s.
        var shift = (Math.Max(0, time) - original.Start) * original.Tempo;
        // Keeps at least MinDuration on the timeline, expressed in source seconds.
        var shortest = SoundClip.MinDuration * original.Tempo;
        if (original.Reverse)
        {
            // The upper bound is the larger of the limit and the original SourceOut, so a clip
            // already running past its source isn't cut down by the cap.
            clip.SourceOut = Math.Clamp(original.SourceOut - shift, original.SourceIn + shortest, Math.Max(limit, original.SourceOut));
            // The start is derived back from the clamped source value, so when the clamp stops the
            // source, the edge on screen stops with it.
            clip.Start = original.Start + (original.SourceOut - clip.SourceOut) / original.Tempo;
        }
        else
        {
            // For example, with SourceIn 1, Start 10 and tempo 1, dragging to 9.5 gives SourceIn
            // 0.5 and Start 9.5; dragging to 8 clamps SourceIn at 0 and Start at 9.
            clip.SourceIn = Math.Clamp(original.SourceIn + shift, 0, original.SourceOut - shortest);
            clip.Start = original.Start + (clip.SourceIn - original.SourceIn) / original.Tempo;
        }
    }

    /// <summary>Moves the clip's right edge to the given time; the start stays put.</summary>
    private void TrimEnd(SoundClip clip, SoundClip original, double time)
    {
        var limit = _editor!.Project.SourceOf(clip)?.DurationSeconds ?? original.SourceOut;
        // Unlike TrimStart, the time isn't clamped here; the source clamps below are what keep the
        // clip at least MinDuration long.
        var shift = (time - original.End) * original.Tempo;
        var shortest = SoundClip.MinDuration * original.Tempo;
        // In a reversed clip the right edge plays the start of the source, so widening it lowers
        // SourceIn.
        if (original.Reverse)
            clip.SourceIn = Math.Clamp(original.SourceIn - shift, 0, original.SourceOut - shortest);
        else
            clip.SourceOut = Math.Clamp(original.SourceOut + shift, original.SourceIn + shortest, Math.Max(limit, original.SourceOut));
    }

    // -- adding sounds at a spot ----------------------------------------------

    /// <summary>The time and lane under a point; one lane past the last asks for a new track.</summary>
    private (double at, int track) SpotAt(Point point, KeyModifiers modifiers)
    {
        var at = Math.Max(0, _editor!.XToTime(point.X));
        // The time goes through SnapPlayhead unless Shift is held.
        if (!modifiers.HasFlag(KeyModifiers.Shift)) at = _editor.SnapPlayhead(at);
        // The lane is clamped to 0 through the track count; with 2 tracks, a point five lanes down
        // gives 2.
        return (at, Math.Clamp(LaneAt(point.Y), 0, _editor.Project.Tracks.Count));
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (_editor == null) return;
        var paths = FileDrop.LocalPaths(e);
        // Drops that carry no local files are left unhandled.
        if (paths.Count == 0) return;
        e.Handled = true;
        // The spot is fixed when the drop happens, before the import starts running in the
        // background.
        var (at, track) = SpotAt(e.GetPosition(this), e.KeyModifiers);
        Import(() => _editor.ImportFilesAsync(paths, at, track));
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double-click on a clip doesn't open the import dialog.
        if (_editor == null || HitTest(e.GetPosition(this)).clip != null) return;
        // The time and lane are fixed before the dialog opens, so the pointer's position after the
        // dialog closes doesn't matter.
        var (at, track) = SpotAt(e.GetPosition(this), e.KeyModifiers);
        e.Handled = true;
        Import(async () =>
        {
            var files = await FileDialogService.OpenFileAsync("Import Sounds", "Audio Files", AudioImporter.SupportedPatterns, true);
            // A null result means nothing was picked, so nothing is imported.
            if (files != null) await _editor.ImportFilesAsync(files, at, track);
        });
    }

    /// <summary>
    /// Async void lets event handlers start an import without awaiting it; the catch logs the
    /// error, because an exception escaping an async void method isn't returned to any caller.
    /// </summary>
    private static async void Import(Func<System.Threading.Tasks.Task> import)
    {
        try
        {
            await import();
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Sound Editor couldn't add the sounds");
        }
    }
}
