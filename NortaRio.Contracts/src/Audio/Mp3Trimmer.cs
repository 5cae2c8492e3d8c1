/*
 * Walks an MP3 frame by frame after any leading ID3v2 tag, taking each frame's byte length and
 * duration from its header through TryReadFrame. ToLength stops at the first frame that reaches
 * the requested time and cuts after it, while LengthInMilliseconds sums every frame. Both stop at
 * the first bytes that do not parse as a whole Layer III frame, so only the unbroken run of frames
 * from the start counts.
 */
namespace NortaRio.Contracts.Audio;

/// <summary>
/// Cuts an MP3 down to a playback length without disturbing a single frame: each frame's size comes from
/// its own header, so the cut falls on a frame boundary and nothing is split mid-frame. Audio that is
/// already shorter, or cannot be read to the cut point, is returned whole.
/// </summary>
public static class Mp3Trimmer
{
    public static byte[] ToLength(byte[] mp3, double milliseconds)
    {
        if (mp3 == null || mp3.Length == 0 || milliseconds <= 0)
            return mp3 ?? [];

        var offset = SkipId3(mp3);
        double position = 0;
        while (TryReadFrame(mp3, offset, out var length, out var frame))
        {
            position += frame;
            offset += length;
            // The frame that crosses the target is kept, so the result lasts at least as long as
            // asked. At 44100 Hz each frame lasts 1152 * 1000 / 44100 ≈ 26.12 ms, so a 1000 ms
            // request keeps 39 frames, because 38 frames reach only 992.65 ms.
            if (position >= milliseconds)
                return offset < mp3.Length ? mp3[..offset] : mp3;
        }

        return mp3;
    }

    public static double LengthInMilliseconds(byte[] mp3)
    {
        if (mp3 == null || mp3.Length == 0) return 0;

        var offset = SkipId3(mp3);
        double total = 0;
        while (TryReadFrame(mp3, offset, out var length, out var frame))
        {
            total += frame;
            offset += length;
        }

        return total;
    }

    private static readonly int[] Mpeg1Bitrates = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
    private static readonly int[] Mpeg2Bitrates = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0];
    private static readonly int[] Mpeg1Rates = [44100, 48000, 32000];
    private static readonly int[] Mpeg2Rates = [22050, 24000, 16000];
    private static readonly int[] Mpeg25Rates = [11025, 12000, 8000];

    private static bool TryReadFrame(byte[] data, int offset, out int length, out double milliseconds)
    {
        length = 0;
        milliseconds = 0;
        if (offset < 0 || offset + 4 > data.Length) return false;
        if (data[offset] != 0xFF || (data[offset + 1] & 0xE0) != 0xE0) return false;

        var version = (data[offset + 1] >> 3) & 0x3;
        var layer = (data[offset + 1] >> 1) & 0x3;
        if (layer != 1 || version == 1) return false; // only MPEG 1/2/2.5 Layer III

        var bitrateIndex = (data[offset + 2] >> 4) & 0xF;
        var rateIndex = (data[offset + 2] >> 2) & 0x3;
        var padding = (data[offset + 2] >> 1) & 0x1;
        if (bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) return false;

        var mpeg1 = version == 3;
        var bitrate = (mpeg1 ? Mpeg1Bitrates : Mpeg2Bitrates)[bitrateIndex] * 1000;
        var rate = version switch
        {
            3 => Mpeg1Rates[rateIndex],
            2 => Mpeg2Rates[rateIndex],
            _ => Mpeg25Rates[rateIndex]
        };
        var samples = mpeg1 ? 1152 : 576;

        // This is the Layer III frame-size formula: 144 (72 outside MPEG-1) times bitrate over
        // sample rate, truncated, plus one padding byte. At 128 kbps and 44100 Hz that is 417 or
        // 418 bytes.
        length = (mpeg1 ? 144 : 72) * bitrate / rate + padding;
        milliseconds = samples * 1000.0 / rate;
        return length > 4 && offset + length <= data.Length;
    }

    private static int SkipId3(byte[] data)
    {
        if (data.Length < 10 || data[0] != 'I' || data[1] != 'D' || data[2] != '3') return 0;
        // The ID3v2 size is syncsafe, using seven bits per byte, and it excludes the 10-byte
        // header that is added next.
        var size = (data[6] << 21) | (data[7] << 14) | (data[8] << 7) | data[9];
        var start = 10 + size;
        return start > 0 && start < data.Length ? start : 0;
    }
}
