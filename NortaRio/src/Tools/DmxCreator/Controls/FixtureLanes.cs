using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using NortaRio.Tools.Dmx.Fixtures;
using NortaRio.Tools.Common.Controls;

namespace NortaRio.Tools.DmxCreator.Controls
{
    //One lane per patched fixture beside its row in the fixture list, coloured with what the
    //fixture shows over time, and, once the row is opened, one level curve per channel beside its
    //channel row. Over them: the selected stretch, a running take, the hover line, the playhead and
    //the program end.
    //Click a lane selects its fixture (ctrl adds, shift extends) and puts the playhead there; drag
    //across a lane picks a stretch; drag on an opened channel draws its level. The wheel scrolls in
    //time, ctrl/cmd-wheel zooms around the pointer, alt/shift-wheel is left to the scroller.
    public sealed class FixtureLanes : Avalonia.Controls.Control
    {
        /// <summary>Pixels between two colour samples along a lane.</summary>
        private const double SampleWidth = 2;
        /// <summary>Space kept above and below the colour band and the level curves.</summary>
        private const double BandInset = 8, CurveInset = 4;
        /// <summary>The pointer must move this far before a press on a lane picks a stretch.</summary>
        private const double DragThreshold = 3;

        private static readonly IBrush LaneBrush = new SolidColorBrush(Color.Parse("#0A1328"));
        private static readonly IBrush SelectedLaneBrush = new SolidColorBrush(Color.Parse("#12213F"));
        private static readonly IBrush ChannelBrush = new SolidColorBrush(Color.Parse("#07101F"));
        private static readonly IPen LanePen = new Pen(new SolidColorBrush(Color.Parse("#40FFFFFF")));
        private static readonly IPen ChannelPen = new Pen(new SolidColorBrush(Color.Parse("#18FFFFFF")));
        private static readonly IBrush StretchBrush = new SolidColorBrush(Color.Parse("#334DA3FF"));
        private static readonly IPen StretchPen = new Pen(new SolidColorBrush(Color.Parse("#4DA3FF")));
        private static readonly IBrush TakeBrush = new SolidColorBrush(Color.Parse("#33FF6B6B"));
        private static readonly IPen TakePen = new Pen(new SolidColorBrush(Color.Parse("#FF6B6B")), 2);

        private enum Gesture { None, Lane, Stretch, Draw }

        private DmxCreatorViewModel _editor;
        private Gesture _gesture;
        private PatchedFixture _pressedFixture;
        private int _drawChannel;
        private Point _pressedAt;
        private KeyModifiers _pressedKeys;
        private double _lastTime;
        private int _lastValue;

        public FixtureLanes()
        {
            ClipToBounds = true;
            Cursor = new Cursor(StandardCursorType.Cross);
        }

        public DmxCreatorViewModel Editor
        {
            get => _editor;
            set
            {
                if (_editor != null)
                {
                    _editor.ViewChanged -= InvalidateVisual;
                    _editor.ProjectChanged -= InvalidateVisual;
                    _editor.LiveChanged -= InvalidateVisual;
                    _editor.FixturesChanged -= OnFixturesChanged;
                }
                _editor = value;
                if (_editor != null)
                {
                    _editor.ViewChanged += InvalidateVisual;
                    _editor.ProjectChanged += InvalidateVisual;
                    _editor.LiveChanged += InvalidateVisual;
                    _editor.FixturesChanged += OnFixturesChanged;
                    if (Bounds.Width > 0) _editor.ViewportWidth = Bounds.Width;
                }
                OnFixturesChanged();
            }
        }

        private void OnFixturesChanged()
        {
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double height = 0;
            if (_editor != null)
                foreach (PatchedFixture f in _editor.Fixtures) height += f.RowHeight;
            return new Size(0, height);
        }

        protected override void OnSizeChanged(Avalonia.Controls.SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // Zoom to fit, paging and the scroll range all work from the width the lanes have.
            if (_editor != null && e.NewSize.Width > 0) _editor.ViewportWidth = e.NewSize.Width;
        }

