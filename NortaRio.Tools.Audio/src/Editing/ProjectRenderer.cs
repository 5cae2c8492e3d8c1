/*
 * Renders a project by walking its audible tracks and clips, turning each clip's source range into
 * processed audio (slice, optional reverse, then pitch and tempo stretch) and adding it into one
 * interleaved float buffer with clip and track gain and sine fades. Processed audio is cached
 * under a key holding only the fields that change processing, and each Render evicts entries its
 * clips no longer produce. Render finishes by scaling the whole mix by its peak. RenderClip uses
 * the same steps for one clip placed at time zero, without the cache or the master stage.
 */
using System.Collections.Concurrent;
using NortaRio.Tools.Audio.Processing;

namespace NortaRio.Tools.Audio.Editing;

/// <summary>
/// Mixes a project down to a 44.1 kHz stereo buffer.
///
/// Reversing and tempo change are pre-computed on their own and cached, so
/// dragging a clip re-runs the fast envelope mix but not the resampling.
/// </summary>
public sealed class ProjectRenderer
{
    /// <summary>Headroom <see cref="MasterLevel.Normalize"/> leaves below full scale.</summary>
    public const double NormalizeCeilingDb = -1.0;

    /// <summary>
    /// Shared across Render calls; an entry lives until a Render completes without any clip
    /// producing its key.
    /// </summary>
    private readonly ConcurrentDictionary<ProcessedKey, PcmBuffer> _processed = new();

    public PcmBuffer Render(SoundProject project, CancellationToken cancel = default)
    {
        // Frames for the whole project length; the mix is interleaved, so it holds frames ×
        // Channels floats, all zero until clips add into it.
        var duration = AudioFormat.SecondsToFrames(project.Duration);
        var mix = new float[duration * AudioFormat.Channels];

        var anySolo = project.Tracks.Any(t => t.Solo);
        var used = new HashSet<ProcessedKey>();

        foreach (var track in project.Tracks)
        {
            // Mute wins over solo: a muted soloed track is skipped, and once any track is soloed
            // every non-soloed track is silent.
            if (track.Muted || (anySolo && !track.Solo)) continue;

            var trackGain = AudioFormat.DbToGain(track.GainDb);

            foreach (var clip in track.Clips)
            {
                cancel.ThrowIfCancellationRequested();

                var source = project.SourceOf(clip);
                // Clips whose source can't be found, or whose in point isn't before the out point,
                // add nothing and don't keep a cache entry alive.
                if (source is null || clip.SourceLength <= 0) continue;

                var key = KeyFor(clip);
                used.Add(key);

                // Start, gain and fades aren't in the key, so moving or refading a clip reuses the
                // processed audio.
                var processed = _processed.GetOrAdd(key, _ => Process(source, clip));
                MixClip(mix, processed, clip, trackGain);
            }
        }

        // Runs after the loop, so a clip skipped by mute or solo also frees its entry and is
        // processed again once it plays.
        foreach (var key in _processed.Keys.Where(k => !used.Contains(k)))
            _processed.TryRemove(key, out _);

        ApplyMaster(mix, project.MasterLevel);
        return new PcmBuffer(mix, AudioFormat.SampleRate, AudioFormat.Channels);
    }

    /// <summary>Renders one clip exactly as it plays in the timeline.</summary>
    public PcmBuffer RenderClip(SoundProject project, SoundClip clip)
    {
        var source = project.SourceOf(clip)
                     ?? throw new ArgumentException("The clip's sound is missing", nameof(clip));

        var isolated = clip.Clone();
        isolated.Start = 0;

        // Processed directly rather than through the cache, so rendering a single clip leaves the
        // cache untouched.
        var processed = Process(source, clip);
        var mix = new float[AudioFormat.SecondsToFrames(isolated.Duration) * AudioFormat.Channels];
        MixClip(mix, processed, isolated, 1);

        return new PcmBuffer(mix, AudioFormat.SampleRate, AudioFormat.Channels);
    }

    private static ProcessedKey KeyFor(SoundClip clip)
        => new(clip.SourceId, clip.SourceIn, clip.SourceOut, clip.Reverse, clip.PitchSemitones, clip.Tempo);

