/*
 * Draws the audio waveform of the recording shown for a device program and overlays hover, cursor
 * and end lines on a second canvas. A TimelineState set through a styled property drives redraws:
 * its scroll, final-frame and frame-width events rebuild both layers, while cursor, hover and look
 * events redraw only the overlay. Pointer presses and drags turn positions into frames and move
 * either the cursor (left or middle button) or the end marker (right button alone). End moves are
 * recorded in history, and auto-scroll follows the pointer while a button is held. Raw audio is
 * decoded on first render and cached on the recording, and pub/sub messages trigger re-renders
 * only while the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.Audio;
using NortaRio.Services.History;
using NortaRio.Utils;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace NortaRio;

public partial class AudioTimeline : UserControl
{
    /// <summary>
    /// Coalesces bursts of AudioCanvas size changes so the waveform and overlay are rebuilt once,
    /// after resizing has paused for 100 ms.
    /// </summary>
    private DebounceTimer _resizeTimer = new DebounceTimer(System.TimeSpan.FromMilliseconds(100), 10);
    private DebounceTimer _drawCursorsTimer = new DebounceTimer(System.TimeSpan.FromMilliseconds(100), 10000);
    private int _timesResized = 0;
    /// <summary>
    /// Binding a new TimelineState here hooks its events through the class handler in the static
    /// constructor.
    /// </summary>
    public static readonly StyledProperty<TimelineState> MyTimelineStateProperty =
        AvaloniaProperty.Register<AudioTimeline, TimelineState>(nameof(MyTimelineState));
    public TimelineState MyTimelineState
    {
        get => GetValue(MyTimelineStateProperty);
        set => SetValue(MyTimelineStateProperty, value);
    }

    /// <summary>
    /// The class handler runs for every AudioTimeline instance each time its MyTimelineState
    /// changes, and subscribes that control to the new state's events.
    /// </summary>
    static AudioTimeline()
    {
        MyTimelineStateProperty.Changed.AddClassHandler<AudioTimeline>((control, _) =>
        {
            var timelineState = control.MyTimelineState;
            // A cleared state gets no subscriptions and no redraw.
            if (timelineState == null)
                return;
            // set sub events
            timelineState.ScrollOffsetChanged += (s, a) =>
            {
                // Scrolling, moving the end and zooming all change how frames map to pixels, so
                // both the waveform and the overlay must be rebuilt.
                control.DrawCursors();
                control.RenderAudio();
            };
            timelineState.FinalFrameChanged += (s, c) =>
            {
                control.DrawCursors();
                control.RenderAudio();
            };
            timelineState.FrameWidthChanged += (s, d) =>
            {
                control.DrawCursors();
                control.RenderAudio();
            };
            timelineState.CursorFrameChanged += (s, f) =>
            {
                // Cursor, hover and look changes leave the waveform as it is, so only the overlay
                // canvas is redrawn.
                control.DrawCursors();
            };
            timelineState.HoverFrameChanged += (s, i) =>
            {
                control.DrawCursors();
            };
            timelineState.CursorLookChanged += (s, l) =>
            {
                control.DrawCursors();
            };
            // Draws the overlay at once for the newly bound state, without waiting for one of its
            // events.
            control.DrawCursors();
        });    

    }
    
    /// <summary>
    /// Holds whether the last waveform render ran during live recording, when the final-frame limit
    /// is lifted, so OnPlayingChanged can tell if the picture is stale.
    /// </summary>
    private bool _drawnWhileRecording = false;
    private TimelineAutoScroll? _autoScroll;
    /// <summary>
    /// A new object is made on each press and passed with every end move of that gesture, so all
    /// end moves of one drag carry the same key.
    /// </summary>
    private object _endDragKey = new();
    private Task? _decodeAudioTask;
    public AudioTimeline()
    {
        InitializeComponent();

        // Size changes only feed the debounce timer; the actual redraw happens in
        // OnCanvasSizeChanged's callback.
        AudioCanvas.SizeChanged += OnCanvasSizeChanged;
        CursorCanvas.PointerPressed += CursorCanvas_PointerPressed;

        CursorCanvas.PointerMoved += CursorCanvas_PointerMoved;
        // Leaving the canvas clears the hover line by setting the NoCursor marker.
        CursorCanvas.PointerExited += (s, e) => { if (MyTimelineState != null) MyTimelineState.HoverFrame = TimelineState.NoCursor; };

        // Releasing the button or losing capture ends the drag, so auto-scroll stops; the instance
        // is kept and reused on the next drag.
        CursorCanvas.PointerReleased += (s, e) => _autoScroll?.Stop();
        CursorCanvas.PointerCaptureLost += (s, e) => _autoScroll?.Stop();

        // Re-render requests carry a device id, and only those for this timeline's device redraw
        // it.
        Action<string> rerenderAudio = (devId) =>
        {
            if (devId == MyTimelineState.DeviceProgram.Hardware.DeviceId)
                RenderAudio();
        };
        
        // RERENDER_AUDIO and PLAYING_CHANGED are only listened to while the control is in the visual tree.
        Loaded += (s, e) =>
        {
            PubSubService.Subscribe(PubSubService.RERENDER_AUDIO, rerenderAudio);
            PubSubService.Subscribe<bool>(PubSubService.PLAYING_CHANGED, OnPlayingChanged);
        };

        Unloaded += (s, e) =>
        {
            // Unsubscribes with the same rerenderAudio delegate that was subscribed on Loaded,
            // which is why it is held in a local captured by both handlers.
            PubSubService.Unsubscribe(PubSubService.RERENDER_AUDIO, rerenderAudio);
            PubSubService.Unsubscribe<bool>(PubSubService.PLAYING_CHANGED, OnPlayingChanged);
        };
    }

    /// <summary>
    /// Re-renders only when the recording state differs from the one the last render used; e.g.
    /// rendered during recording (no end limit), then recording stops: true differs from false, so
    /// the waveform is redrawn clipped to the real final frame.
    /// </summary>
    private void OnPlayingChanged(bool playing)
    {
        if (MyTimelineState == null) return;
        if (_drawnWhileRecording != LiveRecordingService.IsRecording)
            RenderAudio();
    }

    private void CursorCanvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this);
        PointerPointProperties pointerProperties = point.Properties;
        if (MyTimelineState != null)
            MyTimelineState.HoverFrame = TimelineUtils.ClickLocationToFrame(e.GetPosition(CursorCanvas), MyTimelineState);
        if (MyTimelineState != null && (pointerProperties.IsLeftButtonPressed || pointerProperties.IsMiddleButtonPressed || pointerProperties.IsRightButtonPressed))
        {
            HandleCanvasInteraction(e);
            // Created lazily on the first drag, then reused.
            _autoScroll ??= new TimelineAutoScroll(CursorCanvas, MyTimelineState);
            // The button combination is read once per move, so the auto-scroll callback keeps
            // moving the same marker as the direct drag.
            bool movesEnd = IsMovingEnd(pointerProperties);
            // Hands auto-scroll the pointer position and a callback that drags to a given point,
            // passing the same marker choice.
            _autoScroll.Follow(e.GetPosition(CursorCanvas), point => DragTo(point, movesEnd));
        }
    }

    private async void CursorCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A fresh key starts a new end-move gesture for TimelineHistory.
        _endDragKey = new();
        // Any press drops the current selection before the cursor or end is moved.
        if (MyTimelineState != null)
            MyTimelineState.Selection = null;
        HandleCanvasInteraction(e);


    }

    private void HandleCanvasInteraction(PointerEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this);
        PointerPointProperties pointerProperties = point.Properties;
        // Playback is stopped before the button check, so every pointer event routed here stops
        // playing.
        PubSubService.Publish(PubSubService.STOP_PLAYING);
        if (pointerProperties.IsLeftButtonPressed || pointerProperties.IsMiddleButtonPressed || pointerProperties.IsRightButtonPressed)
        {
            DragTo(e.GetPosition(CursorCanvas), IsMovingEnd(pointerProperties));
        }
    }

    private static bool IsMovingEnd(PointerPointProperties properties)
    {
        // Only the right button on its own moves the end; right plus left or middle moves the
        // cursor instead.
        return properties.IsRightButtonPressed && !properties.IsLeftButtonPressed && !properties.IsMiddleButtonPressed;
    }

    private void DragTo(Point clickLocation, bool movesEnd)
    {
        // Converts the point on CursorCanvas to a frame index with the current scroll offset and
        // zoom.
        int frame = TimelineUtils.ClickLocationToFrame(clickLocation, MyTimelineState);
        if (!movesEnd)
        {
            // The cursor must lie before the final frame; e.g. with FinalFrame 100, a click on
            // frame 99 sets the cursor to 99 and a click on 100 clears it.
            if (frame < MyTimelineState.FinalFrame)
                MyTimelineState.CursorFrame = frame;
            else
                MyTimelineState.CursorFrame = TimelineState.NoCursor;
        }
        else if (!MyTimelineState.IsEndLocked)
        {
            // Recorded before FinalFrame is assigned, so the state passed in still holds the
            // previous end.
            TimelineHistory.RecordEndMove(MyTimelineState, frame, _endDragKey);
            MyTimelineState.FinalFrame = frame;
            // A cursor at or after the new end is cleared; e.g. moving the end to 50 with the
            // cursor on 50 removes the cursor.
            if (frame <= MyTimelineState.CursorFrame)
                MyTimelineState.CursorFrame = TimelineState.NoCursor;
        }
    }

    private void OnCanvasSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        _resizeTimer.Debounce(() =>
        {
            RenderAudio();
            DrawCursors();
        });
    }

    /// <summary>
    /// Clears and rebuilds every waveform shape on AudioCanvas from the current state; there are no
    /// awaits, so decoding and drawing run synchronously on the calling thread.
    /// </summary>
    public async void RenderAudio()
    {
        AudioCanvas.Children.Clear();

        Recording recording = SharedTimelineState.ShownRecordingOf(MyTimelineState.DeviceProgram);
        if (recording == null)
            return;

        // Raw audio is decoded once per recording at the device's FPS and cached in
        // DecodedAudioData, so later renders skip decoding.
        if (recording.AudioData != null && recording.DecodedAudioData == null)
        {
            WindowUtils.IsLoading = true;
            byte[] audioData = recording.AudioData;
            AudioData decoded = AudioDecodingService.DecodeToFrames(audioData, MyTimelineState.DeviceProgram.Hardware.FPS);
            recording.DecodedAudioData = decoded;
            WindowUtils.IsLoading = false;
            // Other listeners learn which device's audio is now decoded.
            PubSubService.Publish(PubSubService.AUDIO_DECODED, MyTimelineState.DeviceProgram.Hardware.DeviceId);
        }

        // With no decoded audio, a centred "No Audio" label is shown instead of a waveform.
        if (recording.DecodedAudioData == null)
        {
            var text = new TextBlock
            {
                Text = "No Audio",
                Foreground = Brushes.White,
                FontSize = 16
            };

            // Measuring with unbounded space gives the label's natural size in DesiredSize, which
            // the centring below needs.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var height = AudioCanvas.Bounds.Height / 2;
            Canvas.SetLeft(text, AudioCanvas.Bounds.Width / 2 - text.DesiredSize.Width / 2);
            Canvas.SetTop(text, height - text.DesiredSize.Height / 2);

            AudioCanvas.Children.Add(text);
        }
        else
        {
            AudioData decodedAudio = recording.DecodedAudioData;
            List<AudioPoint> left = decodedAudio.leftChannel;
            List<AudioPoint> right = decodedAudio.rightChannel;
            int channels = decodedAudio.channels;
            // Stereo puts the left channel's centre line at a quarter of the height and the right
            // channel's at three quarters, mono at half; e.g. height 200 stereo gives centerY 50,
            // centerY2 150 and scale 50, while mono gives centerY 100 and scale 200.
            double centerY = AudioCanvas.Bounds.Height / (channels == 2 ? 4 : 2);
            double centerY2 = AudioCanvas.Bounds.Height - centerY;
            double scale = channels == 1 ? AudioCanvas.Bounds.Height : centerY;

            double frameWidth = MyTimelineState.FrameWidth;
            int scrollOffset = MyTimelineState.ScrollOffset;
            int finalFrame = MyTimelineState.FinalFrame;
            _drawnWhileRecording = LiveRecordingService.IsRecording;

            if (_drawnWhileRecording)
            {
                // During live recording the end marker does not clip the waveform, so all audio
                // recorded so far is drawn.
                finalFrame = int.MaxValue;
            }

            // Below one pixel per frame, several frames share a pixel column, so each column draws
            // the extremes of its frames as one-pixel-wide bars.
            if (frameWidth < 1.0)
            {
                // zoom could be too far
                int maxPixel = (int)Math.Ceiling(AudioCanvas.Bounds.Width);

                for (int x = 0; x < maxPixel; x++)
                {
                    // Maps a pixel column to its frame range; e.g. frameWidth 0.25, offset 10, x 3
                    // gives startX 22 and endX 26, so frames 22 to 25.
                    int startX = scrollOffset + (int)(x / frameWidth);
                    int endX = scrollOffset + (int)((x + 1) / frameWidth);
                    // Frames at or past the final frame are never aggregated.
                    endX = Math.Min(endX, finalFrame);

                    if (startX >= finalFrame)
                        break;

                    // Accumulators start at zero, so the peak is never below zero and the minimum
                    // never above it, and each bar spans the centre line.
                    double LpeakMax = 0.0;
                    double LrmsMax = 0.0;
                    double LminMin = 0.0;
                    int sampleCount = 0;

                    // Bounded by the channel's length as well, since the visible range can run
                    // past the decoded audio.
                    for (int i = startX; i < endX && i < left.Count; i++)
                    {
                        LpeakMax = Math.Max(LpeakMax, left[i].Peak);
                        LrmsMax = Math.Max(LrmsMax, left[i].RMS);
                        LminMin = Math.Min(LminMin, left[i].Min);
                        sampleCount++;
                    }

                    // A column with no frames, such as one past the audio's end, draws nothing.
                    if (sampleCount > 0)
                    {
                        // The dark bar runs from the highest peak down to the lowest minimum; the
                        // lighter RMS bar below is drawn over it, symmetric around the centre
                        // line.
                        double Lpeakpixel = (centerY - (LpeakMax * scale));
                        double Lpeak2pixel = (centerY - (LminMin * scale));

                        var rect = new Rectangle
                        {
                            Width = 1,
                            Height = Math.Max(0, Lpeak2pixel - Lpeakpixel),
                            Fill = SolidColorBrush.Parse("#0863A8"),
                        };

                        Canvas.SetLeft(rect, x);
                        Canvas.SetTop(rect, Lpeakpixel);
                        AudioCanvas.Children.Add(rect);

                        double LrmsPixel = (centerY - (LrmsMax * scale));
                        double LrmsPixel2 = (centerY + (LrmsMax * scale));
                        var rect2 = new Rectangle
                        {
                            Width = 1,
                            Height = Math.Max(0, LrmsPixel2 - LrmsPixel),
                            Fill = SolidColorBrush.Parse("rgba(0, 170, 255, 1)"),
                        };

                        Canvas.SetLeft(rect2, x);
                        Canvas.SetTop(rect2, LrmsPixel);
                        AudioCanvas.Children.Add(rect2);
                    }

                    // The right channel repeats the same aggregation around the lower centre line,
                    // centerY2.
                    if (channels == 2 && right != null)
                    {
                        double RpeakMax = 0.0;
                        double RrmsMax = 0.0;
                        double RminMin = 0.0;
                        int rightSampleCount = 0;

                        for (int i = startX; i < endX && i < right.Count; i++)
                        {
                            RpeakMax = Math.Max(RpeakMax, right[i].Peak);
                            RrmsMax = Math.Max(RrmsMax, right[i].RMS);
                            RminMin = Math.Min(RminMin, right[i].Min);
                            rightSampleCount++;
                        }

                        if (rightSampleCount > 0)
                        {
                            double Rpeakpixel = (centerY2 - (RpeakMax * scale));
                            double Rpeak2pixel = (centerY2 - (RminMin * scale));

                            var rect = new Rectangle
                            {
                                Width = 1,
                                Height = Math.Max(0, Rpeak2pixel - Rpeakpixel),
                                Fill = SolidColorBrush.Parse("#0863A8"),
                            };

                            Canvas.SetLeft(rect, x);
                            Canvas.SetTop(rect, Rpeakpixel);
                            AudioCanvas.Children.Add(rect);

                            double RrmsPixel = (centerY2 - (RrmsMax * scale));
                            double RrmsPixel2 = (centerY2 + (RrmsMax * scale));
                            var rect2 = new Rectangle
                            {
                                Width = 1,
                                Height = Math.Max(0, RrmsPixel2 - RrmsPixel),
                                Fill = SolidColorBrush.Parse("rgba(0, 170, 255, 1)"),
                            };

                            Canvas.SetLeft(rect2, x);
                            Canvas.SetTop(rect2, RrmsPixel);
                            AudioCanvas.Children.Add(rect2);
                        }
                    }

                }
            }
            else
            {
                // Zoomed in: one bar pair per frame, from the scroll offset across the visible
                // width plus one extra frame, capped at the device's MaxFrames; e.g. width 300,
                // frameWidth 4, offset 20 gives maxFrame 96.
                int maxFrame = (int)Math.Min(MyTimelineState.DeviceProgram.Hardware.MaxFrames, scrollOffset + Math.Ceiling(AudioCanvas.Bounds.Width / frameWidth) + 1);
                for (int frame = scrollOffset; frame < maxFrame; frame++)
                {
                    double x = TimelineUtils.FrameToXLocation(frame, MyTimelineState);
                    // Frames from the final frame on are not drawn.
                    if (frame >= finalFrame)
                        break;
                    // Frames past the decoded left channel are skipped, but the loop continues.
                    if (frame < left.Count)
                    {
                        double LrmsPixel = left[frame].RMS;
                        double LpeakPixel = left[frame].Peak;
                        double LminPixel = left[frame].Min;
                        double LpeakPixel1 = centerY - (LpeakPixel * scale);
                        double LpeakPixel2 = centerY - (LminPixel * scale);

                        var rect = new Rectangle
                        {
                            Width = frameWidth,
                            Height = LpeakPixel2 - LpeakPixel1,
                            Fill = SolidColorBrush.Parse("#0863A8"),
                        };

                        Canvas.SetLeft(rect, x);
                        Canvas.SetTop(rect, LpeakPixel1);
                        AudioCanvas.Children.Add(rect);

                        double LrmsPixelBase = centerY - (LrmsPixel * scale);
                        double LrmsPixelEnd = centerY + (LrmsPixel * scale);
                        var rect2 = new Rectangle
                        {
                            Width = frameWidth,
                            Height = LrmsPixelEnd - LrmsPixelBase,
                            Fill = SolidColorBrush.Parse("rgba(0, 170, 255, 1)"),
                        };

                        Canvas.SetLeft(rect2, x);
                        Canvas.SetTop(rect2, LrmsPixelBase);
                        AudioCanvas.Children.Add(rect2);
                    }
                    // The right channel is drawn only for stereo data that has a right list long
                    // enough for this frame.
                    if (channels == 2 && right != null && frame < right.Count)
                    {
                        double RrmsPixel = right[frame].RMS;
                        double RpeakPixel = right[frame].Peak;
                        double RminPixel = right[frame].Min;

                        double RpeakPixel1 = centerY2 - (RpeakPixel * scale);
                        double RpeakPixel2 = centerY2 - (RminPixel * scale);

                        var rect = new Rectangle
                        {
                            Width = frameWidth,
                            Height = RpeakPixel2 - RpeakPixel1,
                            Fill = SolidColorBrush.Parse("#0863A8"),
                        };

                        Canvas.SetLeft(rect, x);
                        Canvas.SetTop(rect, RpeakPixel1);
                        AudioCanvas.Children.Add(rect);

                        double RrmsPixelBase = centerY2 - (RrmsPixel * scale);
                        double RrmsPixelEnd = centerY2 + (RrmsPixel * scale);
                        var rect2 = new Rectangle
                        {
                            Width = frameWidth,
                            Height = RrmsPixelEnd - RrmsPixelBase,
                            Fill = SolidColorBrush.Parse("rgba(0, 170, 255, 1)"),
                        };

                        Canvas.SetLeft(rect2, x);
                        Canvas.SetTop(rect2, RrmsPixelBase);
                        AudioCanvas.Children.Add(rect2);
                    }
                }
            }

        }
        // Shapes on the overlay canvas are redrawn after every waveform render.
        DrawCursors();

    }

    private void ClearCursors()
    {
        CursorCanvas.Children.Clear();
    }

    /// <summary>
    /// Rebuilds the overlay from scratch: hover line first, then the cursor line, then the red end
    /// line.
    /// </summary>
    private void DrawCursors()
    {
        ClearCursors();
        TimelineUtils.DrawHoverLine(CursorCanvas, MyTimelineState);
        // A cursor on frame 0 is not drawn, since only frames above zero pass.
        if (MyTimelineState.CursorFrame > 0)
        {
            // A cursor at or past the end is hidden, except during live recording.
            if (MyTimelineState.CursorFrame >= MyTimelineState.FinalFrame && !LiveRecordingService.IsRecording)
            {
                // doesn't draw because it is out of bounds
            }
            else
            {
                double cursorX = TimelineUtils.FrameToXLocation(MyTimelineState.CursorFrame, MyTimelineState);
                var cursorLine = new Line
                {
                    StartPoint = new Point(cursorX, 0),
                    EndPoint = new Point(cursorX, CursorCanvas.Bounds.Height),
                    Stroke = TimelineUtils.GetCursorBrush(),
                    StrokeThickness = 2
                };
                CursorCanvas.Children.Add(cursorLine);
            }
        }
        // During recording the end line is hidden once the cursor reaches the frame before the
        // end; returning here skips only that line.
        if (LiveRecordingService.IsRecording && MyTimelineState.CursorFrame >= MyTimelineState.FinalFrame - 1)
        {
            // doesn't draw because it is out of bounds
            return;
        }
        // The end line marks FinalFrame itself, at the left edge of that frame's slot.
        double endX = TimelineUtils.FrameToXLocation(MyTimelineState.FinalFrame, MyTimelineState);
        var endLine = new Line
        {
            StartPoint = new Point(endX, 0),
            EndPoint = new Point(endX, CursorCanvas.Bounds.Height),
            Stroke = SolidColorBrush.Parse("#D92E2E"),
            StrokeThickness = 2
        };
        CursorCanvas.Children.Add(endLine);
    }
}
