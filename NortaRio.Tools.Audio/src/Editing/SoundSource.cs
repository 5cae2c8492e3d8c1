using NortaRio.Tools.Audio.Decoding;
using NortaRio.Tools.Audio.Waveform;

namespace NortaRio.Tools.Audio.Editing;

/// <summary>
/// A decoded sound that clips reference instead of owning their audio — most sounds are used
/// more than once, and every clip plays at least one. The compressed bytes travel along when
/// the source came from one: saving a project writes those back out untouched rather than
/// decoding and encoding the same song again, which is slow and lossy by the length of it.
/// </summary>
public sealed class SoundSource
{
    /// <summary>
    /// Each new source gets a fresh id, so loading the same file twice yields two separate sources.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string Name { get; }

    /// <summary>Always at 44.1 kHz and stereo.</summary>
    public PcmBuffer Audio { get; }

    public WaveformPeaks Peaks { get; }

    /// <summary>
    /// The compressed bytes the source was decoded from. Null for a source that came from a
    /// WAV: its samples are the original.
    /// </summary>
    public EncodedAudio? Encoded { get; }

    public double DurationSeconds => Audio.DurationSeconds;

    public SoundSource(string name, PcmBuffer audio, EncodedAudio? encoded = null)
    {
        // Audio is converted only when needed, so Audio always ends up at 44.1 kHz stereo.
        if (audio.SampleRate != AudioFormat.SampleRate || audio.Channels != AudioFormat.Channels)
        {
            audio = AudioImporter.ToEditingFormat(audio);
        }
        Name = name;
        Audio = audio;
        Encoded = encoded;
        // Peaks are taken from the converted audio, so they always report two channels.
        Peaks = WaveformPeaks.From(audio);
    }

    public static SoundSource FromFile(string name, byte[] data)
    {
        PcmBuffer decoded = AudioImporter.LoadForEditing(data);
        return new SoundSource(name, decoded,
            AudioImporter.IsCompressed(data) ? new EncodedAudio(data, LeadSeconds: 0) : null);
    }
}

/// <summary>
/// The bytes a file came from and how far into them its audio starts. The lead is a decoder's
/// delay before the first sample: 0 for an imported file, the encoder's own for one written
/// when saving. Knowing it is what keeps a second or a fifth save from growing the file by
/// that much each time: everything is copied as the source wrote it, and this says where to
/// start counting again.
/// </summary>
public sealed record EncodedAudio(byte[] Data, double LeadSeconds);
