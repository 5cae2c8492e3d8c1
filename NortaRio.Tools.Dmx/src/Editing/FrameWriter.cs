using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaRio.Tools.Dmx.Editing;

/// <summary>
/// Writing held values into a channel's frames. A hold is one value over a run of frames, with a fade in
/// and a fade out at its ends or none at all for a snap.
/// </summary>
public static class FrameWriter
{
    /// <summary>
    /// Writes <paramref name="value"/> starting at <paramref name="start"/> for <paramref name="length"/>
    /// frames. Within the fades the value is blended linearly with whatever the frames held before; without
    /// <paramref name="canFade"/> the value is written flat.
    /// </summary>
    public static void Hold(IList<int> frames, int start, int length, int value,
        int fadeIn, int fadeOut, bool canFade)
    {
        // Clamping first means the blend below always lands between the old frame value and a
        // legal DMX level.
        value = Math.Clamp(value, 0, 255);
        // The end is worked out from the unclipped start, so a hold that begins before frame 0
        // loses its leading frames instead of shifting later. For example, start −3 with length 5
        // writes only frames 0 and 1.
        int end = Math.Min(frames.Count, start + length);
        start = Math.Max(0, start);
        length = end - start;
        // An empty, negative, or fully out-of-range hold writes nothing.
        if (length <= 0) return;

        // The fades are fitted to the clipped length, so a hold cut short at either end squeezes
        // its fades rather than overrunning.
        FitFades(ref fadeIn, ref fadeOut, length);

        for (int i = 0; i < length; i++)
        {
            int frame = start + i;
            if (!canFade)
            {
                frames[frame] = value;
                continue;
            }

            // Weight uses the position within the clipped hold, so a clipped hold fades in from
            // its first visible frame.
            double weight = Weight(i, length, fadeIn, fadeOut);
            int from = frames[frame];
            // This is a linear blend toward the value. For example, a frame holding 0 with a
            // target of 200 and weight 0.25 becomes 50.
            frames[frame] = (int)Math.Round(from + (value - from) * weight);
        }
    }

    /// <summary>
    /// Scales both fades down when the hold is too short to hold them, keeping them in the ratio that was
    /// asked for so a long fade out and a short fade in stay that way.
    /// </summary>
    public static void FitFades(ref int fadeIn, ref int fadeOut, int length)
    {
        // Negative fades count as none.
        fadeIn = Math.Max(0, fadeIn);
        fadeOut = Math.Max(0, fadeOut);
        if (fadeIn + fadeOut <= length) return;

        // The Max guard avoids dividing by zero, though this line is only reached when the sum is
        // above length, which is at least 0.
        double scale = Math.Max(1, fadeIn + fadeOut);
        // For example, fadeIn 6 and fadeOut 2 on a length of 4 give 3 and 1. fadeOut takes the
        // remainder, so the two always add up to exactly length.
        fadeIn = (int)Math.Round(length * fadeIn / scale);
        fadeOut = length - fadeIn;
    }

    /// <summary>
    /// How close the step at <paramref name="i"/> is to the value it is written with, from near 0 at the start
    /// of a fade to 1 once the ramp has reached it. Where the two fades overlap the lower weight wins.
    /// </summary>
    public static double Weight(int i, int length, int fadeIn, int fadeOut)
    {
        double weight = 1;
        // The ramp uses fadeIn + 1 steps, so it never starts at 0 and reaches 1 only after the
        // fade. For example, with fadeIn 3 the weights are 0.25, 0.5 and 0.75.
        if (fadeIn > 0 && i < fadeIn) weight = Math.Min(weight, (i + 1) / (double)(fadeIn + 1));
        // This mirrors the fade in. The last frame gets 1/(fadeOut + 1), never 0, so the hold
        // never quite returns to the earlier value inside its own run.
        if (fadeOut > 0 && i >= length - fadeOut) weight = Math.Min(weight, (length - i) / (double)(fadeOut + 1));
        return weight;
    }

    /// <summary>
    /// Writes a set of values one frame apart from <paramref name="start"/>, clamped to 0–255. Values that
    /// fall outside the frames are skipped.
    /// </summary>
    public static void Write(IList<int> frames, int start, IReadOnlyList<int> values)
    {
        for (int i = 0; i < values.Count; i++)
        {
            int frame = start + i;
            // Values that fall before frame 0 are skipped one by one, and once past the end
            // nothing more can fit, so the loop stops.
            if (frame < 0) continue;
            if (frame >= frames.Count) break;
            frames[frame] = Math.Clamp(values[i], 0, 255);
        }
    }

    /// <summary>
    /// Writes a straight ramp between two frames and their values, in either order.
    /// </summary>
    public static void Line(IList<int> frames, int fromFrame, int fromValue, int toFrame, int toValue)
    {
        // Swapping both the frames and their values keeps each value tied to its own frame when
        // they are given in reverse order.
        if (toFrame < fromFrame)
        {
            (fromFrame, toFrame) = (toFrame, fromFrame);
            (fromValue, toValue) = (toValue, fromValue);
        }

        int span = toFrame - fromFrame;
        // The ramp is computed from the unclipped fromFrame, so a line starting before frame 0
        // picks up mid-slope at frame 0.
        for (int f = Math.Max(0, fromFrame); f <= toFrame && f < frames.Count; f++)
        {
            // When both frames are the same, the one frame takes toValue.
            double mix = span == 0 ? 1 : (double)(f - fromFrame) / span;
            frames[f] = Math.Clamp((int)Math.Round(fromValue + (toValue - fromValue) * mix), 0, 255);
        }
    }

    /// <summary>
    /// The run of frames around <paramref name="frame"/> the channels are all holding at once, as
    /// [from, to] with <c>to</c> one past the last frame. Only reads frames the channels already have, so
    /// it never grows a channel to measure it.
    /// </summary>
    public static (int from, int to) HeldLook(IReadOnlyList<IList<int>> channels, int frame, int limit)
    {
        // Only frames that every channel has are measured, so a shorter channel is never read past
        // its end.
        int length = channels.Count == 0 ? 0 : channels.Min(c => c.Count);
        // The limit is raised to at least frame + 1 so the frame itself is always in range, then
        // capped at the shortest channel.
        limit = Math.Min(Math.Max(limit, frame + 1), length);
        // A frame outside the range returns an empty run (frame, frame).
        if (frame < 0 || frame >= limit) return (frame, frame);

        // A frame counts as held only when every channel matches its own value at the given frame,
        // not when the channels match one another.
        bool Held(int f) => channels.All(c => c[f] == c[frame]);

        // The search backward is not bounded by limit; it can run all the way to frame 0.
        int from = frame;
        while (from > 0 && Held(from - 1)) from--;
        int to = frame + 1;
        while (to < limit && Held(to)) to++;
        return (from, to);
    }

    /// <summary>Fills a range with one value.</summary>
    public static void Fill(IList<int> frames, int start, int length, int value)
    {
        // Frames before 0 and past the end are skipped, and a zero or negative length writes
        // nothing.
        value = Math.Clamp(value, 0, 255);
        int end = Math.Min(frames.Count, start + length);
        for (int f = Math.Max(0, start); f < end; f++) frames[f] = value;
    }
}
