/*
 * Tests that SoundProjectSerializer turns a SoundProject into save data and back without losing
 * settings or changing the rendered mix. They also check that uncompressed sources are cut down to
 * the part clips use, that compressed source bytes pass through as the same array, and that the
 * mix fingerprint and size estimate behave. The remaining tests push the data through
 * SaveFileHandler and Json.NET to check that recordings with and without a project load both ways.
 * Tests that need the MP3 encoder return early, and so pass, when it is unavailable. TestSignals
 * builds and measures the synthetic PCM used here and by WaveformPeaksTests.
 */
using NortaRio.Contracts.Audio;
using NortaRio.SaveFiles;
using NortaRio.SaveFiles.V1;
using NortaRio.Tools.Audio.Editing;
using NortaRio.Tools.Audio.Encoding;
using Newtonsoft.Json;
using Xunit;

namespace NortaRio.Tools.Audio.Tests;

public class SoundProjectSerializerTests
{
    /// <summary>
    /// Shared encoder settings for tests where the output format doesn't matter; only the 128 kbps
    /// bitrate is set.
    /// </summary>
    private static readonly Mp3EncoderOptions Output = new() { BitrateKbps = 128 };

    /// <summary>
    /// Builds stereo silence lasting `seconds`, tagged 44100 Hz, with one 0.9 sample on both
    /// channels at `clickAt`. The sample index is the frame index times 2, so that frame's left and
    /// right values are both set.
    /// </summary>
    private static PcmBuffer Click(double seconds, double clickAt)
    {
        var frames = AudioFormat.SecondsToFrames(seconds);
        var samples = new float[frames * 2];
        var at = AudioFormat.SecondsToFrames(clickAt) * 2;
        samples[at] = samples[at + 1] = 0.9f;
        return new PcmBuffer(samples, 44100, 2);
    }

    /// <summary>
    /// Scans channel 0 only, since it indexes frame * Channels, and returns the peak's time in
    /// seconds. The strict &gt; keeps the earliest of equal peaks, and an empty buffer gives 0.
    /// </summary>
    private static double LoudestAt(PcmBuffer pcm)
    {
        var peakFrame = 0;
        for (var frame = 1; frame < pcm.Frames; frame++)
            if (Math.Abs(pcm.Samples[frame * pcm.Channels]) > Math.Abs(pcm.Samples[peakFrame * pcm.Channels]))
                peakFrame = frame;
        return peakFrame / (double)pcm.SampleRate;
    }

    [Fact]
    public void EverySettingSurvivesTheTrip()
    {
        var project = new SoundProject { MasterLevel = MasterLevel.PreventClipping };
        var source = project.AddSource(new SoundSource("tone", TestSignals.Sine(440, 3)));
        var track = project.AddTrack("Screams");
        track.GainDb = -2;
        track.Muted = true;
        track.Clips.Add(new SoundClip
        {
            SourceId = source.Id,
            Name = "scream",
            Start = 1.25,
            SourceIn = 0.5,
            SourceOut = 2.5,
            GainDb = -3,
            FadeIn = 0.2,
            FadeOut = 0.4,
            PitchSemitones = 5,
            Tempo = 1.25,
            Reverse = true
        });

        // The decoded options must come back as 96 kbps mono, so the test uses values that differ
        // from the shared Output.
        var data = SoundProjectSerializer.ToData(project, new Mp3EncoderOptions { BitrateKbps = 96, Mono = true }, [1, 2, 3]);
        var (restored, options) = SoundProjectSerializer.FromData(data);

        Assert.Equal(MasterLevel.PreventClipping, restored.MasterLevel);
        Assert.Equal(96, options.BitrateKbps);
        Assert.True(options.Mono);
        var restoredTrack = Assert.Single(restored.Tracks);
        Assert.Equal("Screams", restoredTrack.Name);
        Assert.Equal(-2, restoredTrack.GainDb);
        Assert.True(restoredTrack.Muted);
        var restoredClip = Assert.Single(restoredTrack.Clips);
        Assert.Equal("scream", restoredClip.Name);
        Assert.Equal(1.25, restoredClip.Start, 6);
        // SourceLength is checked instead of SourceIn and SourceOut because saving may rewrite the
        // in point against a trimmed source (see WavIsCutDownToWhatsUsed). 2.5 − 0.5 = 2.0 s must
        // survive, to two decimal places.
        Assert.Equal(2.0, restoredClip.SourceLength, 2);
        Assert.Equal(-3, restoredClip.GainDb);
        Assert.Equal(0.2, restoredClip.FadeIn, 6);
        Assert.Equal(0.4, restoredClip.FadeOut, 6);
        Assert.Equal(5, restoredClip.PitchSemitones);
        Assert.Equal(1.25, restoredClip.Tempo);
        Assert.True(restoredClip.Reverse);
    }

