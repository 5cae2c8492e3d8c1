/*
 * Serializes a PCM buffer into a complete in-memory WAV file: a fixed 44-byte RIFF header with one
 * fmt and one data chunk, then every sample as little-endian 16-bit. Write saves those bytes to a
 * path.
 */
using System.Buffers.Binary;

namespace NortaRio.Tools.Audio.Encoding;

/// <summary>Writes the mix as 16-bit PCM WAV.</summary>
public static class WavWriter
{
    public static byte[] ToBytes(PcmBuffer pcm)
    {
        // Two bytes per sample per channel; stereo gives 4, and at 44,100 Hz the byte rate becomes
        // 176,400.
        var blockAlign = pcm.Channels * 16 / 8;
        var dataSize = pcm.Frames * blockAlign;

        var bytes = new byte[44 + dataSize];
        var span = bytes.AsSpan();

        "RIFF"u8.CopyTo(span);
        // RIFF size counts everything after this field: the 36 remaining header bytes plus the
        // data.
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], (uint)(36 + dataSize));
        "WAVE"u8.CopyTo(span[8..]);

        "fmt "u8.CopyTo(span[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 16);
        // Format tag 1 is uncompressed PCM.
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], (ushort)pcm.Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], (uint)pcm.SampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(span[28..], (uint)(pcm.SampleRate * blockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(span[32..], (ushort)blockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(span[34..], 16);

        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[40..], (uint)dataSize);

        var data = span[44..];
        for (var i = 0; i < pcm.Samples.Length; i++)
        {
            var sample = Math.Clamp(pcm.Samples[i], -1f, 1f);
            // Out-of-range values are clipped first; negatives scale by 32768 and positives by
            // 32767 so both full-scale ends fit a short. 0.5 gives 16383.5, which Math.Round's
            // default to-even rounding makes 16384.
            var value = (short)Math.Round(sample * (sample < 0 ? 32768f : 32767f));
            BinaryPrimitives.WriteInt16LittleEndian(data[(i * 2)..], value);
        }

        return bytes;
    }

    public static void Write(string path, PcmBuffer pcm)
    {
        File.WriteAllBytes(path, ToBytes(pcm));
    }
}
