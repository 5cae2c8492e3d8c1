using NortaRio.Contracts.Audio;
using NortaRio.Tools.Audio.Decoding;
using NortaRio.Tools.Audio.Encoding;

namespace NortaRio.Tools.Audio.Editing;

/// <summary>
/// Turns a <see cref="SoundProject"/> into its wire form and back. Sources kept whole keep
/// their own bytes; one that was trimmed to an occurrence is written again, longer than what
/// is kept by each side's lead so that retargeting to another occurrence still has what it
/// needs. A source kept most of the way is stored whole instead: re-encoding an MP3 a second
/// time is not transparent at this bitrate.
/// </summary>
public static class SoundProjectSerializer
{
    /// <summary>Audio kept around each end of a trim, so retargeting the clip stays possible.</summary>
    public const double HandleSeconds = 2;

    /// <summary>A source this much of which is kept is written whole.</summary>
    private const double KeepWholeShare = 0.7;

    /// <summary>The bitrate a trimmed stereo source is stored at.</summary>
    private const int StoreBitrate = 320;

    public static SoundProjectData ToData(SoundProject project, Mp3EncoderOptions output, byte[] mix)
    {
        SoundProjectData data = new()
        {
            MixFingerprint = SoundProjectData.Fingerprint(mix),
            MasterLevel = project.MasterLevel.ToString(),
            BitrateKbps = output.BitrateKbps,
            Mono = output.Mono
        };
        Dictionary<Guid, double> offsets = [];
        foreach ((SoundSource source, List<SoundClip> clips) in UsedSources(project))
        {
            StorePlan plan = Plan(source, clips);
            byte[] bytes;
            double lead;
            if (plan.KeepWhole)
            {
                bytes = source.Encoded!.Data;
                lead = source.Encoded!.LeadSeconds;
            }
            else
            {
                Mp3EncoderOptions options = StoreOptions(source);
                // Frames before From are stripped; the slice ends at To, so the stored file holds
                // To minus From seconds.
                int stripped = AudioFormat.SecondsToFrames(plan.From);
                int keepFrom = AudioFormat.SecondsToFrames(plan.To);
                bytes = Mp3Encoder.Encode(source.Audio.Slice(stripped, keepFrom - stripped), options);
                // The lead recorded is the new encoder's delay, so loading cuts it off again
                // before clip times are measured.
                lead = Mp3Encoder.DecodedLeadSeconds(options);
            }
            // Whole, the file starts where the source does; kept apart, it starts where the
            // part that was stripped off the front ended.
            offsets[source.Id] = plan.KeepWhole ? 0 : plan.From;
            data.Sources.Add(new SoundSourceData
            {
                Id = source.Id,
                Name = source.Name,
                Data = bytes,
                LeadSeconds = lead
            });
        }
        foreach (SoundTrack track in project.Tracks)
        {
            SoundTrackData trackData = new()
            {
                Name = track.Name,
                GainDb = track.GainDb,
                Muted = track.Muted,
                Solo = track.Solo
            };
            foreach (SoundClip clip in track.Clips)
            {
                if (!offsets.TryGetValue(clip.SourceId, out double offset))
                {
                    // Every clip whose source exists has an offset here, since UsedSources covered
                    // each referenced source.
                    continue; // The clip's source is missing, so there is nothing to play from.
                }
                trackData.Clips.Add(new SoundClipData
                {
                    SourceId = clip.SourceId,
                    Name = clip.Name,
                    Start = clip.Start,
                    SourceIn = clip.SourceIn - offset,
                    SourceOut = clip.SourceOut - offset,
                    GainDb = clip.GainDb,
                    FadeIn = clip.FadeIn,
                    FadeOut = clip.FadeOut,
                    PitchSemitones = clip.PitchSemitones,
                    Tempo = clip.Tempo,
                    Reverse = clip.Reverse
                });
            }
            data.Tracks.Add(trackData);
        }
        return data;
    }

    /// <summary>
    /// Sources trimmed to the part their clips play, plus the handles each end needs. Kept
    /// whole when what they keep is most of the file, so the encoder never stacks two lossy
    /// passes just to drop a little of the front and back.
    /// </summary>
    private static StorePlan Plan(SoundSource source, IReadOnlyList<SoundClip> clips)
    {
        // The window runs from the earliest clip in minus a handle to the latest clip out plus a
        // handle, clamped to the source. For clips spanning 10 s to 14 s of a 60 s source, that is
        // 8 s to 16 s.
        double from = Math.Max(0, clips.Min(c => c.SourceIn) - HandleSeconds);
        double to = Math.Min(source.DurationSeconds, clips.Max(c => c.SourceOut) + HandleSeconds);
        // Only a source with its compressed bytes can be kept whole; a WAV-backed one is always
        // re-encoded. With 60 s, keeping 42 s or more (0.7 of it) writes the file whole.
        bool whole = source.Encoded is not null
            && to - from >= source.DurationSeconds * KeepWholeShare;
        return new StorePlan(whole, from, to);
    }

