/*
 * Feeds byte chunks to CobsStreamDecoder.Push and checks which frames come back. A zero byte ends
 * a frame, and a frame split over several pushes is joined. Empty frames between repeated zeros
 * are dropped, and a buffer that reaches maxFrameBytes is handed over as a frame. The TakeStale
 * tests inject a clock counted in Stopwatch ticks, so that leftover bytes with no delimiter are
 * returned only once they are older than the given age.
 */
using System.Diagnostics;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.Tests.Protocol;

public class CobsStreamDecoderTests
{
    [Fact]
    public void SplitsOnDelimiter()
    {
        CobsStreamDecoder decoder = new(maxFrameBytes: 1024);

        List<byte[]> frames = decoder.Push(new byte[] { 1, 2, 3, 0, 4, 5, 0 });

        Assert.Equal(2, frames.Count);
        Assert.Equal(new byte[] { 1, 2, 3 }, frames[0]);
        Assert.Equal(new byte[] { 4, 5 }, frames[1]);
    }

    [Fact]
    public void ReassemblesAFrameArrivingOneByteAtATime()
    {
        CobsStreamDecoder decoder = new(maxFrameBytes: 1024);
        byte[] wire = { 9, 8, 7, 0 };

        List<byte[]> frames = new();
        foreach(byte b in wire)
            frames.AddRange(decoder.Push(new ReadOnlySpan<byte>(in b)));

        Assert.Equal(new byte[] { 9, 8, 7 }, Assert.Single(frames));
    }

    [Fact]
    public void IgnoresRepeatedDelimiters()
    {
        CobsStreamDecoder decoder = new(maxFrameBytes: 1024);

        List<byte[]> frames = decoder.Push(new byte[] { 0, 0, 1, 0, 0 });

        Assert.Equal(new byte[] { 1 }, Assert.Single(frames));
    }

    [Fact]
    public void HandsOverAFrameThatGrowsPastTheLimit()
    {
        CobsStreamDecoder decoder = new(maxFrameBytes: 4);

        // With no delimiter present, the limit of 4 alone ends the first frame, and only that one
        // frame comes back.
        List<byte[]> frames = decoder.Push(new byte[] { 1, 2, 3, 4, 5 });

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, Assert.Single(frames));
    }

    [Fact]
    public void StaleBytesAreOnlyReturnedOnceTheyAreOldEnough()
    {
        long now = 0;
        // The clock returns the captured local, so the test advances time by hand in Stopwatch
        // ticks.
        CobsStreamDecoder decoder = new(maxFrameBytes: 1024, now: () => now);

        decoder.Push(new byte[] { (byte)'b', (byte)'o', (byte)'o', (byte)'t' });
        now += Stopwatch.Frequency / 10;

        // Only 100 ms have passed, which is under the 500 ms age, so nothing is returned yet.
        Assert.Null(decoder.TakeStale(TimeSpan.FromMilliseconds(500)));

        now += Stopwatch.Frequency;

        // By now 1.1 s have passed, so the undelimited bytes come back as they are.
        Assert.Equal("boot"u8.ToArray(), decoder.TakeStale(TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public void NothingIsStaleWhenTheBufferIsEmpty()
    {
        long now = 0;
        CobsStreamDecoder decoder = new(maxFrameBytes: 1024, now: () => now);
        // The zero completes the frame, which leaves the buffer empty, so even ten seconds later
        // there is nothing stale.
        decoder.Push(new byte[] { 1, 0 });
        now += Stopwatch.Frequency * 10;

        Assert.Null(decoder.TakeStale(TimeSpan.FromMilliseconds(500)));
    }
}
