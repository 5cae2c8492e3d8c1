/*
 * Checks the project renderer against small synthetic projects. Each test builds a SoundProject
 * from sources, tracks and clips, changes one clip, track or project setting, renders it, and then
 * reads the output's length, peak or samples at chosen times. Most tests use OneClipProject, which
 * puts one clip at the start of one track and hands that clip back so the test can edit it before
 * rendering. Render mixes the whole project, while RenderClip renders a single clip by itself.
 */
using NortaRio.Tools.Audio.Editing;

namespace NortaRio.Tools.Audio.Tests;

/// <summary>
/// Whether the renderer puts clips down where they belong.
/// </summary>
public class ProjectRendererTests
{
    /// <summary>One source, one clip at the start of one track — the smallest thing to
    /// render and check.</summary>
    private static (SoundProject, SoundTrack, SoundSource) OneClipProject(PcmBuffer audio, out SoundClip clip)
    {
        var project = new SoundProject();
        var source = project.AddSource(new SoundSource("test", audio));
        var track = project.AddTrack();
        // The clip is handed back through out as well as being added to the track, so a test can
        // change its fields before calling the renderer.
        clip = SoundClip.For(source, 0);
        track.Clips.Add(clip);
        return (project, track, source);
    }

    [Fact]
    public void TrimmingPlaysOnlyThePartKept()
    {
        var (project, _, _) = OneClipProject(TestSignals.Constant(0.25f, 2), out var clip);
        clip.SourceIn = 0.5;
        clip.SourceOut = 1.25;

        var output = new ProjectRenderer().Render(project);

        // Trimming from 0.5 s to 1.25 s keeps 0.75 s of the 2 s source. An output of exactly that
        // many frames shows that nothing outside the kept span is rendered.
        Assert.Equal(AudioFormat.SecondsToFrames(0.75), output.Frames);
    }

    [Fact]
    public void ClipsLandWhereTheyArePlaced()
    {
        var (project, _, _) = OneClipProject(TestSignals.Constant(0.25f, 1), out var clip);
        clip.Start = 1.5;

        var output = new ProjectRenderer().Render(project);

        // A 1 s clip starting at 1.5 s ends at 2.5 s. The sample at 1.0 s lies before the clip and
        // must be silent, while the sample at 2.0 s lies inside it.
        Assert.Equal(2.5, output.DurationSeconds, 3);
        Assert.Equal(0f, TestSignals.SampleAt(output, 1.0));
        Assert.Equal(0.25f, TestSignals.SampleAt(output, 2.0), 3);
    }

    [Fact]
    public void OverlappingTracksAddTogether()
    {
        var project = new SoundProject();
        var source = project.AddSource(new SoundSource("a", TestSignals.Constant(0.2f, 1)));
        var a = project.AddTrack();
        var b = project.AddTrack();
        a.Clips.Add(SoundClip.For(source, 0));
        b.Clips.Add(SoundClip.For(source, 0.5));

        var output = new ProjectRenderer().Render(project);

        // Clip a covers 0–1 s and clip b covers 0.5–1.5 s. The three probe times fall in the
        // a-only, overlapping and b-only stretches, where the overlap should read 0.2 + 0.2 = 0.4.
        Assert.Equal(0.2f, TestSignals.SampleAt(output, 0.25), 3);
        Assert.Equal(0.4f, TestSignals.SampleAt(output, 0.75), 3);
        Assert.Equal(0.2f, TestSignals.SampleAt(output, 1.25), 3);
    }

    [Fact]
    public void FadeInRisesFromSilenceToFullVolume()
    {
        var (project, _, _) = OneClipProject(TestSignals.Constant(0.5f, 2), out var clip);
        clip.FadeIn = 1.0;

        var output = new ProjectRenderer().Render(project);

        Assert.Equal(0f, output.Samples[0]);
        var middle = TestSignals.SampleAt(output, 0.5);
        // The wide range accepts any fade curve that is partway up at the midpoint. The check at
        // 1.5 s falls after the 1 s fade has finished.
        Assert.InRange(middle, 0.1f, 0.49f);
        Assert.Equal(0.5f, TestSignals.SampleAt(output, 1.5), 3);
    }

    [Fact]
    public void FadeOutEndsInSilence()
    {
        var (project, _, _) = OneClipProject(TestSignals.Constant(0.5f, 2), out var clip);
        clip.FadeOut = 0.5;

        var output = new ProjectRenderer().Render(project);

        Assert.Equal(0.5f, TestSignals.SampleAt(output, 1.0), 3);
        // The fade covers the last 0.5 s of the 2 s clip, so the sample at 1.0 s is still
        // untouched and the final sample must reach zero.
        Assert.Equal(0f, output.Samples[^1], 3);
    }

