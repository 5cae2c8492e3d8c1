namespace NortaRio.Tools.Audio;

/// <summary>
/// Interleaved 32-bit float PCM that the editor works on.
///
/// Stereo is the canonical layout: a mono file is expanded on import so that pan and the per-channel
/// correlation code have something to work with, and is collapsed again on export only if the source
/// was mono. Holding the whole session as one contiguous float array keeps every DSP pass a tight
/// sequential loop, which is what makes the effects fast enough to run interactively.
/// </summary>
public sealed class PcmBuffer
{
    public float[] Samples { get; }
    public int SampleRate { get; }
    public int Channels { get; }

    /// <summary>
    /// Exact because the constructor rejects any sample count that is not a multiple of the channel
    /// count.
    /// </summary>
    public int Frames => Samples.Length / Channels;
    public double DurationSeconds => Frames / (double)SampleRate;

    public PcmBuffer(float[] samples, int sampleRate, int channels)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels <= 0)
            throw new ArgumentOutOfRangeException(nameof(channels));
        // A trailing partial frame would make Frames drop samples and let per-frame indexing read
        // past the end.
        if (samples.Length % channels != 0)
            throw new ArgumentException("The sample count has to be a whole number of frames", nameof(samples));

        // The array is held as given, not copied, so later writes by the caller show up in this
        // buffer.
        Samples = samples;
        SampleRate = sampleRate;
        Channels = channels;
    }

    /// <summary>
    /// A negative frame count yields an empty buffer instead of throwing on the array allocation.
    /// </summary>
    public static PcmBuffer Silence(int frames, int sampleRate, int channels)
        => new(new float[Math.Max(0, frames) * channels], sampleRate, channels);

    /// <summary>
    /// Copies a region out as its own buffer. Used for cut/copy clipboards and effect regions, where
    /// the source must stay intact while the extracted piece is rendered against it.
    /// </summary>
    public PcmBuffer Slice(int startFrame, int frameCount)
    {
        // Out-of-range requests are clamped, never thrown: start 100 with count 50 on an 120-frame
        // buffer returns the last 20 frames, and a start past the end returns an empty buffer.
        startFrame = Math.Clamp(startFrame, 0, Frames);
        frameCount = Math.Clamp(frameCount, 0, Frames - startFrame);
        return new PcmBuffer(Samples.AsSpan(startFrame * Channels, frameCount * Channels).ToArray(), SampleRate, Channels);
    }

    public PcmBuffer ToStereo()
    {
        // Returns the same instance, so the caller must not assume it received a copy it can
        // mutate freely.
        if (Channels == 2)
            return this;

        var frames = Frames;
        var stereo = new float[frames * 2];
        for (var i = 0; i < frames; i++)
        {
            var l = Samples[i * Channels];
            // With more than two channels only the first two are kept; mono is duplicated to both
            // sides.
            var r = Channels == 1 ? l : Samples[i * Channels + 1];
            stereo[i * 2] = l;
            stereo[i * 2 + 1] = r;
        }
        return new PcmBuffer(stereo, SampleRate, 2);
    }

    public PcmBuffer ToMono()
    {
        // Returns the same instance rather than a copy, as in ToStereo.
        if (Channels == 1)
            return this;

        var frames = Frames;
        var mono = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            var sum = 0f;
            for (var c = 0; c < Channels; c++)
                sum += Samples[i * Channels + c];
            // Averages rather than sums, so a full-scale stereo frame stays at 1.0 instead of
            // reaching 2.0.
            mono[i] = sum / Channels;
        }
        return new PcmBuffer(mono, SampleRate, 1);
    }

    /// <summary>Highest sample magnitude across all channels, for the clip + ceiling guard on export.</summary>
    public float Peak()
    {
        // Starts at zero, so an empty buffer reports a peak of 0.
        var peak = 0f;
        foreach (var sample in Samples)
            peak = Math.Max(peak, Math.Abs(sample));
        return peak;
    }
}
