/*
 * Holds a sound project's settings, sources and tracks as plain settable data, along with a
 * SHA-256 fingerprint of the exported mix that ties the project to that audio. Describes hashes
 * the given bytes and compares the result with MixFingerprint, and it returns false for null or
 * empty audio.
 */
using System.Security.Cryptography;

namespace NortaRio.Contracts.Audio;

/// <summary>
/// The sound studio's project as it is saved beside the mix it exports. The mix fingerprint ties the two
/// together: a project describes only the mix whose fingerprint it holds.
/// </summary>
public class SoundProjectData
{
    public int Version { get; set; } = CurrentVersion;
    public const int CurrentVersion = 1;

    public string MixFingerprint { get; set; } = "";
    public string MasterLevel { get; set; } = "PreventClipping";
    public bool Mono { get; set; }
    public int BitrateKbps { get; set; } = 128;
    /// <summary>
    /// A new instance starts with empty lists, not null ones.
    /// </summary>
    public List<SoundSourceData> Sources { get; set; } = [];
    public List<SoundTrackData> Tracks { get; set; } = [];

    public bool Describes(byte[] audio) => audio != null && audio.Length > 0
                                           && string.Equals(MixFingerprint, Fingerprint(audio), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Convert.ToHexString gives 64 uppercase hex characters. Describes ignores case, so a
    /// lowercase stored fingerprint still matches.
    /// </summary>
    public static string Fingerprint(byte[] audio) => Convert.ToHexString(SHA256.HashData(audio));
}

public class SoundSourceData
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public byte[] Data { get; set; } = [];
    public double LeadSeconds { get; set; }
}

public class SoundTrackData
{
    public string Name { get; set; } = "";
    public double GainDb { get; set; }
    public bool Muted { get; set; }
    public bool Solo { get; set; }
    public List<SoundClipData> Clips { get; set; } = [];
}

public class SoundClipData
{
    public Guid SourceId { get; set; }
    public string Name { get; set; } = "";
    public double Start { get; set; }
    public double SourceIn { get; set; }
    public double SourceOut { get; set; }
    public double GainDb { get; set; }
    public double FadeIn { get; set; }
    public double FadeOut { get; set; }
    /// <summary>
    /// Tempo defaults to 1, while every other numeric clip setting defaults to 0.
    /// </summary>
    public double Tempo { get; set; } = 1;
    public double PitchSemitones { get; set; }
    public bool Reverse { get; set; }
}
