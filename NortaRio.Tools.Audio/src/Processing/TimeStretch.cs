using SoundTouch;

namespace NortaRio.Tools.Audio.Processing;

/// <summary>
/// Pitch shift and tempo change as two independent controls.
///
/// They are kept separate, not derived from one another, because a dub producer or a game designer
/// very often wants one without the other: lowering the pitch of a voice line for a different
/// character while keeping its timing against the picture, or speeding a bed up to fit a shorter loop
/// without dropping it a semitone. A single "playback rate" control can do neither.
///
/// The engine is SoundTouch, through the managed SoundTouch.Net port, so no native binary is needed.
/// </summary>
public static class TimeStretch
{
    /// <summary>Safe bounds for the controls, separate so the view never offers values the engine cannot reproduce.</summary>
    public const double MinSemitones = -12;
    public const double MaxSemitones = 12;
    public const double MinTempo = 0.5;
    public const double MaxTempo = 2.0;

    /// <summary>True when neither control has moved, so the caller can pass the source through untouched.</summary>
    public static bool IsNeutral(double semitones, double tempo)
        => Math.Abs(semitones) < 1e-6 && Math.Abs(tempo - 1.0) < 1e-6;

    /// <summary>Block size fed to SoundTouch, which sizes its internal buffers as a multiple of this.</summary>
    private const int InputBlockFrames = 8192;

    /// <summary>
    /// Renders <paramref name="input"/> with pitch and tempo applied.
    ///
    /// SoundTouch is fed in fixed blocks and drained after each one rather than given the whole file.
    /// Handing it an hour at once looks simpler but makes its internal buffers grow to match, and
    /// draining incrementally keeps peak memory proportional to the block size instead of the file
    /// length. The output is capped at the length the tempo change implies.
    /// </summary>
    public static PcmBuffer Apply(PcmBuffer input, double semitones, double tempo)
    {
        // Values outside the limits are clamped silently rather than rejected.
        semitones = Math.Clamp(semitones, MinSemitones, MaxSemitones);
        tempo = Math.Clamp(tempo, MinTempo, MaxTempo);

        // Returns the same instance, not a copy.
        if (IsNeutral(semitones, tempo) || input.Frames == 0)
            return input;

        var channels = input.Channels;
        var processor = new SoundTouchProcessor
        {
            SampleRate = input.SampleRate,
            Channels = channels,
            PitchSemiTones = semitones,
            Tempo = tempo,
        };

        // The result is sized to the length the tempo change implies, and draining stops once it is full.
        var expectedFrames = (int)Math.Round(input.Frames / tempo);
        var output = new float[expectedFrames * channels];
        var written = 0;
        var receive = new float[InputBlockFrames * channels];

        void Drain()
        {
            int read;
            // Stops once the output is full, so any extra frames the processor would yield are
            // discarded; if it yields fewer, the tail stays silent.
            while (written < expectedFrames && (read = processor.ReceiveSamples(receive, receive.Length / channels)) > 0)
            {
                var take = Math.Min(read, expectedFrames - written);
                receive.AsSpan(0, take * channels).CopyTo(output.AsSpan(written * channels));
                written += take;
            }
        }

        for (var start = 0; start < input.Frames; start += InputBlockFrames)
        {
            var frames = Math.Min(InputBlockFrames, input.Frames - start);
            processor.PutSamples(input.Samples.AsSpan(start * channels, frames * channels), frames);
            Drain();
        }

        // Flush pushes out samples still held in the processor's internal buffers after the last
        // block, which would otherwise be lost from the end.
        processor.Flush();
        Drain();

        return new PcmBuffer(output, input.SampleRate, channels);
    }
}
