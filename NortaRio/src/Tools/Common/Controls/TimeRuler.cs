using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace NortaRio.Tools.Common.Controls;

/// <summary>
/// The time strip above the timeline.
/// <para>
/// Time is marked with labelled ticks, half ticks and minor ticks. A green line shows where the
/// playhead is, a red line shows where the program time ends, and the time under the pointer is
/// pictured with a line of its own.
/// </para>
/// </summary>
public sealed class TimeRuler : Control
{
    /// <summary>
    /// The ruler keeps this fixed height and sets it in the constructor.
    /// </summary>
    public const double RulerHeight = 50;

    /// <summary>The smallest gap, in pixels, between two labels and between two ticks.</summary>
    private const double MinLabelSpacing = 80;
    /// <summary>
    /// Minor ticks may sit as close as 4 pixels apart, far denser than labels.
    /// </summary>
    private const double MinTickSpacing = 4;

    /// <summary>Every gap a label can sit over, in milliseconds. If none is wide enough, the last one is used.</summary>
    private static readonly int[] LabelStepsMs =
    {
        50, 100, 250, 500, 1000, 2000, 5000, 10000, 15000, 30000, 60000, 120000, 300000, 600000
    };

    /// <summary>Every graduation a tick can sit over, in milliseconds. If none is wide enough, the last one is used.</summary>
    private static readonly int[] TickStepsMs =
    {
        10, 50, 100, 250, 500, 1000, 5000, 10000, 30000, 60000, 300000
    };

    internal static readonly IPen CursorPen = new Pen(new SolidColorBrush(Color.Parse("#42D92E")), 2);
    internal static readonly IPen EndPen = new Pen(new SolidColorBrush(Color.Parse("#D92E2E")), 2);
    internal static readonly IPen HoverPen = new Pen(new SolidColorBrush(Color.Parse("#CC000814")), 1.5);
    private static readonly IPen LabelTickPen = new Pen(Brushes.Gray, 2);
    private static readonly IPen HalfTickPen = new Pen(Brushes.Gray, 2);
    private static readonly IPen MinorTickPen = new Pen(Brushes.Gray);
    private static readonly IPen BorderPen = new Pen(Brushes.DarkGray);
    private static readonly IBrush ChipBrush = new SolidColorBrush(Color.Parse("#CC000814"));
    private static readonly Typeface Typeface = new(FontFamily.Default, FontStyle.Normal, FontWeight.Normal);

    /// <summary>
    /// The view this ruler reads from and listens to for redraws; null draws only the border.
    /// </summary>
    private ITimelineView? _view;
    /// <summary>
    /// Set only by a left press on the ruler and cleared on release. While set, moves keep seeking
    /// and leaving the ruler keeps the hover reading.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// The gap between two labels, in seconds, at the given zoom.
    /// </summary>
    public static double LabelStep(double pixelsPerSecond) => Pick(LabelStepsMs, pixelsPerSecond, MinLabelSpacing) / 1000.0;

    public TimeRuler()
    {
        Height = RulerHeight;
        Background = Brushes.Transparent;
        ClipToBounds = true;
    }

    /// <summary>Paints behind the ticks. Transparent by default.</summary>
    public IBrush? Background { get; set; }

    /// <summary>
    /// The timeline this ruler reads from and seeks on.
    /// </summary>
    public ITimelineView? View
    {
        get => _view;
        set
        {
            // Unhook the old view first, so a replaced view no longer triggers redraws of this
            // ruler.
            if (_view is not null)
            {
                _view.ViewChanged -= InvalidateVisual;
                _view.ProjectChanged -= InvalidateVisual;
            }

            _view = value;

            if (_view is not null)
            {
                _view.ViewChanged += InvalidateVisual;
                _view.ProjectChanged += InvalidateVisual;
            }

            InvalidateVisual();
        }
    }

