/*
 * Checks WrapperFrame.Build and TryParse against each other. The tests cover a round trip with and
 * without payload, a corrupted frame that still parses but is flagged as not intact, a frame too
 * short to parse, and a reply type with the 0x80 bit set that gives back its request type and a
 * status from the first payload byte. A payload over the limit must make Build throw.
 */
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.Tests.Protocol;

public class WrapperFrameTests
{
    [Fact]
    public void BuildAndParseRoundTrip()
    {
        byte[] wire = WrapperFrame.Build(WrapperType.Echo, new byte[] { 1, 2, 3 });

        Assert.True(WrapperFrame.TryParse(wire, out WrapperFrame frame, out bool intact));
        Assert.True(intact);
        Assert.Equal((byte)WrapperType.Echo, frame.RawType);
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Payload);
        Assert.False(frame.IsReply);
    }

    [Fact]
    public void EmptyPayloadIsValid()
    {
        byte[] wire = WrapperFrame.Build(WrapperType.Ping, ReadOnlySpan<byte>.Empty);

        Assert.True(WrapperFrame.TryParse(wire, out WrapperFrame frame, out bool intact));
        Assert.True(intact);
        Assert.Empty(frame.Payload);
    }

    [Fact]
    public void CorruptedBytesAreReportedButStillParse()
    {
        // The decoder reports a failed checksum rather than throwing, so the
        // caller can log it before deciding what to do with the frame.
        byte[] wire = WrapperFrame.Build(WrapperType.Echo, new byte[] { 4, 5, 6 });
        // Flipping every bit of one byte inside the built frame spoils its checksum.
        wire[2] ^= 0xFF;

        Assert.True(WrapperFrame.TryParse(wire, out WrapperFrame frame, out bool intact));
        Assert.False(intact);

        Assert.NotNull(frame);
    }

    [Fact]
    public void FramesShorterThanATypeAndCrcAreRejected()
    {
        Assert.False(WrapperFrame.TryParse(new byte[4], out _, out _));
    }

    [Fact]
    public void ReplyExposesItsRequestTypeAndStatus()
    {
        // Setting 0x80 marks a reply, and the payload byte 1 is read back as the status BadCrc.
        byte[] reply = WrapperFrame.Build((WrapperType)((byte)WrapperType.Stats | 0x80), new byte[] { 1 });

        Assert.True(WrapperFrame.TryParse(reply, out WrapperFrame frame, out bool intact));
        Assert.True(frame.IsReply);
        Assert.Equal(WrapperType.Stats, frame.RequestType);
        Assert.Equal(WrapperStatus.BadCrc, frame.Status);
    }

    [Fact]
    public void PayloadsOverTheLimitThrow()
    {
        // A 257-byte payload is over the size Build accepts, so it throws rather than producing a
        // frame.
        Assert.Throws<ArgumentException>(() => WrapperFrame.Build(WrapperType.Echo, new byte[257]));
    }
}
