using NortaRio.Tools.Audio.Editing;

namespace NortaRio.Tools.Audio.Tests;

/// <summary>
/// The clip as an object the editor shuffles about: where it sits, how it is cut, whether
/// it splits. Everything here is about ranges on the timeline.
/// </summary>
public class SoundClipTests
{
    /// <summary>A clip over the first four seconds of a source, starting at one second.</summary>
    private static SoundClip Clip(double start = 1.0, double sourceIn = 0, double sourceOut = 4,
        double tempo = 1, bool reverse = false) => new()
    {
        Start = start,
        SourceIn = sourceIn,
        SourceOut = sourceOut,
        Tempo = tempo,
        Reverse = reverse,
    };

    [Fact]
    public void DurationAccountsForTempo()
    {
        // Duration is source length divided by tempo: 4 / 2 = 2 and 4 / 0.5 = 8.
        Assert.Equal(2.0, Clip(sourceOut: 4, tempo: 2).Duration, 6);
        Assert.Equal(8.0, Clip(sourceOut: 4, tempo: 0.5).Duration, 6);
    }

    [Fact]
    public void SplittingKeepsBothHalvesPlayingTheSameAudio()
    {
        var clip = Clip(sourceIn: 0.5, sourceOut: 4.5); // four seconds of source
        // The cut is in timeline seconds: 2.0 - Start 1.0 = 1 s into the clip, so source 0.5 + 1 =
        // 1.5.
        var tail = clip.SplitAt(2.0); // one second before the cut, three after
        Assert.NotNull(tail);

        Assert.Equal(1.0, clip.Start);
        Assert.Equal(0.5, clip.SourceIn, 6);
        Assert.Equal(1.5, clip.SourceOut, 6);

        Assert.Equal(2.0, tail!.Start);
        Assert.Equal(1.5, tail.SourceIn, 6);
        Assert.Equal(4.5, tail.SourceOut, 6);

        // The tail gets its own Id, so both halves can sit in a track at once.
        Assert.NotEqual(clip.Id, tail.Id);
    }

    [Fact]
    public void SplittingAReversedClipTakesFromTheOtherEndOfTheSource()
    {
        var clip = Clip(start: 0, sourceIn: 0, sourceOut: 4, reverse: true);
        var tail = clip.SplitAt(1.0);

        // Played backwards, the first second of the clip is the last second of its source.
        Assert.Equal(3.0, clip.SourceIn, 6);
        // The head keeps source 3 to 4 s; playing backwards from 4 covers the first timeline
        // second.
        Assert.Equal(4.0, clip.SourceOut, 6);
        // The tail keeps what is left, source 0 to 3 s, still played backwards.
        Assert.Equal(0.0, tail!.SourceIn, 6);
        Assert.Equal(3.0, tail.SourceOut, 6);
    }

    [Fact]
    public void SplittingOutsideTheClipDoesNothing()
    {
        var clip = Clip(start: 1.0);
        // 0.5 is before Start 1.0 and 10 is past the end at 5.0, so no split is made and null is
        // returned.
        Assert.Null(clip.SplitAt(0.5));
        Assert.Null(clip.SplitAt(10));
    }

    [Fact]
    public void FadesAreKeptInsideTheClip()
    {
        var clip = Clip(start: 0, sourceOut: 2);
        clip.FadeIn = 3;
        clip.FadeOut = 1;
        clip.ClampFades();
        // Both fades must fit within the 2 s clip together; the small margin allows for
        // floating-point rounding.
        Assert.True(clip.FadeIn + clip.FadeOut <= clip.Duration + 1e-9);
    }

    [Fact]
    public void ProjectSnapshotsDoNotShareClips()
    {
        var project = new SoundProject();
        var source = project.AddSource(new SoundSource("a", TestSignals.Constant(0.1f, 1)));
        var clip = SoundClip.For(source, 0);
        project.AddTrack().Clips.Add(clip);

        var copy = project.Clone();
        // Clone copies the clips, so moving the original leaves the copy's clip at 0.
        clip.Start = 5; // editing the live one must not reach the copy

        Assert.Equal(0.0, copy.Tracks[0].Clips[0].Start);
        // Sources are shared by reference between project and copy, not duplicated.
        Assert.Same(source, copy.Sources[source.Id]); // sources, on the other hand, are shared
    }
}
