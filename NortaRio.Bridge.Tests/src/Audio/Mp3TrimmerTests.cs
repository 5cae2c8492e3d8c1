/*
 * Builds synthetic MP3 byte arrays of identical frames, optionally behind an ID3 tag, to check
 * Mp3Trimmer. ToLength is expected to cut only at whole-frame boundaries, never below the
 * requested length, and to keep a leading ID3 tag. It returns the very same array when the input
 * is already short enough or is not MP3. LengthInMilliseconds is checked against the frame count
 * times the per-frame duration.
 */
using NortaRio.Contracts.Audio;

namespace NortaRio.Bridge.Tests.Audio;

public class Mp3TrimmerTests
{
    /// <summary>
    /// A run of MPEG 1 Layer III frames at 128 kbps and 44.1 kHz: every one a 417-byte
    /// frame worth exactly 26.122448979591837 ms.
    /// </summary>
    private const int FrameLength = 417;
    /// <summary>
    /// This is 1152 samples per Layer III frame divided by 44,100 samples a second.
    /// </summary>
    private const double FrameMilliseconds = 26.122448979591837;

    private static byte[] Frames(int count, byte[]? id3 = null)
    {
        // Every byte other than the four header bytes per frame stays zero, so frame sizes come
        // only from the headers.
        byte[] bytes = new byte[(id3?.Length ?? 0) + (count * FrameLength)];

        id3?.CopyTo(bytes, 0);

        for(int frame = 0; frame < count; frame++)
        {
            int at = (id3?.Length ?? 0) + (frame * FrameLength);

            // These are header bytes for the format described above, with the padding bit clear so
            // each frame stays exactly FrameLength bytes.
            bytes[at] = 0xFF;
            bytes[at + 1] = 0xFB;
            bytes[at + 2] = 0x90;

            bytes[at + 3] = 0x00;
        }

        return bytes;
    }

    [Fact]
    public void CutsAtAFrameBoundary()
    {
        byte[] song = Frames(10);

        // Ten frames is 261.2 ms, so the first boundary to reach 100 ms is
        // the fourth frame, at 104.5 ms.
        byte[] cut = Mp3Trimmer.ToLength(song, 100.0);

        Assert.Equal(4 * FrameLength, cut.Length);
    }

    [Fact]
    public void NeverCutsShorterThanAsked()
    {
        byte[] song = Frames(20);

        // Five frames give only 130.6 ms, so the cut must keep six frames, about 156.7 ms.
        byte[] cut = Mp3Trimmer.ToLength(song, 150.0);

        Assert.True(Mp3Trimmer.LengthInMilliseconds(cut) >= 150.0);
    }

    [Fact]
    public void AFileThatIsAlreadyShortEnoughIsLeftAlone()
    {
        byte[] song = Frames(4);

        // Four frames make 104.5 ms, well under 10 s, so the same instance must come back, not a
        // copy.
        Assert.Same(song, Mp3Trimmer.ToLength(song, 10000.0));
    }

    [Fact]
    public void AnId3TagIsSteppedOverAndKept()
    {
        // This is a ten-byte ID3v2 header whose size field, 0x14 = 20, covers exactly the twenty
        // zero bytes after it, so the first frame starts at byte 30.
        byte[] id3 =
        [
            0x49, 0x44, 0x33, 0x03, 0x00,
            0x00,
            0x00, 0x00, 0x00, 0x14,
            .. new byte[20],
        ];

        byte[] song = Frames(10, id3);

        byte[] cut = Mp3Trimmer.ToLength(song, 100.0);

        // The expected length is 30 + 4 × 417 = 1698 bytes, and the first byte must still be the
        // tag's.
        Assert.Equal(id3.Length + 4 * FrameLength, cut.Length);
        Assert.Equal((byte)0x49, cut[0]);
    }

    [Fact]
    public void SomethingThatIsNotMp3IsLeftAlone()
    {
        // Five hundred zero bytes hold no frame sync, so nothing is trimmed.
        byte[] notAnMp3 = new byte[500];

        Assert.Same(notAnMp3, Mp3Trimmer.ToLength(notAnMp3, 100.0));
    }

    [Fact]
    public void TheWholeLengthIsMeasured()
    {
        byte[] song = Frames(10);

        // With precision 1 the values are compared rounded to one decimal, 261.2 ms.
        Assert.Equal(FrameMilliseconds * 10, Mp3Trimmer.LengthInMilliseconds(song), precision: 1);
    }
}
