/*
 * Tests FrameReader.Read on wrapper frames that WrapperFrame.Build produces and Cobs.Encode
 * encodes. Read returns a result code, hands back the frame it found through an out parameter, and
 * returns the bytes that were not part of a frame as leftover, or null when there are none. The
 * cases are a clean frame, a frame with boot text stuck to its front, a frame with a corrupted
 * byte, and plain text.
 */
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Session;

namespace NortaRio.Bridge.Tests.Session;

public class FrameReaderTests
{
    /// <summary>
    /// Builds the raw frame and then COBS-encodes it, which is the form Read expects.
    /// </summary>
    private static byte[] Encoded(WrapperType type, params byte[] payload) =>
        Cobs.Encode(WrapperFrame.Build(type, payload));

    [Fact]
    public void ReadsACleanFrame()
    {
        FrameReadResult result = FrameReader.Read(Encoded(WrapperType.Ping), out WrapperFrame frame, out byte[] leftover);

        Assert.Equal(FrameReadResult.Frame, result);
        Assert.Equal(WrapperType.Ping, frame.RequestType);
        Assert.Null(leftover);
    }

    [Fact]
    public void ResyncsPastBootTextStuckToTheFront()
    {
        byte[] text = System.Text.Encoding.ASCII.GetBytes("ESP-ROM:esp32c3");
        // The text sits directly in front of the encoded frame, with no separator between them.
        byte[] encoded = [.. text, .. Encoded(WrapperType.SelfTest, 1, 2, 3)];

        FrameReadResult result = FrameReader.Read(encoded, out WrapperFrame frame, out byte[] leftover);

        Assert.Equal(FrameReadResult.Frame, result);
        Assert.Equal(WrapperType.SelfTest, frame.RequestType);
        // The skipped text comes back as leftover rather than being dropped.
        Assert.Equal(text, leftover);
    }

    [Fact]
    public void ReportsAFrameWhoseCrcDoesNotMatch()
    {
        byte[] core = WrapperFrame.Build(WrapperType.SetName, [7, 7, 7]);
        // Flipping every bit of byte 1 changes the frame after Build has produced it, so its CRC
        // no longer matches.
        core[1] ^= 0xFF;

        FrameReadResult result = FrameReader.Read(Cobs.Encode(core), out WrapperFrame frame, out _);

        Assert.Equal(FrameReadResult.BadCrc, result);
        // On BadCrc the frame is still handed back.
        Assert.NotNull(frame);
    }

    [Fact]
    public void PlainTextIsNotAFrame()
    {
        byte[] text = System.Text.Encoding.ASCII.GetBytes("just some boot chatter");

        FrameReadResult result = FrameReader.Read(text, out _, out byte[] leftover);

        Assert.Equal(FrameReadResult.NotAFrame, result);
        // When no frame is found, the whole input comes back as leftover.
        Assert.Equal(text, leftover);
    }
}
