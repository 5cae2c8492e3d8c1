namespace NortaRio.Tools.Audio.Encoding;

public static partial class Mp3Encoder
{
    /// <summary>Frames handed to LAME per call.</summary>
    private const int BlockFrames = 8192;

    /// <summary>Encodes <paramref name="input"/> (one or two channels) through a set-up LAME handle.</summary>
    private static unsafe byte[] Run(IntPtr flags, PcmBuffer input)
    {
        using var output = new MemoryStream();
        // LAME's own worst case for one call: 1.25 times the frames plus 7200 bytes.
        var mp3 = new byte[(int)(1.25 * BlockFrames) + 7200];

        fixed (float* samples = input.Samples)
        fixed (byte* buffer = mp3)
        {
            for (var start = 0; start < input.Frames; start += BlockFrames)
            {
                var frames = Math.Min(BlockFrames, input.Frames - start);
                var pcm = samples + start * input.Channels;

                // Mono passes the one channel as both sides; LAME reads only the left.
                var written = input.Channels == 1
                    ? LameNative.lame_encode_buffer_ieee_float(flags, pcm, pcm, frames, buffer, mp3.Length)
                    : LameNative.lame_encode_buffer_interleaved_ieee_float(flags, pcm, frames, buffer, mp3.Length);

                if (written < 0)
                    throw new InvalidOperationException($"The MP3 encoder failed ({written})");

                output.Write(mp3, 0, written);
            }

            var flushed = LameNative.lame_encode_flush(flags, buffer, mp3.Length);
            if (flushed < 0)
                throw new InvalidOperationException($"The MP3 encoder failed ({flushed})");

            output.Write(mp3, 0, flushed);
        }

        return output.ToArray();
    }
}