    [Fact]
    public void GainIsInDecibels()
    {
        var (project, _, _) = OneClipProject(TestSignals.Constant(0.5f, 1), out var clip);
        // 20·log10(0.5) ≈ −6.0206 dB, so the 0.5 signal should come out at 0.25.
        clip.GainDb = -6.0206; // half amplitude

        var output = new ProjectRenderer().Render(project);

        Assert.Equal(0.25f, TestSignals.SampleAt(output, 0.5), 3);
    }

    [Fact]
    public void MutedTracksAreSilentAndSoloWins()
    {
        var project = new SoundProject();
        var source = project.AddSource(new SoundSource("a", TestSignals.Constant(0.2f, 1)));
        var muted = project.AddTrack();
        muted.Clips.Add(SoundClip.For(source, 0));
        var other = project.AddTrack();
        other.Clips.Add(SoundClip.For(source, 0));

        muted.Muted = true;
        // Both tracks carry the same 0.2 signal, so a result of 0.2 rather than 0.4 means only one
        // track was heard.
        Assert.Equal(0.2f, TestSignals.SampleAt(new ProjectRenderer().Render(project), 0.5), 3);

        muted.Muted = false;
        other.Solo = true;
        // With other soloed, the unmuted track must still drop out for the result to stay at 0.2.
        Assert.Equal(0.2f, TestSignals.SampleAt(new ProjectRenderer().Render(project), 0.5), 3);
    }

    [Fact]
    public void LoudMixesAreTurnedDownInsteadOfClipping()
    {
        var project = new SoundProject();
        var source = project.AddSource(new SoundSource("a", TestSignals.Constant(0.8f, 1)));
        project.AddTrack().Clips.Add(SoundClip.For(source, 0));
        project.AddTrack().Clips.Add(SoundClip.For(source, 0));

        var output = new ProjectRenderer().Render(project);

        Assert.True(output.Peak() <= 1f);
        // Two 0.8 clips sum to 1.6. The peak must land exactly at −1 dB (10^(−1/20) ≈ 0.891), not
        // just somewhere at or below 1.
        Assert.Equal(AudioFormat.DbToGain(-1), output.Peak(), 3);
    }

    [Fact]
    public void NormalizeBringsQuietAudioUp()
    {
        var (project, _, _) = OneClipProject(TestSignals.Constant(0.1f, 1), out _);
        project.MasterLevel = MasterLevel.Normalize;

        var output = new ProjectRenderer().Render(project);

        // The 0.1 signal is raised to the same −1 dB peak that the loud mix was lowered to.
        Assert.Equal(AudioFormat.DbToGain(-1), output.Peak(), 3);
    }

    [Fact]
    public void ReverseFlipsTheClip()
    {
        // A ramp from silence to full volume: reversed, it falls instead of rising.
        const int frames = 44100;
        var samples = new float[frames * 2];
        // The buffer is interleaved stereo, so frame i fills indices 2i and 2i + 1, and both
        // channels hold the same ramp value i / frames.
        for (var i = 0; i < frames; i++) samples[i * 2] = samples[i * 2 + 1] = i / (float)frames;

        var (project, _, _) = OneClipProject(new PcmBuffer(samples, 44100, 2), out var clip);
        clip.Reverse = true;
        project.MasterLevel = MasterLevel.None; // leave the volume where the signal has it

        var output = new ProjectRenderer().Render(project);

        // Unreversed, the first sample would be 0 and the last would be near 1. Reversed, the
        // order flips.
        Assert.True(output.Samples[0] > output.Samples[^1]);
    }

    [Fact]
    public void TempoChangesTheLength()
    {
        var (project, _, _) = OneClipProject(TestSignals.Sine(440, 2.0), out var clip);
        clip.Tempo = 2.0;

        var output = new ProjectRenderer().Render(project);

        // At tempo 2, a 2 s source plays in 1 s.
        Assert.Equal(1.0, output.DurationSeconds, 2);
    }

    [Fact]
    public void PitchUpAnOctaveDoublesTheFrequencyAndKeepsTheLength()
    {
        var (project, _, _) = OneClipProject(TestSignals.Sine(440, 2.0), out var clip);
        clip.PitchSemitones = 12;

        var output = new ProjectRenderer().Render(project);

        Assert.Equal(2.0, output.DurationSeconds, 2);
        // Twelve semitones is a frequency ratio of 2, so 440 Hz should become about 880 Hz. The
        // band allows for error in the measurement, and the length stays at 2 s, unlike a tempo
        // change.
        Assert.InRange(TestSignals.Frequency(output, 0.1), 860, 900);
    }

    [Fact]
    public void RenderingAClipOnItsOwnIgnoresWhereItSits()
    {
        var (project, _, _) = OneClipProject(TestSignals.Constant(0.25f, 1), out var clip);
        clip.Start = 3.0;

        var output = new ProjectRenderer().RenderClip(project, clip);

        // The clip sits at 3 s in the project, yet the output is just its 1 s of audio with no
        // lead-in silence.
        Assert.Equal(1.0, output.DurationSeconds, 3);
    }
}
