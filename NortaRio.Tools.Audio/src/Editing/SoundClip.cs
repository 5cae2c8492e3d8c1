namespace NortaRio.Tools.Audio.Editing;

/// <summary>
/// A region of a <see cref="SoundSource"/> placed on a track.
/// </summary>
public sealed class SoundClip
{
    public const double MinDuration = 0.01;

    public Guid Id { get; private set; } = Guid.NewGuid();

    public Guid SourceId { get; set; }

    public string Name { get; set; } = "";

    /// <summary>Where the clip sits on the timeline.</summary>
    public double Start { get; set; }

    public double SourceIn { get; set; }

    public double SourceOut { get; set; }

    public double GainDb { get; set; }

    public double FadeIn { get; set; }

    public double FadeOut { get; set; }

    public double PitchSemitones { get; set; }

    public double Tempo { get; set; } = 1;

    public bool Reverse { get; set; }

    public double SourceLength => SourceOut - SourceIn;

    /// <summary>
    /// Duration is measured on the timeline, so a tempo of 2 plays 4 s of source in 2 s.
    /// </summary>
    public double Duration => SourceLength / Tempo;

    public double End => Start + Duration;

    public static SoundClip For(SoundSource source, double start = 0)
        => new()
        {
            SourceId = source.Id,
            Name = source.Name,
            Start = start,
            SourceIn = 0,
            SourceOut = source.DurationSeconds,
        };

    public SoundClip Clone(bool keepId = true)
    {
        // A shallow copy is enough because every member is a value type or a string.
        var copy = (SoundClip)MemberwiseClone();
        if (!keepId)
            copy.Id = Guid.NewGuid();
        return copy;
    }

    public void ClampFades()
    {
        // Each fade is first limited to the duration; if the two together still overlap, both
        // shrink by the same factor. For example, 0.8 + 0.6 on a 1 s clip scales both by 1/1.4.
        FadeIn = Math.Clamp(FadeIn, 0, Duration);
        FadeOut = Math.Clamp(FadeOut, 0, Duration);

        if (FadeIn + FadeOut > Duration)
        {
            var scale = Duration / (FadeIn + FadeOut);
            FadeIn *= scale;
            FadeOut *= scale;
        }
    }

    /// <summary>
    /// Splits into two joined clips at the given project time, or null when it
    /// falls too close to an edge to split cleanly.
    /// </summary>
    public SoundClip? SplitAt(double time)
    {
        // Both halves keep more than MinDuration of timeline length.
        if (time <= Start + MinDuration || time >= End - MinDuration)
            return null;

        var splitSource = SourcePositionAt(time);
        var right = Clone(keepId: false);

        right.Start = time;
        // The fades at the joint are zeroed so the two halves meet without a dip in level.
        right.FadeIn = 0;

        if (Reverse)
        {
            // Right half plays the earlier source range.
            right.SourceOut = splitSource;
            SourceIn = splitSource;
        }
        else
        {
            right.SourceIn = splitSource;
            SourceOut = splitSource;
        }

        FadeOut = 0;
        ClampFades();
        right.ClampFades();

        return right;
    }

    public double SourcePositionAt(double time)
    {
        // Timeline offset times tempo gives the source offset; with Start 2, Tempo 2 and time 3,
        // that is 2 s into the source.
        var offset = Math.Clamp(time - Start, 0, Duration) * Tempo;
        return Reverse ? SourceOut - offset : SourceIn + offset;
    }
}
