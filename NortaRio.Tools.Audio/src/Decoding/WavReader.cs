using System.Buffers.Binary;

namespace NortaRio.Tools.Audio.Decoding;

/// <summary>
/// Reading .wav files by hand into the one format the rest of the program talks in.
///
/// Plain PCM and IEEE float are all this reads; anything else is turned away.
/// </summary>
public static class WavReader
{
    private const ushort FormatPcm = 0x0001;
    private const ushort FormatFloat = 0x0003;
    private const ushort FormatExtensible = 0xFFFE;  // PCM or float, dressed up so it can hold more than two channels

    public static bool LooksLikeWav(ReadOnlySpan<byte> data)
    {
        return data.Length >= 12
            && data[..4].SequenceEqual("RIFF"u8)
            && data.Slice(8, 4).SequenceEqual("WAVE"u8);
    }

    public static PcmBuffer Read(ReadOnlySpan<byte> data)
    {
        if (!LooksLikeWav(data))
        {
            throw new UnsupportedAudioException("Not a WAV file");
        }

        // The chunks are what the format is made of, and they don't have to come in any
        // particular order - players write the format first, tools add their own rubbish
        // into the gaps, and only the two ids below are meaningful.
        ushort format = 0;
        int channels = 0, sampleRate = 0, blockAlign = 0, bits = 0;
        bool haveFormat = false;

        int at = 12;
        while (at + 8 <= data.Length)
        {
            ReadOnlySpan<byte> id = data.Slice(at, 4);
            // The declared size is unsigned, so it is clamped to int.MaxValue rather than wrapping
            // negative when cast.
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(at + 4, 4)), int.MaxValue);
            int bodyAt = at + 8;
            // A size larger than what remains is trimmed to the bytes actually present, so the
            // slice never runs past the end.
            int bodyLength = Math.Min(size, data.Length - bodyAt);  // a file that was cut off says so, but a player takes what it got

            if (id.SequenceEqual("fmt "u8))
            {
                var fmt = data.Slice(bodyAt, bodyLength);
                if (fmt.Length < 16)
                {
                    throw new UnsupportedAudioException("The WAV format block is damaged");
                }
                format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..]);
                blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(fmt[12..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);

                // The sub-format is only read when the block is long enough to hold it; a shorter
                // extensible block keeps 0xFFFE and is rejected in Decode.
                if (format == FormatExtensible && fmt.Length >= 26)
                {
                    // Extensible has the real format in the first two bytes of its sub-format
                    // guid, never in the "0xFFFE" that stands in for it at the top.
                    format = BinaryPrimitives.ReadUInt16LittleEndian(fmt[24..]);
                }
                haveFormat = true;
            }
            else if (id.SequenceEqual("data"u8))
            {
                // Decoding needs the channel count and sample width, so a data chunk met first
                // cannot be read.
                if (!haveFormat)
                {
                    throw new UnsupportedAudioException("The WAV file has no format block before its audio");
                }

                // A data chunk whose size is 0 or overstates itself runs to the end of the file
                // for want of better knowledge - the way a streamed wav defers its size.
                var audio = size == 0 ? data[bodyAt..] : data.Slice(bodyAt, bodyLength);
                return Decode(audio, format, channels, sampleRate, bits, blockAlign);
            }

            // The offset advances by the declared size, not the trimmed length, so a chunk that
            // overstates itself ends the loop.
            at = bodyAt + size + (size & 1);  // chunks start on even bytes, so an odd one wastes one for the rest
            // Adding a clamped size near int.MaxValue can wrap the offset below zero, which would
            // otherwise restart reading mid-file.
            if (at < 0)
            {
                break;  // a size so large that the next offset overflowed int
            }
        }

        throw new UnsupportedAudioException("The WAV file has no audio in it");
    }

    private static PcmBuffer Decode(ReadOnlySpan<byte> body, ushort format, int channels, int sampleRate, int bits, int blockAlign)
    {
        if (channels <= 0 || sampleRate <= 0)
        {
            throw new UnsupportedAudioException("The WAV file has an invalid format");
        }

        int sampleBytes = bits / 8;
        // A zero block align is rebuilt from the sample width, e.g. 16 bits in stereo gives 2 * 2
        // = 4 bytes per frame.
        if (blockAlign <= 0)
        {
            blockAlign = sampleBytes * channels;
        }

        Func<ReadOnlySpan<byte>, float> convert = (format, bits) switch
        {
            (FormatPcm, 8) => b => (b[0] - 128) / 128f,  // unsigned, and the quietest it goes is -1 rather than -1.0078
            (FormatPcm, 16) => b => BinaryPrimitives.ReadInt16LittleEndian(b) / 32768f,
            (FormatPcm, 24) => b => (b[0] | b[1] << 8 | ((sbyte)b[2] << 16)) / 8388608f,
            (FormatPcm, 32) => b => BinaryPrimitives.ReadInt32LittleEndian(b) / 2147483648f,
            (FormatFloat, 32) => b => BinaryPrimitives.ReadSingleLittleEndian(b),
            (FormatFloat, 64) => b => (float)BinaryPrimitives.ReadDoubleLittleEndian(b),
            _ => throw new UnsupportedAudioException($"WAV files with {bits} bit samples in format {format} aren't supported"),
        };

        // A frame has to hold one sample for every channel it claims to carry.
        if (blockAlign < sampleBytes * channels)
        {
            throw new UnsupportedAudioException("The WAV file has an invalid format");
        }

        // Trailing bytes too few for a whole frame are dropped, and an empty body gives an empty
        // buffer.
        int frames = body.Length / blockAlign;
        var samples = new float[frames * channels];

        for (int frame = 0; frame < frames; frame++)
        {
            // Stepping by blockAlign rather than the sample bytes skips any padding a frame
            // carries after its samples.
            int offset = frame * blockAlign;
            for (int channel = 0; channel < channels; channel++)
            {
                samples[frame * channels + channel] = convert(body.Slice(offset + channel * sampleBytes, sampleBytes));
            }
        }

        return new PcmBuffer(samples, sampleRate, channels);
    }
}
