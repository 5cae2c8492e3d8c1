/*
 * Draws a timeline ruler and its playhead overlay, and turns pointer input on that overlay into
 * playhead and end-frame moves. HeaderCanvas holds tick marks and time labels, which
 * DrawTimestamps rebuilds from scratch. CursorCanvas holds the hover line, hover badge, playhead
 * and end line, which DrawCursors rebuilds; it is also the input surface. Assigning
 * MyTimelineState hooks its change events, so scrolling, zooming, and cursor, hover, end or look
 * changes each trigger the matching redraw. Presses and drags stop playback and map X to a frame,
 * then move either the playhead or, with the right button alone, the end frame, while
 * TimelineAutoScroll keeps following the pointer during a drag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.History;
using NortaRio.Utils;

namespace NortaRio;

public partial class TimelineHeader : UserControl
{
    /// <summary>
    /// Coalesces bursts of CursorCanvas size changes into DrawTimestamps calls; see
    /// OnCanvasSizeChanged.
    /// </summary>
    private DebounceTimer _resizeTimer;
    public DebounceTimer _drawCursorsTimer;
    private int _timesResized;
    /// <summary>
    /// Created on the first drag and reused for later drags; a pointer release or lost capture
    /// stops it.
    /// </summary>
    private TimelineAutoScroll _autoScroll;
    public static readonly StyledProperty<TimelineState> MyTimelineStateProperty =
        AvaloniaProperty.Register<TimelineHeader, TimelineState>(nameof(MyTimelineState));

    public TimelineState MyTimelineState
    {
        get => GetValue(MyTimelineStateProperty);
        set => SetValue(MyTimelineStateProperty, value);
    }

    static TimelineHeader()
    {
        // Runs whenever the property is assigned; a null state is ignored, so nothing is hooked or
        // drawn. Scroll and zoom changes move both ticks and markers, so they redraw both; cursor,
        // hover, end and look changes only touch CursorCanvas.
        MyTimelineStateProperty.Changed.AddClassHandler<TimelineHeader>((control, e) =>
        {
            if (control.MyTimelineState == null)
            {
                return;
            }

            control.MyTimelineState.ScrollOffsetChanged += (s, a) =>
            {
                control.DrawCursors();
                control.DrawTimestamps();
            };
            control.MyTimelineState.FinalFrameChanged += (s, c) =>
            {
                control.DrawCursors();
            };
            control.MyTimelineState.FrameWidthChanged += (s, d) =>
            {
                control.DrawTimestamps();
                control.DrawCursors();
            };
            control.MyTimelineState.CursorFrameChanged += (s, f) =>
            {
                control.DrawCursors();
            };
            control.MyTimelineState.HoverFrameChanged += (s, i) =>
            {
                control.DrawCursors();
            };
            control.MyTimelineState.CursorLookChanged += (s, l) =>
            {
                control.DrawCursors();
            };
            // Draws the markers once right away, so the overlay matches the new state before any
            // event fires.
            control.DrawCursors();
        });
    }
    
    public TimelineHeader()
    {
        _resizeTimer = new DebounceTimer(
            interval: TimeSpan.FromMilliseconds(100),
            breakthroughCount: 10);
        _drawCursorsTimer = new DebounceTimer(
            interval: TimeSpan.FromMilliseconds(100),
            breakthroughCount: 10000);
        // Set here so the key is never null, even if a drag reaches DragTo without a press on this
        // canvas first.
        _endDragKey = new object();

        InitializeComponent();
        CursorCanvas.SizeChanged += OnCanvasSizeChanged;
        CursorCanvas.PointerPressed += OnCanvasPointerPressed;
        CursorCanvas.PointerMoved += OnCanvasPointerMoved;
        CursorCanvas.PointerExited += OnCanvasPointerExited;
        // The null-conditional covers a release or capture loss when no drag has created
        // auto-scroll yet.
        CursorCanvas.PointerReleased += (s, e) => _autoScroll?.Stop();
        CursorCanvas.PointerCaptureLost += (s, e) => _autoScroll?.Stop();
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        var point = e.GetCurrentPoint(this).Properties;
        if (MyTimelineState != null)
        {
            // Hover tracking runs on every move, with or without buttons, so hover markers follow
            // the pointer.
            MyTimelineState.HoverFrame = TimelineUtils.ClickLocationToFrame(
                e.GetPosition(CursorCanvas),
                MyTimelineState);
        }
        // With any button held, a move counts as a drag. It re-applies the drag at the new
        // position and hands that position to auto-scroll, which calls DragTo again as it scrolls.
        if (MyTimelineState != null && (point.IsLeftButtonPressed || point.IsMiddleButtonPressed || point.IsRightButtonPressed))
        {
            HandleCanvasInteraction(e);
            _autoScroll ??= new TimelineAutoScroll(CursorCanvas, MyTimelineState);
            // Captured once per move, so the auto-scroll callback keeps this event's button mode.
            bool movesEnd = IsMovingEnd(point);
            _autoScroll.Follow(
                e.GetPosition(CursorCanvas),
                location => DragTo(location, movesEnd));
        }
    }

    private void OnCanvasPointerExited(object? sender, PointerEventArgs e)
    {
        if (MyTimelineState != null)
        {
            // Stops hover markers from following a pointer that is no longer over the canvas.
            MyTimelineState.HoverFrame = TimelineState.NoCursor;
        }
    }

    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A fresh key per press. Every end move recorded through DragTo until the next press
        // passes this same object to TimelineHistory.RecordEndMove.
        _endDragKey = new object();
        if (MyTimelineState != null)
        {
            // Any click on the ruler drops the current selection before the playhead or end moves.
            MyTimelineState.Selection = null;
        }
        HandleCanvasInteraction(e);
    }

    /// <summary>
    /// Used only by identity; the shown code never reads it, it only passes it to RecordEndMove.
    /// </summary>
    private object _endDragKey;

    private void HandleCanvasInteraction(PointerEventArgs e)
    {
        var point = e.GetCurrentPoint(this).Properties;
        // Playback is stopped on every press and every drag move, even when no button reports
        // pressed.
        PubSubService.Publish(PubSubService.STOP_PLAYING);
        if (point.IsLeftButtonPressed || point.IsMiddleButtonPressed || point.IsRightButtonPressed)
        {
            DragTo(e.GetPosition(CursorCanvas), IsMovingEnd(point));
        }
    }

    private static bool IsMovingEnd(PointerPointProperties properties)
    {
        // Only the right button on its own moves the end; right plus left or middle is treated as
        // a playhead move.
        return properties.IsRightButtonPressed
            && !properties.IsLeftButtonPressed
            && !properties.IsMiddleButtonPressed;
    }

    private void DragTo(Point clickLocation, bool movesEnd)
    {
        // Both modes use the same frame, so the playhead and the end track the pointer the same
        // way.
        var clickToFrame = TimelineUtils.ClickLocationToFrame(
            clickLocation,
            MyTimelineState);
        if (!movesEnd)
        {
            // Any bar move or click positions the playhead on a timeline bar.
            // End markers have their own explicit drag path below. Do not wait
            // for Y to hit-test a small header strip; the X position selects
            // the frame.
            if (clickToFrame < MyTimelineState.FinalFrame)
            {
                MyTimelineState.CursorFrame = clickToFrame;
            }
            else
            {
                // A click at or past the end frame clears the playhead instead of placing it at or
                // beyond FinalFrame.
                MyTimelineState.CursorFrame = TimelineState.NoCursor;
            }
        }
        else
        {
            // A locked end ignores right-button drags entirely: nothing is recorded and FinalFrame
            // stays.
            if (!MyTimelineState.IsEndLocked)
            {
                // Called before FinalFrame is assigned, so the state passed in still holds the
                // previous end when the move is logged.
                TimelineHistory.RecordEndMove(MyTimelineState, clickToFrame, _endDragKey);
                MyTimelineState.FinalFrame = clickToFrame;
                // A playhead at or beyond the new end is cleared. For example, with the cursor at
                // 120, an end dragged to 100 clears it, while an end at 121 keeps it.
                if (clickToFrame <= MyTimelineState.CursorFrame)
                {
                    MyTimelineState.CursorFrame = TimelineState.NoCursor;
                }
            }
        }
    }

    private void OnCanvasSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Only timestamps are queued here; DrawTimestamps ends by calling DrawCursors, so markers
        // are redrawn as well.
        _resizeTimer.Debounce(() =>
        {
            DrawTimestamps();
        });
    }

    private void DrawTimestamps()
    {
        // Before first layout, or while collapsed, the canvas has no size to position against, so
        // the pass is skipped and old children stay.
        if (HeaderCanvas.Bounds.Width <= 0 || HeaderCanvas.Bounds.Height <= 0)
        {
            return;
        }

        // Any exception thrown during the pass is caught and dropped, leaving HeaderCanvas with
        // whatever was added before it.
        try
        {
            // Clear
            HeaderCanvas.Children.Clear();

            // Set current setup
            double frameWidth = MyTimelineState.FrameWidth;
            int scrollOffset = MyTimelineState.ScrollOffset;
            int fps = MyTimelineState.DeviceProgram.Hardware.FPS;
            int maxFrame = MyTimelineState.DeviceProgram.Hardware.MaxFrames;
            double height = HeaderCanvas.Bounds.Height;
            double halfCanvasHeight = height / 2;
            double oneSixthCanvasHeight = height / 3;
            double oneQuarterCanvasHeight = height / 4;
            // Pixels per second of playback: fps frames times the width of one frame.
            double framePixelWidth = fps * frameWidth;

            int[] labelOptions = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1200, 1800, 3600 };
            // Label interval in seconds: the first option whose span is at least 80 px, else the
            // largest. For example, fps 30 and frameWidth 2 give 60 px per second. 1 s is 60 px,
            // too narrow; 2 s is 120 px, so labelStep is 2 and stepFrame is 60.
            int labelStep = labelOptions[^1];
            foreach (int opt in labelOptions)
            {
                if (opt * framePixelWidth >= 80)
                {
                    labelStep = opt;
                    break;
                }
            }
            
            // Interval to draw timestamp
            int stepFrame = labelStep * fps;
            
            // Interval to draw tick line
            int[] majorTickOptions = {
                1, 2, 5, 10,
                Math.Max(1, fps / 4), Math.Max(1, fps / 2),
                fps, fps * 5, fps * 10, fps * 30, fps * 60, fps * 300
            };
            // Continuing the example: 1 frame is 2 px and 2 frames are 4 px, both under 6. 5
            // frames is 10 px and divides 60, so ticks fall every 5 frames. If no option fits, the
            // last one is used.
            int stepFrameMajor = majorTickOptions[^1];
            foreach (int opt in majorTickOptions)
            {
                // Tick spacing must be at least 6 px. The options mix fixed frame counts with
                // fractions and multiples of fps, and the list is scanned in order, so the first
                // one that fits wins even though it is not sorted by size. The step must also
                // divide the label interval so every label position is visited.
                if (opt * frameWidth >= 6 && stepFrame % opt == 0)
                {
                    stepFrameMajor = opt;
                    break;
                }
            }
            
            // Interval to draw quarter second line
            int stepFrameQuarter = Math.Max(1, fps / 4);
            
            // ToFrame / timestamp draw calculation because i don't want to fk loop at frame to frame with the pixel width
            if (stepFrame < 1)
            {
                stepFrame = 1;
            }
            int startingFrame = scrollOffset;
            // Drawing stops one label interval past the last visible frame, capped at MaxFrames.
            // For example, width 600 at frameWidth 2 from offset 0 gives min(maxFrame, 0 + 300 +
            // 60) = 360.
            int endFrame = (int)Math.Min(maxFrame, startingFrame + Math.Ceiling(HeaderCanvas.Bounds.Width / frameWidth) + stepFrame);
            // The first tick multiple strictly after the scroll offset: offset 0 with step 5 gives
            // 5, and offset 12 gives 15.
            int firstFrame = (startingFrame / stepFrameMajor + 1) * stepFrameMajor;
            // Half of the label interval, not of a second: with stepFrame 60 it is 30, so a taller
            // tick sits midway between labels.
            int halfSecondLineStroke = stepFrame / 2;
            for (int i = firstFrame; i < endFrame; i += stepFrameMajor)
            {
                // OUT OF BOUND CHECK
                if (i <= 0)
                {
                    // Frame 0 and negative frames get no tick or label.
                    continue;
                }
                
                // Draw line and timestamp
                double xLocation = TimelineUtils.FrameToXLocation(i, MyTimelineState);
                // Each tick gets exactly one style, checked in order: label, midway,
                // quarter-second, minor. Quarter-second ticks appear only when ticks are denser
                // than a quarter second. In the example, fps 30 gives a quarter step of 7, so
                // frame 35, not a multiple of 30 or 60, becomes one.
                bool isLabeledStep = i % stepFrame == 0;
                bool isHalfSecondStep = !isLabeledStep && halfSecondLineStroke > 0 && i % halfSecondLineStroke == 0;
                bool isQuarterSecondStep = !isLabeledStep
                    && !isHalfSecondStep
                    && stepFrameMajor < stepFrameQuarter
                    && i % stepFrameQuarter == 0;

                if (isLabeledStep)
                {
                    Line line = new Line
                    {
                        StartPoint = new Point(xLocation, 0),
                        EndPoint = new Point(xLocation, height),
                        Stroke = Brushes.Gray,
                        StrokeThickness = 2
                    };
                    HeaderCanvas.Children.Add(line);
                    // Labels are whole seconds from frame 0. From an hour on, FormatLength formats
                    // the frame. With a label step of a minute or more, minutes are shown, so 5400
                    // frames at fps 30 is 180 s and reads "3m". Otherwise plain seconds such as
                    // "4s" are shown.
                    int second = i / fps;
                    string timestampText;
                    if (second >= 3600)
                    {
                        timestampText = TimelineUtils.FormatLength(i, fps);
                    }
                    else if (labelStep >= 60)
                    {
                        int mins = second / 60;
                        int secs = second % 60;
                        timestampText = secs == 0 ? $"{mins}m" : $"{mins}:{secs:D2}";
                    }
                    else
                    {
                        timestampText = $"{second}s";
                    }
                    TextBlock tsBlock = new TextBlock
                    {
                        Text = timestampText,
                        Foreground = Brushes.White,
                        FontSize = 13
                    };
                    // Measured with unbounded space so DesiredSize is known before layout, letting
                    // the text be centred on the tick and on the canvas's vertical middle.
                    tsBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(tsBlock, xLocation - tsBlock.DesiredSize.Width / 2);
                    Canvas.SetTop(tsBlock, halfCanvasHeight - tsBlock.DesiredSize.Height / 2);
                    HeaderCanvas.Children.Add(tsBlock);
                }
                else if (isHalfSecondStep)
                {
                    // Midway ticks rise from the bottom edge half the canvas height,
                    // quarter-second ticks a third, and minor ticks a quarter.
                    Line halfSecondLine = new Line
                    {
                        StartPoint = new Point(xLocation, height),
                        EndPoint = new Point(xLocation, height - halfCanvasHeight),
                        Stroke = Brushes.Gray,
                        StrokeThickness = 2
                    };
                    HeaderCanvas.Children.Add(halfSecondLine);
                }
                else if (isQuarterSecondStep)
                {
                    Line quarterLine = new Line
                    {
                        StartPoint = new Point(xLocation, height),
                        EndPoint = new Point(xLocation, height - oneSixthCanvasHeight),
                        Stroke = Brushes.Gray,
                        StrokeThickness = 1
                    };
                    HeaderCanvas.Children.Add(quarterLine);
                }
                else
                {
                    Line minorLine = new Line
                    {
                        StartPoint = new Point(xLocation, height),
                        EndPoint = new Point(xLocation, height - oneQuarterCanvasHeight),
                        Stroke = Brushes.Gray,
                        StrokeThickness = 1
                    };
                    HeaderCanvas.Children.Add(minorLine);
                }
            }

            // Markers are redrawn after every tick rebuild, which covers resize-driven redraws
            // that no state event reports.
            DrawCursors();
        }
        catch (Exception)
        {
        }
    }

    public void ClearCursors()
    {
        CursorCanvas.Children.Clear();
    }
    
    private void DrawCursors()
    {
        // Every call rebuilds the whole overlay. The playhead and end line are added after the
        // hover badge, so they paint over it.
        ClearCursors();
        TimelineUtils.DrawHoverLine(CursorCanvas, MyTimelineState);
        DrawHoverTimestamp();

        // Draw cursor line, unless the cursor sits at or past the end outside of recording
        bool shouldUpdateCursor = MyTimelineState.CursorFrame > 0;
        // A playhead at frame 0 or below is never drawn. Outside recording, a playhead at or past
        // FinalFrame is hidden too; while recording it is still drawn there.
        if (MyTimelineState.CursorFrame >= MyTimelineState.FinalFrame && !LiveRecordingService.IsRecording)
        {
            shouldUpdateCursor = false;
        }
        if (shouldUpdateCursor)
        {
            var xLocation = TimelineUtils.FrameToXLocation(MyTimelineState.CursorFrame, MyTimelineState);
            var cursorLine = new Line
            {
                StartPoint = new Point(xLocation, 0),
                EndPoint = new Point(xLocation, CursorCanvas.Bounds.Height),
                Stroke = TimelineUtils.GetCursorBrush(),
                StrokeThickness = 2
            };
            CursorCanvas.Children.Add(cursorLine);
        }

        // During active recording the playhead sweeps through the recorded
        // range; painting the red final-frame line at the playhead position
        // makes the two indistinguishable. Skip it while recording and within
        // one frame of where the playhead is - the playhead itself marks
        // the recorded end.
        if (LiveRecordingService.IsRecording
            && MyTimelineState.CursorFrame >= MyTimelineState.FinalFrame - 1)
        {
            return;
        }

        {
            // Outside recording the end line is drawn on every pass, whatever the playhead
            // position.
            var xLocation = TimelineUtils.FrameToXLocation(MyTimelineState.FinalFrame, MyTimelineState);
            var cursorLine = new Line
            {
                StartPoint = new Point(xLocation, 0),
                EndPoint = new Point(xLocation, CursorCanvas.Bounds.Height),
                Stroke = SolidColorBrush.Parse("#D92E2E"),
                StrokeThickness = 2
            };
            CursorCanvas.Children.Add(cursorLine);
        }
    }

    private void DrawHoverTimestamp()
    {
        // No badge without a hover frame, a state or a program; the program supplies the fps for
        // the text.
        if (MyTimelineState == null
            || MyTimelineState.HoverFrame < 0
            || MyTimelineState.DeviceProgram == null)
        {
            return;
        }

        var x = TimelineUtils.FrameToXLocation(MyTimelineState.HoverFrame, MyTimelineState);
        // Hover frames outside the visible width get no badge.
        if (x < 0 || x > CursorCanvas.Bounds.Width)
        {
            return;
        }

        int fps = MyTimelineState.DeviceProgram.Hardware.FPS;
        var badge = new Border
        {
            Background = SolidColorBrush.Parse("#CC000814"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1),
            Child = new TextBlock
            {
                Text = TimelineUtils.FrameToTimestamp(MyTimelineState.HoverFrame, fps) ?? "",
                Foreground = Brushes.White,
                FontSize = 11
            }
        };

        badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Places the badge 4 px right of the hover line, clamped to stay inside the canvas. For
        // example, width 500, a badge 60 wide and x 480 give 484, clamped to 440. Math.Max keeps
        // the upper bound at 0 or more when the badge is wider than the canvas, since Math.Clamp
        // rejects a maximum below its minimum.
        var left = Math.Clamp(
            x + 4,
            0,
            Math.Max(0, CursorCanvas.Bounds.Width - badge.DesiredSize.Width));

        Canvas.SetLeft(badge, left);
        Canvas.SetTop(badge, 2);
        CursorCanvas.Children.Add(badge);
    }
}
