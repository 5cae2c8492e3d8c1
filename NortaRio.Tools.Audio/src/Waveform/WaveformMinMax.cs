namespace NortaRio.Tools.Audio.Waveform;

/// <summary>
/// One pixel column's worth of precomputed data: a level (the overview) and a signed range (zoomed in).
/// </summary>
/// <param name="Min">Lowest sample, negative.</param>
/// <param name="Max">Highest sample, positive.</param>
/// <param name="Rms">RMS of the block, averaged over the selected channel only.</param>
public readonly record struct WaveformRange(float Min, float Max, float Rms);

/// <summary>
/// A min/max/RMS summary of a buffer, built once at decode time.
///
/// The timeline repaints the waveform on every scroll, zoom, pan and playhead move, so the routine
/// "give me the signed range between these two times" has to be cheap no matter how long the clip is.
/// Scanning the raw floats is not: a one hour music bed is 317 million samples, and a single repaint
/// of the visible window would touch most of them. Pre-chunked block summaries flatten that to a handful of
/// block reads, so the cost depends on the width of the window rather than the length of the file.
/// </summary>
public sealed class WaveformPeaks
{
    /// <summary>Samples per block.</summary>
    public const int FramesPerBlock = 256;

    private readonly float[][] _min;
    private readonly float[][] _max;
    private readonly double[][] _sumSquares;
    private readonly int[] _blockFrames;

    public int SampleRate { get; }
    public int Blocks => _blockFrames.Length;
    public int TotalFrames { get; }
    public int Channels { get; }

    private WaveformPeaks(float[][] min, float[][] max, double[][] sumSquares, int[] blockFrames, int sampleRate, int totalFrames, int channels)
    {
        _min = min;
        _max = max;
        _sumSquares = sumSquares;
        _blockFrames = blockFrames;
        SampleRate = sampleRate;
        TotalFrames = totalFrames;
        Channels = channels;
    }

    /// <summary>
    /// Builds the block summaries in a single pass over the blocks.
    ///
    /// Within each block every channel gets its own run over the frames, walking its column at a
    /// stride and keeping that channel's accumulators local.
    /// </summary>
    public static WaveformPeaks From(PcmBuffer pcm)
    {
        var frames = pcm.Frames;
        var channels = pcm.Channels;
        // Ceiling division: 1000 frames give 4 blocks, the last holding 232 frames; zero frames
        // give zero blocks.
        var blocks = (frames + FramesPerBlock - 1) / FramesPerBlock;

        var min = new float[channels][];
        var max = new float[channels][];
        var sumSquares = new double[channels][];
        for (var c = 0; c < channels; c++)
        {
            min[c] = new float[blocks];
            max[c] = new float[blocks];
            sumSquares[c] = new double[blocks];
        }
        var blockFrames = new int[blocks];

        // Downmix lets the view draw one trace instead of one per channel. It is decided here, once,
        // because deciding it per repaint would mean re-reading the wave to ask the question.
        var mono = true;

        for (var block = 0; block < blocks; block++)
        {
            var from = block * FramesPerBlock;
            var to = Math.Min(frames, from + FramesPerBlock);
            blockFrames[block] = to - from;

            for (var c = 0; c < channels; c++)
            {
                // Starting at zero keeps Min at or below 0 and Max at or above 0 even for a block
                // that is entirely one sign.
                var lo = 0f;
                var hi = 0f;
                var sum = 0.0;
                for (var i = from; i < to; i++)
                {
                    var s = pcm.Samples[i * channels + c];
                    if (s < lo) lo = s;
                    if (s > hi) hi = s;
                    // Accumulated in double so that squaring and summing 256 floats per block
                    // loses no precision before the RMS division.
                    sum += s * s;
                    // Any sample that differs from channel 0 in the same frame marks the clip as
                    // not mono; once false it stays false.
                    if (mono && c > 0 && s != pcm.Samples[i * channels])
                        mono = false;
                }
                min[c][block] = lo;
                max[c][block] = hi;
                sumSquares[c][block] = sum;
            }
        }

        // Channels reports 1 when every channel equals the first, but all channel arrays are still
        // kept and indexable.
        return new WaveformPeaks(min, max, sumSquares, blockFrames, pcm.SampleRate, frames, mono ? 1 : channels);
    }

    /// <summary>
    /// The signed range of one channel between two times, seconds on the same axis as the clip.
    ///
    /// Partial blocks at either edge are included whole, and the RMS is length-weighted so the final
    /// partial block does not pull the average towards it. A range entirely outside the clip is clamped
    /// to the nearest blocks rather than throwing, because the timeline can legitimately ask about the
    /// silence before a clip that starts late.
    /// </summary>
    public WaveformRange Range(int channel, double fromSeconds, double toSeconds)
    {
        // An empty clip has no blocks to clamp to, so it returns all zeros.
        if (Blocks == 0)
            return default;
        if (toSeconds < fromSeconds)
            (fromSeconds, toSeconds) = (toSeconds, fromSeconds);

        // Floor on the start and ceiling on the end widen the window to whole blocks: 0.01 s to
        // 0.02 s at 44.1 kHz covers blocks 1 up to but not including 4.
        var firstBlock = (int)Math.Floor(fromSeconds * SampleRate / FramesPerBlock);
        var lastBlock = (int)Math.Ceiling(toSeconds * SampleRate / FramesPerBlock);
        firstBlock = Math.Clamp(firstBlock, 0, Blocks - 1);
        // Guarantees at least one block is read, even for a zero-width or fully out-of-range
        // request.
        lastBlock = Math.Clamp(Math.Max(lastBlock, firstBlock + 1), 0, Blocks);

        var min = _min[channel];
        var max = _max[channel];
        var sumSquares = _sumSquares[channel];

        var lo = 0f;
        var hi = 0f;
        var sum = 0.0;
        // The RMS divides by the real frame count of the blocks read, so a short final block is
        // weighted by its length, not as a full 256.
        long frames = 0;
        for (var b = firstBlock; b < lastBlock; b++)
        {
            if (min[b] < lo) lo = min[b];
            if (max[b] > hi) hi = max[b];
            sum += sumSquares[b];
            frames += _blockFrames[b];
        }

        return new WaveformRange(lo, hi, frames == 0 ? 0f : (float)Math.Sqrt(sum / frames));
    }
}
