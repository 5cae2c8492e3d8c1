// Stand-in for SoundTouch.Net's SoundTouchProcessor (the package isn't obtainable here).
// Only the members NortaRio.Tools.Audio calls. Input is held until Flush, then stretched in time
// by pitch/tempo with WSOLA (30 ms Hann grains at 50 % overlap, the grain offset searched ±8 ms on
// the sum of the channels so every channel moves together), then resampled by the pitch ratio with
// a windowed sinc. The result is 1/tempo as long, with the pitch moved by 2^(semitones/12).
using System.Numerics;
using System.Runtime.InteropServices;

namespace SoundTouch;

/// <summary>Stand-in: tempo and pitch change of interleaved float audio.</summary>
public sealed class SoundTouchProcessor
{
    private readonly List<float> _input = [];
    private float[] _output = [];
    private int _read;

    public int SampleRate { get; set; } = 44100;

    public int Channels { get; set; } = 2;

    public double PitchSemiTones { get; set; }

    public double Tempo { get; set; } = 1.0;

    /// <summary>Takes <paramref name="frames"/> interleaved frames.</summary>
    public void PutSamples(ReadOnlySpan<float> samples, int frames)
        => _input.AddRange(samples[..(frames * Channels)]);

    /// <summary>Copies up to <paramref name="maxFrames"/> processed frames out; returns how many.</summary>
    public int ReceiveSamples(Span<float> buffer, int maxFrames)
    {
        var frames = Math.Min(maxFrames, (_output.Length - _read) / Channels);
        _output.AsSpan(_read, frames * Channels).CopyTo(buffer);
        _read += frames * Channels;
        return frames;
    }

    /// <summary>Processes everything put so far, so it can be received.</summary>
    public void Flush()
    {
        if (_input.Count < Channels)
            return;

        var pitch = Math.Pow(2, PitchSemiTones / 12);
        var stretched = Stretch(CollectionsMarshal.AsSpan(_input), pitch / Tempo);
        var output = Resample(stretched, pitch, (int)Math.Round(_input.Count / Channels / Tempo));

        _input.Clear();
        _output = [.. _output.AsSpan(_read), .. output];
        _read = 0;
    }

    /// <summary>WSOLA: the same sound, <paramref name="stretch"/> times as long.</summary>
    private float[] Stretch(ReadOnlySpan<float> input, double stretch)
    {
        var channels = Channels;
        var frames = input.Length / channels;
        if (Math.Abs(stretch - 1) < 1e-9)
            return input.ToArray();

        var grain = Math.Max(64, (int)(SampleRate * 0.030) & ~1);
        var hop = grain / 2;
        var search = (int)(SampleRate * 0.008);

        // Half a grain of silence in front, so the first real frame is covered by two grains; a
        // grain and the search span behind, so every grain can be read whole.
        var padded = hop + frames + grain + 2 * search;
        var x = new float[padded * channels];
        input.CopyTo(x.AsSpan(hop * channels));
        var sum = new float[padded];
        for (var i = 0; i < padded; i++)
            for (var c = 0; c < channels; c++)
                sum[i] += x[i * channels + c];

        var window = new float[grain];
        for (var i = 0; i < grain; i++)
            window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / grain));

        var length = (int)Math.Round(frames * stretch);
        var grains = (hop + length) / hop + 2;
        var y = new float[(grains * hop + grain) * channels];
        var previous = 0;

        for (var k = 0; k < grains; k++)
        {
            var nominal = (int)Math.Round(k * hop / stretch);
            var at = Math.Min(nominal, padded - grain);
            if (k > 0)
            {
                // The grain that best continues the previous one, near where the tempo says to read.
                var natural = sum.AsSpan(previous + hop, hop);
                var from = Math.Max(0, nominal - search);
                var to = Math.Min(padded - grain, nominal + search);
                // Every fourth offset first, then the ones next to the best of those.
                at = Best(natural, sum, from, to, 4, at);
                at = Best(natural, sum, Math.Max(from, at - 3), Math.Min(to, at + 3), 1, at);
            }

            var outAt = k * hop;
            for (var i = 0; i < grain; i++)
                for (var c = 0; c < channels; c++)
                    y[(outAt + i) * channels + c] += x[(at + i) * channels + c] * window[i];
            previous = at;
        }

        return y.AsSpan(hop * channels, length * channels).ToArray();
    }

    private static int Best(ReadOnlySpan<float> natural, float[] sum, int from, int to, int step, int fallback)
    {
        var at = fallback;
        var best = float.NegativeInfinity;
        for (var candidate = from; candidate <= to; candidate += step)
        {
            var score = Dot(natural, sum.AsSpan(candidate, natural.Length));
            if (score > best)
            {
                best = score;
                at = candidate;
            }
        }
        return at;
    }

    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var va = MemoryMarshal.Cast<float, Vector<float>>(a);
        var vb = MemoryMarshal.Cast<float, Vector<float>>(b);
        var acc = Vector<float>.Zero;
        for (var i = 0; i < va.Length; i++)
            acc += va[i] * vb[i];

        var total = Vector.Sum(acc);
        for (var i = va.Length * Vector<float>.Count; i < a.Length; i++)
            total += a[i] * b[i];
        return total;
    }

    /// <summary>Reads <paramref name="input"/> <paramref name="ratio"/> frames per output frame (windowed sinc).</summary>
    private float[] Resample(float[] input, double ratio, int frames)
    {
        var channels = Channels;
        var inFrames = input.Length / channels;
        var output = new float[frames * channels];
        if (Math.Abs(ratio - 1) < 1e-9)
        {
            input.AsSpan(0, Math.Min(input.Length, output.Length)).CopyTo(output);
            return output;
        }

        // Below the new Nyquist when reading faster, so nothing folds back.
        var cutoff = Math.Min(1.0, 1.0 / ratio);
        var half = (int)Math.Ceiling(16 / cutoff);

        // The kernel, tabulated every 1/Steps of a frame.
        const int Steps = 512;
        var kernel = new double[half * Steps + 1];
        for (var n = 0; n < kernel.Length; n++)
        {
            var d = n / (double)Steps;
            var arg = Math.PI * d * cutoff;
            var sinc = n == 0 ? 1.0 : Math.Sin(arg) / arg;
            kernel[n] = sinc * (0.5 + 0.5 * Math.Cos(Math.PI * d / half));
        }

        for (var j = 0; j < frames; j++)
        {
            var position = j * ratio;
            var centre = (int)Math.Floor(position);
            var weightSum = 0.0;
            for (var i = centre - half + 1; i <= centre + half; i++)
            {
                if (i < 0 || i >= inFrames) continue;
                var weight = kernel[(int)(Math.Abs(position - i) * Steps + 0.5)];
                weightSum += weight;
                for (var c = 0; c < channels; c++)
                    output[j * channels + c] += (float)(input[i * channels + c] * weight);
            }

            // Normalised, so the level holds (and the edges, where taps are missing, don't dip).
            if (weightSum > 1e-9)
                for (var c = 0; c < channels; c++)
                    output[j * channels + c] = (float)(output[j * channels + c] / weightSum);
        }

        return output;
    }
}
