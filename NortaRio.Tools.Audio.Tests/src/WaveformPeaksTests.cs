/*
 * Checks WaveformPeaks.From's summaries of PCM buffers. Range returns the maximum, minimum and RMS
 * for a channel over a span, identical channels collapse into one, differing channels stay
 * separate, and spans past the end still return a range that includes zero.
 */
using NortaRio.Tools.Audio.Waveform;
using Xunit;

namespace NortaRio.Tools.Audio.Tests;

public class WaveformPeaksTests
{
    [Fact]
    public void PeaksAndRmsOfASine()
    {
        var peaks = WaveformPeaks.From(TestSignals.Sine(440, 1.0, amplitude: 0.5f));

        var range = peaks.Range(0, 0.2, 0.8);
        Assert.Equal(0.5f, range.Max, 2);
        Assert.Equal(-0.5f, range.Min, 2);
        // A sine of amplitude A has an RMS of A/√2, here 0.5/√2 ≈ 0.354.
        Assert.Equal(0.5 / Math.Sqrt(2), range.Rms, 2);
    }

    [Fact]
    public void IdenticalChannelsDrawAsOne()
    {
        Assert.Equal(1, WaveformPeaks.From(TestSignals.Sine(440, 0.5)).Channels);
    }

    [Fact]
    public void DifferentChannelsDrawSeparately()
    {
        const int frames = 22050;
        var samples = new float[frames * 2];
        for (var frame = 0; frame < frames; frame++)
        {
            samples[frame * 2] = 0.8f;
            samples[frame * 2 + 1] = 0.1f;
        }

        // Left is held at 0.8 and right at 0.1, so the channels can't collapse.
        var peaks = WaveformPeaks.From(new PcmBuffer(samples, 44100, 2));
        Assert.Equal(2, peaks.Channels);
        Assert.Equal(0.8f, peaks.Range(0, 0, 0.4).Max, 3);
        Assert.Equal(0.1f, peaks.Range(1, 0, 0.4).Max, 3);
    }

    [Fact]
    public void RangesOutsideTheSoundAreSafe()
    {
        var peaks = WaveformPeaks.From(TestSignals.Sine(440, 0.5));

        // This asks for 10–11 on a 0.5 s sound, far past its end.
        var range = peaks.Range(0, 10, 11);
        Assert.True(range.Max >= 0 && range.Min <= 0);
    }
}
