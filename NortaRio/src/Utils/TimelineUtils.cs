using NortaRio.Models;
using NortaRio.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace NortaRio.Utils
{
    public static class TimelineUtils
    {
        private static readonly IBrush CursorGreen = new ImmutableSolidColorBrush(Color.Parse("#42D92E"));
        private static readonly IBrush CursorRecordingRed = new ImmutableSolidColorBrush(Color.Parse("#FF3B3B"));

        public const string HoverLineColor = "#CC000814";
        public const double HoverLineThickness = 1.5;

        public static IBrush GetCursorBrush()
        {
            if (LiveRecordingService.IsRecording)
            {
                // Alternates red and green each half second while recording, as long as the cursor
                // is repainted often enough.
                if (DateTime.Now.Millisecond < 500)
                {
                    return CursorRecordingRed;
                }
            }

            return CursorGreen;
        }

        public static int ClickLocationToFrame(Point location, TimelineState myTimeline)
        {
            // Floor rather than truncation keeps clicks left of the origin in the lower frame
            // before clamping; e.g. X=25 at width 10 with offset 3 gives frame 5.
            int frame = (int)Math.Floor(location.X / myTimeline.FrameWidth);
            frame += myTimeline.ScrollOffset;
            if (frame < 0)
            {
                frame = 0;
            }
            return frame;
        }

        public static double FrameToXLocation(int frame, TimelineState myTimeline)
        {
            double result = frame * myTimeline.FrameWidth;
            // ScrollOffset is counted in frames, so it is scaled by the frame width.
            result -= myTimeline.ScrollOffset * myTimeline.FrameWidth;
            return result;
        }

        /// <summary>
        /// Converts a timestamp in milliseconds to the nearest frame at the given fps.
        /// </summary>
        public static int TimeToFrame(long milliseconds, int fps)
        {
            // e.g. 1234 ms at 30 fps is 37.02, rounded to frame 37.
            return (int)Math.Round(milliseconds * fps / 1000.0);
        }

        /// <summary>
        /// Converts a frame number to its timestamp in milliseconds at the given fps.
        /// </summary>
        public static long FrameToTime(int frame, int fps)
        {
            // fps must be non-zero; FrameToTimestamp guards this before calling.
            return (long)Math.Round(frame * 1000.0 / fps);
        }

        /// <summary>
        /// Formats a frame number as a mm:ss.mmm timestamp.
        /// </summary>
        public static string FrameToTimestamp(int frame, int fps)
        {
            if (fps <= 0)
                return frame.ToString();
            TimeSpan span = TimeSpan.FromMilliseconds(FrameToTime(frame, fps));
            // Minutes are not wrapped at 60, so 75 minutes shows as "75:00.000".
            return $"{(int)span.TotalMinutes}:{span.Seconds:D2}.{span.Milliseconds:D3}";
        }

        /// <summary>
        /// Formats a frame length as minutes:seconds, adding leading hours when needed.
        /// </summary>
        public static string FormatLength(int frames, int fps)
        {
            if (fps <= 0)
                return frames.ToString();
            // Integer division drops any partial second; 95 frames at 30 fps shows as 0:03.
            int seconds = frames / fps;
            int hours = seconds / 3600;
            int minutes = (seconds / 60) % 60;
            int secs = seconds % 60;
            return hours > 0 ? $"{hours}:{minutes:D2}:{secs:D2}" : $"{minutes}:{secs:D2}";
        }

        /// <summary>
        /// Formats a frame length as hh:mm:ss even when the length is under an hour.
        /// </summary>
        public static string FormatLengthHms(int frames, int fps)
        {
            if (fps <= 0)
                return frames.ToString();
            int seconds = frames / fps;
            return $"{seconds / 3600:D2}:{(seconds / 60) % 60:D2}:{seconds % 60:D2}";
        }

        /// <summary>
        /// Parses a mm:ss or hh:mm:ss length back into a frame count.
        /// </summary>
        public static bool TryParseLength(string text, int fps, out int frames)
        {
            frames = 0;
            string[] parts = text.Trim().Split(':');
            if (parts.Length > 3)
                return false;
            double seconds = 0;
            foreach (string part in parts)
            {
                if (!double.TryParse(part, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) || value < 0)
                    return false;
                // Each earlier part is worth 60 of the next, so "1:02:03" is 3723 seconds; a
                // single number is read as plain seconds.
                seconds = seconds * 60 + value;
            }
            // With fps 0 every length parses to zero frames.
            frames = (int)Math.Round(seconds * fps);
            return true;
        }

        /// <summary>
        /// Draws the thin dotted line which shows the point which the mouse is hovering over.
        /// </summary>
        public static void DrawHoverLine(Canvas canvas, TimelineState myTimeline)
        {
            if (canvas == null || myTimeline == null || myTimeline.HoverFrame < 0)
                return;

            double x = FrameToXLocation(myTimeline.HoverFrame, myTimeline);
            // Skips lines scrolled outside the visible area.
            if (x < 0 || x > canvas.Bounds.Width)
                return;

            canvas.Children.Add(new Line()
            {
                StartPoint = new Point(x, 0),
                EndPoint = new Point(x, canvas.Bounds.Height),
                Stroke = SolidColorBrush.Parse(HoverLineColor),
                StrokeThickness = HoverLineThickness
            });
        }
    }
}
