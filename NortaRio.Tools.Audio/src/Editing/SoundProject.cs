namespace NortaRio.Tools.Audio.Editing;

/// <summary>
/// The editable audio description: a set of tracks whose clips reference sources that are
/// stored once however often they are tweaked. This is what the editor works on and what a
/// project file serializes; it never holds the result of a render. Tracks own clips, but a
/// clip is located by id within a track rather than by object reference, so undo snapshots
/// (and serialization) copy correctly without identity fix-ups.
/// </summary>
public sealed class SoundProject
{
    public List<SoundTrack> Tracks { get; private set; } = new();

    /// <summary>Sources by id; several clips can play the same one.</summary>
    public Dictionary<Guid, SoundSource> Sources { get; private set; } = new();

    public MasterLevel MasterLevel { get; set; }

    /// <summary>
    /// An empty project, or one whose tracks hold no clips, lasts 0 seconds.
    /// </summary>
    public double Duration =>
        Tracks.Count == 0 ? 0 : Tracks.Max(t => t.End);

    /// <summary>Every clip on every track.</summary>
    public IEnumerable<SoundClip> AllClips =>
        Tracks.SelectMany(t => t.Clips);

    public SoundSource AddSource(SoundSource source)
    {
        // Adding a source with an id already present replaces the earlier one rather than keeping
        // both.
        Sources[source.Id] = source;
        return source;
    }

    public SoundTrack AddTrack(string? name = null)
    {
        // The default name counts existing tracks, so deleting one can leave two tracks with the
        // same name.
        SoundTrack track = new() { Name = name ?? $"Track {Tracks.Count + 1}" };
        Tracks.Add(track);
        return track;
    }

    public SoundSource? SourceOf(SoundClip clip) =>
        Sources.GetValueOrDefault(clip.SourceId);

    /// <summary>The track a clip sits on, compared by reference.</summary>
    public SoundTrack? TrackOf(SoundClip clip) =>
        Tracks.FirstOrDefault(t => t.Clips.Contains(clip));

    public SoundClip? FindClip(Guid id) =>
        AllClips.FirstOrDefault(c => c.Id == id);

    public SoundProject Clone()
    {
        // MemberwiseClone copies MasterLevel; the tracks and the dictionary are then replaced so
        // edits to the copy never reach this project. Source objects themselves stay shared.
        SoundProject copy = (SoundProject)MemberwiseClone();
        copy.Tracks = Tracks.Select(t => t.Clone()).ToList();
        copy.Sources = new Dictionary<Guid, SoundSource>(Sources);
        return copy;
    }

    /// <summary>
    /// Drops sources no clip references. The library behind a save is every source that
    /// still has a clip, which is what makes deleting a clip reclaim what it wrote to a non-
    /// destructive save.
    /// </summary>
    public void DropUnusedSources()
    {
        // A source is kept if at least one clip on any track still names its id; with no clips at
        // all, every source is dropped.
        HashSet<Guid> used = AllClips.Select(c => c.SourceId).ToHashSet();
        // The keys are copied with ToList first because removing from a dictionary while
        // enumerating it throws.
        foreach (Guid id in Sources.Keys.Where(id => !used.Contains(id)).ToList())
        {
            Sources.Remove(id);
        }
    }
}