    /// <summary>One-shots are stored mono whenever their source was: a gunshot need not carry two copies of itself.</summary>
    private static Mp3EncoderOptions StoreOptions(SoundSource source) =>
        source.Peaks.Channels == 1
            ? new Mp3EncoderOptions { BitrateKbps = 160, Mono = true }
            : new Mp3EncoderOptions { BitrateKbps = StoreBitrate, Mono = false };

    private static IEnumerable<(SoundSource Source, List<SoundClip> Clips)> UsedSources(SoundProject project) =>
        project.AllClips.GroupBy(c => c.SourceId)
            .Select(g => (project.SourceOf(g.First())!, g.ToList()))
            .Where(x => x.Item1 != null);

    public static (SoundProject Project, Mp3EncoderOptions Output) FromData(SoundProjectData data)
    {
        SoundProject project = new()
        {
            MasterLevel = Enum.TryParse(data.MasterLevel, out MasterLevel level) ? level : MasterLevel.PreventClipping
        };

        // A source that fails to decode (eg. a codec that's not installed) is dropped together
        // with the clips using it rather than failing to open the project.
        Dictionary<Guid, SoundSource> sources = [];
        foreach (SoundSourceData entry in data.Sources)
        {
            try
            {
                PcmBuffer decoded = AudioImporter.LoadForEditing(entry.Data);
                // The stored lead is removed from the front so saved clip times line up with the
                // decoded audio again.
                int cut = AudioFormat.SecondsToFrames(entry.LeadSeconds);
                PcmBuffer audio = cut > 0 ? decoded.Slice(cut, decoded.Frames - cut) : decoded;
                // The stored bytes and lead travel with the new source, so a later save can write
                // them unchanged when kept whole.
                sources[entry.Id] = project.AddSource(new SoundSource(entry.Name, audio,
                    new EncodedAudio(entry.Data, entry.LeadSeconds)));
            }
            catch (UnsupportedAudioException)
            {
            }
        }

        foreach (SoundTrackData trackData in data.Tracks)
        {
            SoundTrack track = project.AddTrack(trackData.Name);
            track.GainDb = trackData.GainDb;
            track.Muted = trackData.Muted;
            track.Solo = trackData.Solo;

            foreach (SoundClipData clipData in trackData.Clips)
            {
                if (!sources.TryGetValue(clipData.SourceId, out SoundSource? source))
                {
                    continue;
                }
                SoundClip clip = new()
                {
                    SourceId = source.Id,
                    Name = clipData.Name,
                    Start = Math.Max(0, clipData.Start),
                    SourceIn = Math.Clamp(clipData.SourceIn, 0, source.DurationSeconds),
                    SourceOut = Math.Clamp(clipData.SourceOut, 0, source.DurationSeconds),
                    GainDb = clipData.GainDb,
                    FadeIn = clipData.FadeIn,
                    FadeOut = clipData.FadeOut,
                    PitchSemitones = clipData.PitchSemitones,
                    Tempo = clipData.Tempo <= 0 ? 1 : clipData.Tempo,
                    Reverse = clipData.Reverse
                };
                // A clip whose out does not lie after its in after clamping is dropped rather than
                // loaded empty.
                if (clip.SourceLength <= 0)
                {
                    continue;
                }
                clip.ClampFades();
                track.Clips.Add(clip);
            }
        }
        // A project always opens with at least one track.
        if (project.Tracks.Count == 0)
        {
            project.AddTrack();
        }
        Mp3EncoderOptions output = new()
        {
            BitrateKbps = Mp3EncoderOptions.Bitrates.Contains(data.BitrateKbps) ? data.BitrateKbps : 128,
            Mono = data.Mono
        };
        return (project, output);
    }

    /// <summary>
    /// What the saved form will weigh, without encoding anything — the clips' bitrate by
    /// their length. Only the size bar reads this, and it is a hint rather than a promise: a
    /// whole source can be a little larger, and bytes that stand in for a re-encode are part
    /// of the original file's size.
    /// </summary>
    public static long EstimateSize(SoundProject project)
    {
        double bytes = 0;
        foreach ((SoundSource source, List<SoundClip> clips) in UsedSources(project))
        {
            StorePlan plan = Plan(source, clips);
            bytes += plan.KeepWhole
                ? source.Encoded!.Data.Length
                : (plan.To - plan.From) * StoreOptions(source).BitrateKbps * 1000 / 8;
        }
        return (long)bytes;
    }

    private readonly record struct StorePlan(bool KeepWhole, double From, double To);
}
