using System;
using System.Collections.Generic;
using NortaRio.Contracts.Audio;
using NortaRio.Logging;
using NortaRio.Tools.Audio.Decoding;

namespace NortaRio.Services.Audio;

/// <summary>
/// Turns a recording's sound file into what the timelines need, one entry per frame.
/// </summary>
public static class AudioDecodingService
{
    /// <summary>
    /// The waveform of the sound with one point per frame and channel, or null when it can't be
    /// read.
    /// </summary>
    public static AudioData? DecodeToFrames(byte[] audio, int fps)
    {
        try
        {
            var pcm = AudioImporter.Load(audio);
            int channels = Math.Min(pcm.Channels, 2);
            fps = Math.Max(1, fps);
            var data = new AudioData
            {
                sampleRate = pcm.SampleRate,
                duration = pcm.DurationSeconds,
                channels = channels,
                leftChannel = new List<AudioPoint>(),
                rightChannel = channels == 2 ? new List<AudioPoint>() : null,
            };

            // frame f covers the samples from f * SampleRate / fps up to the next frame's first
            for (long frame = 0; frame * pcm.SampleRate / fps < pcm.Frames; frame++)
            {
                int start = (int)(frame * pcm.SampleRate / fps);
                int end = (int)Math.Min((frame + 1) * pcm.SampleRate / fps, pcm.Frames);
                float time = start / (float)pcm.SampleRate;
                data.leftChannel.Add(PointOf(pcm.Samples, pcm.Channels, 0, start, end, time));
                if (channels == 2)
                    data.rightChannel!.Add(PointOf(pcm.Samples, pcm.Channels, 1, start, end, time));
            }

            return data;
        }
        catch (Exception e)
        {
            LoggingService.GetLogger().Warning(e, "Couldn't decode the audio");
            return null;
        }
    }

    /// <summary>
    /// How many frames the sound lasts; 0 when unknown.
    /// </summary>
    public static int GetLengthInFrames(byte[] audio, int fps)
    {
        double milliseconds = Mp3Trimmer.LengthInMilliseconds(audio);
        return (int)(milliseconds * fps / 1000);
    }

    private static AudioPoint PointOf(float[] samples, int stride, int channel, int start, int end, float time)
    {
        double peak = 0, min = 0, squares = 0;
        for (int i = start; i < end; i++)
        {
            double sample = samples[i * stride + channel];
            peak = Math.Max(peak, sample);
            min = Math.Min(min, sample);
            squares += sample * sample;
        }

        return new AudioPoint
        {
            Peak = peak,
            Min = min,
            RMS = Math.Sqrt(squares / Math.Max(1, end - start)),
            Time = time,
        };
    }
}