    [Fact]
    public void ReopenedProjectsMixTheSame()
    {
        if (!Mp3Encoder.IsAvailable) return;
        var project = new SoundProject();
        // The click sits at 1.5 s in the source and the clip plays source 1.0–2.0 s from 0.25 s,
        // so the mix peaks at 0.25 + (1.5 − 1.0) = 0.75 s.
        var source = project.AddSource(new SoundSource("click", Click(4, 1.5)));
        project.AddTrack().Clips.Add(new SoundClip
        { SourceId = source.Id, Start = 0.25, SourceIn = 1.0, SourceOut = 2.0 });

        var original = new ProjectRenderer().Render(project);
        var data = SoundProjectSerializer.ToData(project, Output, [1]);
        var restored = new ProjectRenderer().Render(SoundProjectSerializer.FromData(data).Project);

        Assert.Equal(original.DurationSeconds, restored.DurationSeconds, 3);
        Assert.Equal(0.75, LoudestAt(original), 3);
        // Looser than the original's tolerance because the restored source came back from MP3
        // encoding, which can move the peak by a few milliseconds.
        Assert.Equal(0.75, LoudestAt(restored), 2);
    }

    [Fact]
    public void WavIsCutDownToWhatsUsed()
    {
        if (!Mp3Encoder.IsAvailable) return;
        var project = new SoundProject();
        var source = project.AddSource(new SoundSource("song", TestSignals.Sine(220, 300)));
        // A 300 s source of which the clip uses only 100–101 s.
        project.AddTrack().Clips.Add(new SoundClip { SourceId = source.Id, SourceIn = 100, SourceOut = 101 });

        var data = SoundProjectSerializer.ToData(project, Output, [1]);
        // The stored source must be 50–150 kB, far below what all 300 s would take at 128 kbps, so
        // only a window around the used second is kept.
        Assert.InRange(Assert.Single(data.Sources).Data.Length, 50_000, 150_000);
        // An in point of 2.0 means the kept window starts about 2 s before the clip's original in
        // point of 100 s.
        Assert.Equal(2.0, data.Tracks[0].Clips[0].SourceIn, 2);
    }

    [Fact]
    public void CompressedSourcesAreKeptExactly()
    {
        if (!Mp3Encoder.IsAvailable) return;
        var encoded = Mp3Encoder.Encode(TestSignals.Sine(440, 2));
        var project = new SoundProject();
        var source = project.AddSource(SoundSource.FromFile("imported", encoded));
        project.AddTrack().Clips.Add(SoundClip.For(source, 0));

        var data = SoundProjectSerializer.ToData(project, Output, [1]);
        // Assert.Same requires the imported bytes to be stored as the very same array instance,
        // not re-encoded or copied.
        Assert.Same(encoded, Assert.Single(data.Sources).Data);

        var restored = SoundProjectSerializer.FromData(data).Project;
        // Opening and saving again must still hand back the original array.
        Assert.Same(encoded, Assert.Single(SoundProjectSerializer.ToData(restored, Output, [1]).Sources).Data);
    }

    [Fact]
    public void TheFingerprintTiesAProjectToItsMix()
    {
        var mix = new byte[] { 1, 2, 3, 4 };
        var data = new SoundProjectData { MixFingerprint = SoundProjectData.Fingerprint(mix) };

        // Only the exact bytes match: one changed byte or null must not.
        Assert.True(data.Describes(mix));
        Assert.False(data.Describes([1, 2, 3, 5]));
        Assert.False(data.Describes(null));
    }

    [Fact]
    public void TheEstimateIsInTheRightBallpark()
    {
        if (!Mp3Encoder.IsAvailable) return;
        var project = new SoundProject();
        var source = project.AddSource(new SoundSource("tone", TestSignals.Sine(440, 10)));
        project.AddTrack().Clips.Add(SoundClip.For(source, 0));

        // EstimateSize takes no encoder options, so it is compared against encoding with the 128
        // kbps Output. The check allows 30% either way.
        var estimate = SoundProjectSerializer.EstimateSize(project);
        var actual = Assert.Single(SoundProjectSerializer.ToData(project, Output, [1]).Sources).Data.Length;

        Assert.InRange((double)estimate, actual * 0.7, actual * 1.3);
    }

