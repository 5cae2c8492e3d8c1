using Avalonia;
using Avalonia.Media;
using System;
using Rgb = NortaRio.Tools.Dmx.Fixtures.Rgb;
using NortaRio.Tools.Common.Controls;

namespace NortaRio.Tools.DmxCreator.Controls
{
    //One lane per patched fixture beside its row in the fixture list, coloured with what the
    //fixture shows over time, with the selected stretch, the playhead and the program end.
    public sealed class FixtureLanes : Avalonia.Controls.Control
    {
        /// <summary>Pixels between two colour samples along a lane.</summary>
        private const double SampleWidth = 4;

        private static readonly IBrush LaneBrush = new SolidColorBrush(Color.Parse("#0A1328"));
        private static readonly IPen LanePen = new Pen(new SolidColorBrush(Color.Parse("#40FFFFFF")));
        private static readonly IBrush StretchBrush = new SolidColorBrush(Color.Parse("#334DA3FF"));

        private DmxCreatorViewModel _editor;

        public FixtureLanes()
        {
            ClipToBounds = true;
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

            double y = 0;
            foreach (PatchedFixture f in _editor.Fixtures)
            {
                for (double x = 0; x < Bounds.Width; x += SampleWidth)
                {
                    Rgb rgb = f.PreviewAt(_editor.SecondsToFrame(_editor.XToTime(x)));
                    if (rgb == Rgb.Black) continue;
                    context.FillRectangle(new SolidColorBrush(Color.FromRgb(rgb.R, rgb.G, rgb.B)),
                        new Rect(x, y + 8, SampleWidth, PatchedFixture.LaneHeight - 16));
                }
                y += f.RowHeight;
                context.DrawLine(LanePen, new Point(0, y - 0.5), new Point(Bounds.Width, y - 0.5));
            }

            if (_editor.SelectionStart is { } start)
            {
                double x1 = _editor.TimeToX(start), x2 = _editor.TimeToX(start + _editor.SelectionLength);
                context.FillRectangle(StretchBrush, new Rect(x1, 0, Math.Max(1, x2 - x1), Bounds.Height));
            }
            double end = _editor.TimeToX(_editor.ProgramSeconds);
            context.DrawLine(TimeRuler.EndPen, new Point(end, 0), new Point(end, Bounds.Height));
            double cursor = _editor.TimeToX(_editor.Playhead);
            context.DrawLine(TimeRuler.CursorPen, new Point(cursor, 0), new Point(cursor, Bounds.Height));
        }
    }
}
