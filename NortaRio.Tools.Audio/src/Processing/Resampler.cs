namespace NortaRio.Tools.Audio.Processing;

/// <summary>
/// Sample rate conversion.
///
/// Used when an extracted PCM arrives at a rate other than the timeline's 44.1 kHz, or an imported
/// file is not at 44.1 kHz. Each output frame is a Blackman-windowed sinc interpolation of its input
/// neighbours.
///
/// This runs once per extracted entry on import, not per repaint, so the O(taps * outFrames * channels)
/// inner loop is not on anything interactive. It is still parallelised over output frames, because
/// long sources would otherwise mean a multi-second wait.
/// </summary>
public static class Resampler
{
    /// <summary>
    /// Taps each side of the centre at unity ratio; widened in proportion when downsampling.
    /// </summary>
    private const int HalfWidth = 16;

    public static PcmBuffer Resample(PcmBuffer input, int targetRate)
    {
        if (input.SampleRate == targetRate || input.Frames == 0)
            return input;

        var channels = input.Channels;
        var inFrames = input.Frames;
        var ratio = targetRate / (double)input.SampleRate;
        // Output length scales with the ratio: 1000 frames from 48 kHz to 44.1 kHz become 919.
        var outFrames = (int)Math.Round(inFrames * ratio);

        // When downsampling, the filter has to cut off at the new Nyquist frequency.
        var cutoff = Math.Min(1.0, ratio);
        var halfWidth = (int)Math.Ceiling(HalfWidth / cutoff);
        var src = input.Samples;
        var output = new float[outFrames * channels];

        Parallel.For(0, outFrames, n =>
        {
            // Maps the output frame back to a fractional input position; the kernel is centred on
            // it via frac.
            var position = n / ratio;
            var baseIndex = (int)Math.Floor(position);
            var frac = position - baseIndex;
            // One accumulator per channel, allocated on each worker's stack, so parallel
            // iterations share no state.
            Span<double> acc = stackalloc double[channels];
            acc.Clear();
            double norm = 0;

            for (var k = -halfWidth + 1; k <= halfWidth; k++)
            {
                var i = baseIndex + k;
                if (i < 0 || i >= inFrames)
                    continue;

                var x = k - frac;
                var weight = Sinc(x * cutoff) * Blackman(x / halfWidth);
                norm += weight;

                for (var c = 0; c < channels; c++)
                    acc[c] += src[i * channels + c] * weight;
            }

            // Normalising by the sum of the weights that actually landed inside the buffer is what
            // makes the edges clean: without it the partial sums near the start and end would be
            // systematically short and do not sum to unity gain.
            if (Math.Abs(norm) < 1e-9)
                return;
            for (var c = 0; c < channels; c++)
                output[n * channels + c] = (float)(acc[c] / norm);
        });

        return new PcmBuffer(output, targetRate, channels);
    }

    private static double Sinc(double x)
    {
        // The limit of sin(pi x)/(pi x) at zero is 1, which avoids a division by zero at the
        // kernel centre.
        if (Math.Abs(x) < 1e-9)
            return 1;
        var a = Math.PI * x;
        return Math.Sin(a) / a;
    }

    private static double Blackman(double x)
    {
        // Zero outside [-1, 1], so taps beyond the half width contribute nothing.
        if (x <= -1 || x >= 1)
            return 0;
        var a = (x + 1) / 2;
        return 0.42 - 0.5 * Math.Cos(2 * Math.PI * a) + 0.08 * Math.Cos(4 * Math.PI * a);
    }
}