    [Fact]
    public void ProjectsGoThroughSaveFiles()
    {
        // One device with two recordings: the first carries a project and the second has none, to
        // check that both forms come back.
        var save = new SaveFileV1
        {
            Program = new ProgramDataV1
            {
                Devices =
                [
                    new DeviceDataV1
                    {
                        Recordings =
                        [
                            new RecordingDataV1
                            {
                                KnownRecordingId = 1,
                                SoundProject = new SoundProjectData
                                {
                                    MixFingerprint = "ABC",
                                    Sources = [new SoundSourceData { Name = "s", Data = [9, 8, 7], LeadSeconds = 0.025 }],
                                    Tracks = [new SoundTrackData { Name = "t", Clips = [new SoundClipData { Start = 1.5 }] }]
                                }
                            },
                            new RecordingDataV1 { KnownRecordingId = 2 }
                        ]
                    }
                ]
            }
        };
        // A Guid in the name keeps parallel runs from sharing a file. The finally block deletes it
        // even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"abyss-test-{Guid.NewGuid():N}.abs");
        try
        {
            File.WriteAllBytes(path, SaveFileHandler.GetBytes(save));
            var loaded = SaveFileHandler.LoadFrom(path);

            var recordings = loaded.Program.Devices[0].Recordings;
            var project = recordings[0].SoundProject;
            Assert.Equal("ABC", project.MixFingerprint);
            Assert.Equal([9, 8, 7], project.Sources[0].Data);
            Assert.Equal(0.025, project.Sources[0].LeadSeconds);
            Assert.Equal(1.5, project.Tracks[0].Clips[0].Start);
            // A recording saved without a project must load with null, not an empty project.
            Assert.Null(recordings[1].SoundProject);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void OlderSaveFilesStillLoad()
    {
        // No SoundProject member, which is how every version before this one wrote recordings.
        const string json = """{"KnownRecordingId":1,"FinalFrame":120,"AudioFileData":["AQID"]}""";
        var recording = JsonConvert.DeserializeObject<RecordingDataV1>(json)!;

        Assert.Null(recording.SoundProject);
        // Json.NET reads byte[] members from base64 strings, so the old AudioFileData still loads
        // as bytes.
        Assert.Equal([1, 2, 3], recording.AudioFileData[0]);
    }

    // What a build from before the project existed writes: recordings with no SoundProject member
    private sealed class RecordingBeforeProjects
    {
        public int KnownRecordingId { get; set; }
        public List<byte[]> AudioFileData { get; set; } = new();
    }

    [Fact]
    public void OlderVersionsIgnoreTheProject()
    {
        // A newer build's recording carries the new member, which an older build's copy of the type doesn't have
        var recording = new RecordingDataV1
        {
            KnownRecordingId = 3,
            AudioFileData = [[5, 6]],
            SoundProject = new SoundProjectData { MixFingerprint = "X" }
        };
        var json = JsonConvert.SerializeObject(recording);

        // Json.NET ignores JSON members the target type lacks by default, so the SoundProject
        // member is dropped without an error.
        var olderBuild = JsonConvert.DeserializeObject<RecordingBeforeProjects>(json)!;

        Assert.Equal(3, olderBuild.KnownRecordingId);
        Assert.Equal([5, 6], olderBuild.AudioFileData[0]);
    }
}

internal static class TestSignals
{
    /// <summary>
    /// Writes the same value to every channel of a frame, so the channels are identical. For
    /// example, Sine(440, 1.0) gives 44100 frames, or 88200 samples in stereo.
    /// </summary>
    public static PcmBuffer Sine(double frequency, double seconds, int sampleRate = 44100, int channels = 2, float amplitude = 0.5f)
    {
        var frames = (int)Math.Round(seconds * sampleRate);
        var samples = new float[frames * channels];
        for (var frame = 0; frame < frames; frame++)
        {
            var value = (float)(amplitude * Math.Sin(2 * Math.PI * frequency * frame / sampleRate));
            for (var channel = 0; channel < channels; channel++)
                samples[frame * channels + channel] = value;
        }
        return new PcmBuffer(samples, sampleRate, channels);
    }

    /// <summary>
    /// Fills every sample of every channel with `value`, tagged 44100 Hz.
    /// </summary>
    public static PcmBuffer Constant(float value, double seconds, int channels = 2)
    {
        var frames = AudioFormat.SecondsToFrames(seconds);
        return new PcmBuffer([.. Enumerable.Repeat(value, frames * channels)], 44100, channels);
    }

    /// <summary>Estimates a tone's frequency from its rising zero crossings.</summary>
    public static double Frequency(PcmBuffer pcm, double skipSeconds = 0.1)
    {
        // Skips `skipSeconds` at both ends so edge effects don't count. If the skip exceeds half
        // the buffer, the loop doesn't run and the result is 0.
        var start = (int)(skipSeconds * pcm.SampleRate);
        var end = pcm.Frames - start;
        var crossings = 0;
        var first = -1;
        var last = -1;
        for (var frame = start + 1; frame < end; frame++)
        {
            var previous = pcm.Samples[(frame - 1) * pcm.Channels];
            var current = pcm.Samples[frame * pcm.Channels];
            // Only channel 0 is read. A crossing is a step from below zero to zero or above.
            if (previous < 0 && current >= 0)
            {
                if (first < 0) first = frame;
                last = frame;
                crossings++;
            }
        }
        // There are crossings − 1 whole cycles between the first and last crossing. For example,
        // crossings at frames 100, 200 and 300 at 44100 Hz give 2 × 44100 / 200 = 441 Hz. With
        // fewer than two crossings the result is 0.
        return crossings >= 2 ? (crossings - 1) * (double)pcm.SampleRate / (last - first) : 0;
    }

    /// <summary>
    /// Returns the sample at the frame for `seconds` on the given channel, with no bounds check.
    /// </summary>
    public static float SampleAt(PcmBuffer pcm, double seconds, int channel = 0) =>
        pcm.Samples[AudioFormat.SecondsToFrames(seconds) * pcm.Channels + channel];
}