    /// <summary>
    /// The smallest step that is at least <paramref name="minSpacing"/> pixels wide, or the largest step if none is.
    /// </summary>
    private static int Pick(int[] stepsMs, double pixelsPerSecond, double minSpacing)
    {
        // Steps are tried in ascending order, so the first one that fits is the finest one that
        // fits. At 100 px/s, the tick steps give 10 ms = 1 px (too narrow) and 50 ms = 5 px, so 50
        // ms is picked.
        foreach (var step in stepsMs)
        {
            if (step / 1000.0 * pixelsPerSecond >= minSpacing)
            {
                return step;
            }
        }

        return stepsMs[^1];
    }

    /// <summary>
    /// Time as people write it, since 60 gets 1:00 and not 0:60.
    /// </summary>
    public static string FormatTime(double seconds, bool precise = true)
    {
        // Negative times show as 0:00. For example, 75.5 s gives "1:15.500" when precise and
        // "1:15" otherwise. Rounding comes first, so 59.6 s shows as 1:00 rather than 0:60.
        seconds = Math.Round(Math.Max(0, seconds), precise ? 3 : 0, MidpointRounding.AwayFromZero);
        var minutes = (int)(seconds / 60);
        var rest = seconds - (minutes * 60);

        return precise ? $"{minutes}:{rest:00.000}" : $"{minutes}:{rest:00}";
    }

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        var rect = new Rect(bounds.Size);

        if (Background is not null)
        {
            context.FillRectangle(Background, rect);
        }

        //The bottom edge is painted first, under the ticks and labels.
        context.DrawLine(BorderPen, new Point(0, rect.Height - 0.5), new Point(rect.Width, rect.Height - 0.5));

        // Without a view or any width there is nothing to place, but the border is still drawn.
        if (_view is null || rect.Width <= 0)
        {
            return;
        }

        DrawTicks(context, rect);
        if (_view.HoverTime is { } hover)
        {
            DrawHover(context, rect, hover);
        }

        // A playhead at 0 or earlier draws no green line.
        if (_view.Playhead > 0)
        {
            Vertical(context, CursorPen, _view.TimeToX(_view.Playhead), rect.Height);
        }

