/*
 * Decodes audio bytes into a PcmBuffer by checking the header: a WAV signature goes to WavReader,
 * an "OggS" prefix goes to NVorbis, and anything else is tried as MP3 through NLayer. Failures
 * come out as UnsupportedAudioException, and unexpected errors are wrapped in one. The
 * LoadForEditing overloads then resample and convert to stereo.
 */
using System.Collections.Generic;
using NortaRio.Tools.Audio.Processing;
using NLayer;
using NVorbis;

namespace NortaRio.Tools.Audio.Decoding;

/// <summary>
/// Reads MP3, WAV and Ogg Vorbis audio into PCM.
/// </summary>
public static class AudioImporter
{
    public static readonly string[] SupportedPatterns =
        ["*.mp3", "*.wav", "*.ogg"];

    public static PcmBuffer Load(string path) =>
        Load(File.ReadAllBytes(path));

    public static PcmBuffer Load(byte[] data)
    {
        // Empty input is rejected before the format checks, so the MP3 fallback never receives
        // zero bytes.
        if (data is null or { Length: 0 })
        {
            throw new UnsupportedAudioException("The file is empty");
        }
        try
        {
            if (WavReader.LooksLikeWav(data))
            {
                return WavReader.Read(data);
            }
            if (LooksLikeOgg(data))
            {
                return ReadOgg(data);
            }
            // MP3 has no signature check here, so bytes that are not audio fail inside the decoder
            // and are wrapped by the general catch below.
            return ReadMp3(data);
        }
        catch (UnsupportedAudioException)
        {
            // Rethrown unchanged so its specific message is not replaced by the general one below.
            throw;
        }
        catch (Exception exception)
        {
            throw new UnsupportedAudioException("The file couldn't be read as audio", exception);
        }
    }

    /// <summary>
    /// PCM at 44.1 kHz and stereo, which is what everything downstream works in.
    /// </summary>
    public static PcmBuffer LoadForEditing(string path) =>
        ToEditingFormat(Load(path));

    public static PcmBuffer LoadForEditing(byte[] data) =>
        ToEditingFormat(Load(data));

    /// <summary>Brings decoded audio to the format everything downstream works in.</summary>
    public static PcmBuffer ToEditingFormat(PcmBuffer pcm) =>
        Resampler.Resample(pcm, AudioFormat.SampleRate).ToStereo();

    /// <summary>A WAV can be written back from PCM, an MP3 only from these exact bytes.</summary>
    public static bool IsCompressed(ReadOnlySpan<byte> data) =>
        data.Length > 0 && !WavReader.LooksLikeWav(data);

    private static bool LooksLikeOgg(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data[..4].SequenceEqual("OggS"u8);

    private static PcmBuffer ReadMp3(byte[] data)
    {
        using MemoryStream stream = new(data, writable: false);
        using MpegFile mpeg = new(stream);
        float[] samples = ReadAll((buffer, count) => mpeg.ReadSamples(buffer, 0, count), mpeg.Channels);
        // The decoder can open a stream and still yield no samples; that case is reported rather
        // than returned as an empty buffer.
        if (samples.Length == 0)
        {
            throw new UnsupportedAudioException("The file has no audio that could be read");
        }
        return new PcmBuffer(samples, mpeg.SampleRate, mpeg.Channels);
    }

    private static PcmBuffer ReadOgg(byte[] data)
    {
        using MemoryStream stream = new(data, writable: false);
        using VorbisReader vorbis = new(stream, false);
        float[] samples = ReadAll((buffer, count) => vorbis.ReadSamples(buffer, 0, count), vorbis.Channels);
        if (samples.Length == 0)
        {
            throw new UnsupportedAudioException("The file has no audio that could be read");
        }
        return new PcmBuffer(samples, vorbis.SampleRate, vorbis.Channels);
    }

    private static float[] ReadAll(Func<float[], int, int> read, int channels)
    {
        // The buffer holds a whole number of frames, 16384 per read, so full reads never split a
        // frame.
        float[] buffer = new float[16384 * channels];
        List<float> all = new(buffer.Length * 8);
        int count;
        // Reading stops on the first call that returns zero or less.
        while ((count = read(buffer, buffer.Length)) > 0)
        {
            all.AddRange(buffer.AsSpan(0, count)); // Only what was actually read
        }
        // A trailing partial frame is dropped
        int frames = all.Count - all.Count % channels;
        // For stereo with 9 samples collected, 9 % 2 is 1, so frames is 8 and only the first 8
        // samples are copied.
        return frames == all.Count ? all.ToArray() : all.GetRange(0, frames).ToArray();
    }
}