        public override void Render(DrawingContext context)
        {
            context.FillRectangle(LaneBrush, new Rect(Bounds.Size));
            if (_editor == null) return;

            double width = Bounds.Width;
            double y = 0;
            foreach (PatchedFixture f in _editor.Fixtures)
            {
                if (f.IsSelected) context.FillRectangle(SelectedLaneBrush, new Rect(0, y, width, PatchedFixture.LaneHeight));
                DrawColours(context, f, y, width);

                if (f.IsExpanded)
                    for (int c = 0; c < f.Channels.Count; c++)
                        DrawChannel(context, f, c, y + PatchedFixture.LaneHeight + c * PatchedFixture.ChannelHeight, width);

                if (_editor.TakeStartSeconds is { } take && _editor.IsInTake(f))
                {
                    double from = _editor.TimeToX(take), to = _editor.TimeToX(_editor.Playhead);
                    context.FillRectangle(TakeBrush, new Rect(from, y, Math.Max(0, to - from), f.RowHeight));
                    TimeRuler.Vertical(context, TakePen, from, f.RowHeight);
                }

                y += f.RowHeight;
                context.DrawLine(LanePen, new Point(0, y - 0.5), new Point(width, y - 0.5));
            }

            double height = Bounds.Height;
            if (_editor.SelectionStart is { } start)
            {
                double x1 = _editor.TimeToX(start), x2 = _editor.TimeToX(start + _editor.SelectionLength);
                context.FillRectangle(StretchBrush, new Rect(x1, 0, Math.Max(1, x2 - x1), height));
                context.DrawLine(StretchPen, new Point(x1, 0), new Point(x1, height));
                context.DrawLine(StretchPen, new Point(x2, 0), new Point(x2, height));
            }
            if (_editor.HoverTime is { } hover) TimeRuler.Vertical(context, TimeRuler.HoverPen, _editor.TimeToX(hover), height);
            if (_editor.ProgramSeconds > 0) TimeRuler.Vertical(context, TimeRuler.EndPen, _editor.TimeToX(_editor.ProgramSeconds), height);
            TimeRuler.Vertical(context, TimeRuler.CursorPen, _editor.TimeToX(_editor.Playhead), height);
        }

        /// <summary>
        /// The fixture's colour over time in its header band, one stripe per LED, with runs of the
        /// same colour drawn as one rectangle.
        /// </summary>
        private void DrawColours(DrawingContext context, PatchedFixture f, double y, double width)
        {
            int leds = Math.Max(1, f.LedCount);
            double band = (PatchedFixture.LaneHeight - 2 * BandInset) / leds;
            Span<Rgb> colours = stackalloc Rgb[leds];
            Rgb[] runColour = new Rgb[leds];
            double[] runStart = new double[leds];

            for (double x = 0; ; x += SampleWidth)
            {
                bool end = x >= width;
                if (!end)
                {
                    int frame = _editor.SecondsToFrame(_editor.XToTime(x));
                    if (leds > 1) f.PreviewLedsAt(frame, colours);
                    else colours[0] = f.PreviewAt(frame);
                }

                for (int led = 0; led < leds; led++)
                {
                    if (!end && x > 0 && colours[led] == runColour[led]) continue;
                    // The run that just ended is drawn, unless it was dark.
                    if (x > 0 && runColour[led] != Rgb.Black)
                        context.FillRectangle(new ImmutableSolidColorBrush(Color.FromRgb(runColour[led].R, runColour[led].G, runColour[led].B)),
                            new Rect(runStart[led], y + BandInset + led * band, x - runStart[led], band));
                    if (end) continue;
                    runColour[led] = colours[led];
                    runStart[led] = x;
                }
                if (end) break;
            }
        }

        /// <summary>One channel's level over time as a filled curve, 0 at the bottom of its row
        /// and 255 at the top; a locked channel is dimmed.</summary>
        private void DrawChannel(DrawingContext context, PatchedFixture f, int channel, double top, double width)
        {
            context.FillRectangle(ChannelBrush, new Rect(0, top, width, PatchedFixture.ChannelHeight));
            context.DrawLine(ChannelPen, new Point(0, top + 0.5), new Point(width, top + 0.5));

            Color accent = Color.Parse(ChannelRoles.LaneColor(f.Channels[channel].Role));
            double opacity = f.ChannelRows[channel].IsLocked ? 0.45 : 1;
            double bottom = top + PatchedFixture.ChannelHeight - CurveInset;
            double range = PatchedFixture.ChannelHeight - 2 * CurveInset;

            var geometry = new StreamGeometry();
            using (StreamGeometryContext g = geometry.Open())
            {
                g.BeginFigure(new Point(0, bottom), true);
                for (double x = 0; x <= width + SampleWidth; x += SampleWidth)
                {
                    int value = f.ValueAt(channel, _editor.SecondsToFrame(_editor.XToTime(x)));
                    g.LineTo(new Point(x, bottom - value / 255.0 * range));
                }
                g.LineTo(new Point(width + SampleWidth, bottom));
                g.EndFigure(true);
            }

            using (context.PushOpacity(opacity))
                context.DrawGeometry(new ImmutableSolidColorBrush(accent, 0.3), new Pen(new ImmutableSolidColorBrush(accent), 1.5), geometry);
        }