        if (_view.ProgramSeconds > 0)
        {
            Vertical(context, EndPen, _view.TimeToX(_view.ProgramSeconds), rect.Height);
        }
    }

    private void DrawTicks(DrawingContext context, Rect bounds)
    {
        var pixelsPerSecond = _view!.PixelsPerSecond;
        var labelMs = Pick(LabelStepsMs, pixelsPerSecond, MinLabelSpacing);
        // Ticks are never spaced wider than labels.
        var tickMs = Math.Min(Pick(TickStepsMs, pixelsPerSecond, MinTickSpacing), labelMs);
        // Integer halving, so a 50 ms label step gives 25 ms half ticks.
        var halfMs = labelMs / 2;
        var height = bounds.Height;
        var center = height / 2;
        var quarter = height / 4;

        //The whole number of gaps the left edge has already gone past, so the ruler doesn't begin again in the middle of one.
        var first = (long)Math.Floor(_view.ScrollSeconds * 1000 / tickMs) * tickMs;
        // One label step past the right edge is included, so a label straddling the edge is still
        // drawn.
        var last = (long)Math.Ceiling(_view.XToTime(bounds.Width) * 1000) + labelMs;
        //Nothing earlier than one tick in, so 0 never gets one.
        var ms = Math.Max(tickMs, first);

        for (; ms <= last; ms += tickMs)
        {
            var x = _view.TimeToX(ms / 1000.0);

            // For example, with 1000 ms labels and 50 ms ticks, 1000 gets a label, 1500 a half
            // tick and 1050 a minor tick.
            if (ms % labelMs == 0)
            {
                context.DrawLine(LabelTickPen, new Point(x, 0), new Point(x, height));

                var text = Text(Label(ms, labelMs), 13, Brushes.White);
                context.DrawText(text, new Point(x - (text.Width / 2), center - (text.Height / 2)));
            } else if (halfMs > 0 && ms % halfMs == 0)
            {
                context.DrawLine(HalfTickPen, new Point(x, height), new Point(x, height - center));
            } else
            {
                context.DrawLine(MinorTickPen, new Point(x, height), new Point(x, height - quarter));
            }
        }
    }

    /// <summary>
    /// What a graduation is called: minutes at steps of a minute or more, fractional seconds below a second,
    /// whole seconds otherwise.
    /// </summary>
    private static string Label(long ms, int labelMs)
    {
        // 90000 ms gives "1:30", and 120000 ms gives "2m".
        if (labelMs >= 60000)
        {
            var totalSeconds = ms / 1000;
            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;
            return seconds == 0 ? $"{minutes}m" : $"{minutes}:{seconds:D2}";
        }

        // Below a second, 250 ms gives "0.25s". From one second up, whole seconds are shown, so
        // 5000 ms gives "5s".
        return labelMs < 1000
            ? (ms / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + "s"
            : ms / 1000 + "s";
    }

    /// <summary>
    /// The line the pointer is standing over, with the time at that point in a chip on top.
    /// </summary>
    private void DrawHover(DrawingContext context, Rect bounds, double time)
    {
        var x = _view!.TimeToX(time);
        // A hover point scrolled out of sight draws nothing, chip included.
        if (x < 0 || x > bounds.Width)
        {
            return;
        }

        Vertical(context, HoverPen, x, bounds.Height);

        //The chip is clamped so it doesn't leak off the track at the edge.
        var text = Text(FormatTime(time, precise: true), 11, Brushes.White);
        var width = text.Width + 8;
        // The outer Math.Max keeps the upper bound from dropping below 0 when the chip is wider
        // than the ruler, since Math.Clamp throws if min is greater than max.
        var chipX = Math.Clamp(x + 4, 0, Math.Max(0, bounds.Width - width));
        context.FillRectangle(ChipBrush, new Rect(chipX, 2, width, text.Height + 2), 3);
        context.DrawText(text, new Point(chipX + 4, 3));
    }

    internal static void Vertical(DrawingContext context, IPen pen, double x, double height)
    {
        // NaN positions are skipped. So are lines lying wholly left of the ruler, where 2 pixels
        // is the widest pen used here.
        if (double.IsNaN(x) || x < -2)
        {
            return;
        }

        context.DrawLine(pen, new Point(x, 0), new Point(x, height));
    }

    private static FormattedText Text(string text, double size, IBrush brush) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, size, brush);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (_view is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        //Playback is stopped before the playhead jumps.
        _view.Stop();

        _dragging = true;
        // A time left of zero is clamped to 0 before snapping.
        _view.Playhead = PlayheadAt(Math.Max(0, _view.XToTime(e.GetPosition(this).X)), e.KeyModifiers);
        // Capture keeps move and release events coming while the pointer drags past the ruler's
        // edges.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_view is null)
        {
            return;
        }

        var time = Math.Max(0, _view.XToTime(e.GetPosition(this).X));
        _view.HoverTime = time;

        if (_dragging)
        {
            _view.Playhead = PlayheadAt(time, e.KeyModifiers);
        }
    }

    /// <summary>
    /// The snapped playhead time for the pointer, or the exact time while Shift is held.
    /// </summary>
    private double PlayheadAt(double time, KeyModifiers modifiers) => modifiers.HasFlag(KeyModifiers.Shift) ? time : _view!.SnapPlayhead(time);

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);

        //While dragging, the reading stays even when the pointer leaves the ruler.
        if (_view is not null && !_dragging)
        {
            _view.HoverTime = null;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        _dragging = false;
        // Releasing capture lets other controls receive the pointer again.
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        if (_view is null)
        {
            return;
        }

        //Ctrl or Meta zooms around the pointer, otherwise the wheel scrolls.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            // Each wheel unit scales zoom by 1.2, and a negative delta divides by it.
            _view.ZoomAround(Math.Pow(1.2, e.Delta.Y), e.GetPosition(this).X);
        } else
        {
            // A horizontal wheel wins over a vertical one. Each unit moves 60 pixels, turned into
            // seconds at the current zoom.
            _view.ScrollBy(-(Math.Abs(e.Delta.X) > 0 ? e.Delta.X : e.Delta.Y) * 60 / _view.PixelsPerSecond);
        }

        e.Handled = true;
    }
}
