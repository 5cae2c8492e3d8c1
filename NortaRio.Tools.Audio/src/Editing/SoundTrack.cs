namespace NortaRio.Tools.Audio.Editing;

public sealed class SoundTrack
{
    /// <summary>Copied by undo snapshots; nothing keys on it.</summary>
    public Guid Id { get; private set; } = Guid.NewGuid();

    public string Name { get; set; } = "Track";

    public List<SoundClip> Clips { get; private set; } = new();

    public double GainDb { get; set; }

    /// <summary>Skipped without the clips changing: toggling mute should not disturb the tracks.</summary>
    public bool Muted { get; set; }

    /// <summary>While any track has it, only those play.</summary>
    public bool Solo { get; set; }

    /// <summary>
    /// A track with no clips ends at 0.
    /// </summary>
    public double End => Clips.Count == 0 ? 0 : Clips.Max(c => c.End);

    public SoundTrack Clone()
    {
        SoundTrack copy = (SoundTrack)MemberwiseClone();
        // Clips are cloned with true so the copy owns its own clip objects; TrackOf compares by
        // reference.
        copy.Clips = Clips.Select(c => c.Clone(true)).ToList();
        return copy;
    }
}