        /// <summary>The fixture under a height, and the channel row it is over (-1 for its header band or a closed row).</summary>
        private (PatchedFixture Fixture, int Channel)? HitTest(double y)
        {
            double top = 0;
            foreach (PatchedFixture f in _editor.Fixtures)
            {
                if (y >= top && y < top + f.RowHeight)
                {
                    int channel = y < top + PatchedFixture.LaneHeight ? -1 : (int)((y - top - PatchedFixture.LaneHeight) / PatchedFixture.ChannelHeight);
                    return (f, Math.Min(channel, f.Channels.Count - 1));
                }
                top += f.RowHeight;
            }
            return null;
        }

        /// <summary>The level a height stands for on a channel row, 255 at the top and 0 at the bottom.</summary>
        private int ValueAt(PatchedFixture fixture, int channel, double y)
        {
            double top = 0;
            foreach (PatchedFixture f in _editor.Fixtures)
            {
                if (f == fixture) break;
                top += f.RowHeight;
            }
            double bottom = top + PatchedFixture.LaneHeight + (channel + 1) * PatchedFixture.ChannelHeight - CurveInset;
            double range = PatchedFixture.ChannelHeight - 2 * CurveInset;
            return (int)Math.Clamp(Math.Round((bottom - y) / range * 255), 0, 255);
        }

        private double TimeAt(Point point) => Math.Max(0, _editor.XToTime(point.X));

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (_editor == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            Point point = e.GetPosition(this);
            if (HitTest(point.Y) is not { } hit) { _editor.ClearSelection(); return; }

            _pressedFixture = hit.Fixture;
            _pressedAt = point;
            _pressedKeys = e.KeyModifiers;
            _gesture = Gesture.Lane;

            if (hit.Channel >= 0 && _editor.BeginDraw(hit.Fixture, hit.Channel))
            {
                _gesture = Gesture.Draw;
                _lastTime = TimeAt(point);
                _lastValue = ValueAt(hit.Fixture, hit.Channel, point.Y);
                _editor.DrawLine(_lastTime, _lastValue, _lastTime, _lastValue);
                _drawChannel = hit.Channel;
            }

            e.Pointer.Capture(this);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_editor == null) return;
            Point point = e.GetPosition(this);
            double time = TimeAt(point);
            _editor.HoverTime = time;

            switch (_gesture)
            {
                case Gesture.Draw:
                    int value = ValueAt(_pressedFixture, _drawChannel, point.Y);
                    _editor.DrawLine(_lastTime, _lastValue, time, value);
                    _lastTime = time;
                    _lastValue = value;
                    break;
                case Gesture.Lane when Math.Abs(point.X - _pressedAt.X) >= DragThreshold:
                    // A stretch is picked on the fixture pressed: it joins the selection, or
                    // becomes it when it wasn't selected.
                    if (!_pressedFixture.IsSelected) _editor.SelectFixture(_pressedFixture);
                    _gesture = Gesture.Stretch;
                    _editor.SetTimeRange(TimeAt(_pressedAt), time);
                    break;
                case Gesture.Stretch:
                    _editor.SetTimeRange(TimeAt(_pressedAt), time);
                    break;
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_editor == null) return;

            switch (_gesture)
            {
                case Gesture.Draw:
                    _editor.EndDraw();
                    break;
                case Gesture.Lane:
                    // A click selects the fixture, drops a stretch and moves the playhead there.
                    bool additive = _pressedKeys.HasFlag(KeyModifiers.Control) || _pressedKeys.HasFlag(KeyModifiers.Meta);
                    _editor.SelectFixture(_pressedFixture, additive, _pressedKeys.HasFlag(KeyModifiers.Shift));
                    _editor.ClearTimeSelection();
                    _editor.Stop();
                    _editor.Playhead = TimeAt(_pressedAt);
                    break;
            }

            _gesture = Gesture.None;
            _pressedFixture = null;
            e.Pointer.Capture(null);
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            if (_gesture == Gesture.Draw) _editor?.EndDraw();
            _gesture = Gesture.None;
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            if (_editor != null && _gesture == Gesture.None) _editor.HoverTime = null;
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            // Alt or Shift leave the wheel to the scroller around the lanes, which scrolls them up and down.
            if (_editor == null || e.KeyModifiers.HasFlag(KeyModifiers.Alt) || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                _editor.ZoomAround(Math.Pow(1.2, e.Delta.Y), e.GetPosition(this).X);
            else
                _editor.ScrollBy(-(Math.Abs(e.Delta.X) > 0 ? e.Delta.X : e.Delta.Y) * 60 / _editor.PixelsPerSecond);
            e.Handled = true;
        }
    }
}
