/*
 * Draws one 84-wide cell per patched fixture in the editor's list, with a lamp circle, a glow when
 * the lamp is lit, and a one-line name. It redraws on the editor's live and view changes and
 * re-measures when the fixture list changes. A left click maps its X position to a cell and passes
 * the selection to the editor.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using System;
using Rgb = NortaRio.Tools.Dmx.Fixtures.Rgb;

namespace NortaRio.Tools.DmxCreator.Controls
{
    //Draws every patched fixture with its lamp lit in its live colour. Interactive: click selects,
    //ctrl adds, shift extends, click empty space deselects.
    public sealed class StagePreview : Avalonia.Controls.Control
    {
        /// <summary>
        /// Each fixture takes a fixed-width column after an 8-pixel left margin.
        /// </summary>
        public const double CellWidth = 84;
        private const double LampSize = 40, LampTop = 12;

        private static readonly IBrush LampOff = new SolidColorBrush(Color.Parse("#0A1328"));
        private static readonly IPen RingIdle = new Pen(new SolidColorBrush(Color.Parse("#40FFFFFF")));
        private static readonly IPen RingSelected = new Pen(Brushes.White, 2);
        private static readonly IBrush NameBrush = new SolidColorBrush(Color.Parse("#AABBD4"));
        private static readonly IBrush NameSelected = Brushes.White;
        private static readonly Typeface Typeface = new Typeface(FontFamily.Default);

        private DmxCreatorViewModel _editor;

        public StagePreview()
        {
            // 12 + 40 + 38 = 90 pixels: the lamp row plus room for the name below it.
            Height = 12 + LampSize + 38;
            ClipToBounds = true;
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
        }

        public DmxCreatorViewModel Editor
        {
            get => _editor;
            set
            {
                // Unhooks the old editor before swapping, so it stops calling into this control.
                if (_editor != null)
                {
                    _editor.LiveChanged -= InvalidateVisual;
                    _editor.ViewChanged -= InvalidateVisual;
                    _editor.FixturesChanged -= OnFixturesChanged;
                }
                _editor = value;
                if (_editor != null)
                {
                    _editor.LiveChanged += InvalidateVisual;
                    _editor.ViewChanged += InvalidateVisual;
                    _editor.FixturesChanged += OnFixturesChanged;
                }
                // Runs even when the new editor is null, so the width drops back to just the
                // margins.
                OnFixturesChanged();
            }
        }

        //size to fit all fixtures.
        private void OnFixturesChanged()
        {
            InvalidateMeasure();
            InvalidateVisual();
        }

        /// <summary>
        /// Gives 8 pixels of margin on each side, so 3 fixtures measure 3 × 84 + 16 = 268 wide.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
            => new Size((_editor?.Fixtures.Count ?? 0) * CellWidth + 16, Height);

        public override void Render(DrawingContext context)
        {
            // Paints the whole area, so clicks between lamps still reach OnPointerPressed and can
            // clear the selection.
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            if (_editor == null) return;
            for (int i = 0; i < _editor.Fixtures.Count; ++i)
            {
                PatchedFixture f = _editor.Fixtures[i];
                // Centres the lamp in its cell; fixture 2 gives cx = 8 + 168 + 42 = 218.
                double cx = 8 + i * CellWidth + CellWidth * 0.5;
                Point c = new Point(cx, LampTop + LampSize * 0.5);
                Rgb rgb = f.LiveColor;
                bool lit = rgb != Rgb.Black;
                if (lit) //soft glow
                {
                    // The glow's strength follows the brightest channel: (64, 0, 0) gives 64/255 ×
                    // 170, or an alpha of about 42, while any channel at 255 gives 170.
                    double aF = Math.Max(rgb.R, Math.Max(rgb.G, rgb.B)) / 255.0;
                    RadialGradientBrush glow = new RadialGradientBrush();
                    glow.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(aF * 170), rgb.R, rgb.G, rgb.B), 0));
                    glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, rgb.R, rgb.G, rgb.B), 1));
                    // The glow is an ellipse 40 by 36 in radius, twice the lamp's radius across,
                    // and it fades to transparent at its edge.
                    context.DrawEllipse(glow, null, c, LampSize, LampSize * 0.9);
                }
                IBrush lamp = lit ? f.PreviewBrush : LampOff;
                // A selected fixture gets a thicker white ring and a white name.
                context.DrawEllipse(lamp, f.IsSelected ? RingSelected : RingIdle, c, LampSize * 0.5, LampSize * 0.5);
                var label = new FormattedText(f.Name, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, Typeface, 11, f.IsSelected ? NameSelected : NameBrush)
                {
                    MaxTextWidth = CellWidth - 6,
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center
                };
                // The label box is 78 wide and centred on cx; it starts 8 pixels below the lamp,
                // and longer names are cut short with an ellipsis.
                context.DrawText(label, new Point(cx - (CellWidth - 6) * 0.5, LampTop + LampSize + 8));
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (_editor == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Reverses the cell layout: a click at X = 200 gives (200 − 8) / 84 = 2.28, which
            // truncates to cell 2.
            int hit = (int)((e.GetPosition(this).X - 8) / CellWidth);
            // A click to the right of the last fixture clears the selection.
            if (hit < 0 || hit >= _editor.Fixtures.Count) { _editor.ClearSelection(); return; }
            // Control and Meta both mean "add to the selection", while Shift is passed on as a
            // separate flag.
            bool additive = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
            _editor.SelectFixture(_editor.Fixtures[hit], additive, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }
    }
}