    private static PcmBuffer Process(SoundSource source, SoundClip clip)
    {
        int from = AudioFormat.SecondsToFrames(clip.SourceIn);
        int count = AudioFormat.SecondsToFrames(clip.SourceOut) - from;

        var audio = source.Audio.Slice(from, count);

        if (clip.Reverse)
            audio = Reversed(audio);

        return TimeStretch.Apply(audio, clip.PitchSemitones, clip.Tempo);
    }

    private static PcmBuffer Reversed(PcmBuffer audio)
    {
        var channels = audio.Channels;
        var frames = audio.Frames;
        var samples = new float[audio.Samples.Length];

        // Reverses frame order while keeping each frame's channel order: with 3 stereo frames,
        // output frame 0 is input frame 2.
        for (var i = 0; i < frames; i++)
            Array.Copy(audio.Samples, (frames - 1 - i) * channels, samples, i * channels, channels);

        return new PcmBuffer(samples, audio.SampleRate, channels);
    }

    private static void MixClip(float[] mix, PcmBuffer audio, SoundClip clip, double trackGain)
    {
        var gain = (float)(AudioFormat.DbToGain(clip.GainDb) * trackGain);
        var startFrame = AudioFormat.SecondsToFrames(clip.Start);
        // Plays no more than the clip's timeline length, even when stretching returned more
        // frames.
        var frames = Math.Min(audio.Frames, AudioFormat.SecondsToFrames(clip.Duration));

        var fadeIn = AudioFormat.SecondsToFrames(clip.FadeIn);
        var fadeOut = AudioFormat.SecondsToFrames(clip.FadeOut);

        var mixFrames = mix.Length / 2;

        for (var i = 0; i < frames; i++)
        {
            var dst = startFrame + i;
            // Frames before time zero are skipped and frames past the mix end stop the loop, so a
            // clip hanging off either edge is cut rather than written outside the array.
            if (dst < 0) continue;
            if (dst >= mixFrames) break;

            // The envelope uses i, the position inside the clip, so fades stay on the clip's own
            // edges even when its head is cut at time zero.
            var envelope = gain * Envelope(i, frames, fadeIn, fadeOut);

            for (var c = 0; c < 2; c++)
                mix[dst * 2 + c] += audio.Samples[i * 2 + c] * envelope;
        }
    }

    /// <summary>
    /// Quarter-sine fades that multiply where they overlap. With a 4-frame fade in, frames 0, 2 and
    /// 4 get 0, about 0.707 and 1; the fade out mirrors this on remaining, so the last frame
    /// (remaining 0) is silent.
    /// </summary>
    internal static float Envelope(int frame, int totalFrames, int fadeInFrames, int fadeOutFrames)
    {
        double value = 1.0;

        if (fadeInFrames > 0 && frame < fadeInFrames)
            value *= Math.Sin(Math.PI / 2 * frame / fadeInFrames);

        var remaining = totalFrames - 1 - frame;
        if (fadeOutFrames > 0 && remaining < fadeOutFrames)
            value *= Math.Sin(Math.PI / 2 * Math.Max(0, remaining) / fadeOutFrames);

        return (float)value;
    }

    private static void ApplyMaster(float[] mix, MasterLevel mode)
    {
        float peak = 0;
        foreach (var sample in mix)
            peak = Math.Max(peak, Math.Abs(sample));

        // A silent mix returns unchanged, which also keeps the divisions below away from zero.
        if (peak <= 0)
            return;

        var ceiling = (float)AudioFormat.DbToGain(NormalizeCeilingDb);
        // Normalize scales the mix up or down until its peak reaches the ceiling; None leaves it;
        // any other mode only turns it down when the peak is above the ceiling.
        float scale = mode switch
        {
            MasterLevel.Normalize => ceiling / peak,
            MasterLevel.None => 1f,
            _ => peak > ceiling ? ceiling / peak : 1f,
        };

        // If the peak is twice the ceiling, Normalize and the default mode both give 0.5; a scale
        // within 1e-6 of one skips the pass entirely.
        if (Math.Abs(scale - 1) < 1e-6)
            return;

        for (var i = 0; i < mix.Length; i++)
            mix[i] *= scale;
    }

    /// <summary>
    /// Equal keys mean identical processed audio, so the record's value equality is what lets cache
    /// lookups hit.
    /// </summary>
    private readonly record struct ProcessedKey(
        Guid SourceId,
        double SourceIn,
        double SourceOut,
        bool Reverse,
        double Semitones,
        double Tempo);
}
