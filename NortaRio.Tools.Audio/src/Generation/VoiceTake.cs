namespace NortaRio.Tools.Audio.Generation;

/// <summary>
/// A generated speech result: the id the service assigned, the encoded audio as returned, and its
/// length in seconds.
///
/// Audio is carried as the encoded bytes rather than decoded PCM.
/// </summary>
public sealed record VoiceTake(
    string GeneratedVoiceId,
    byte[] Audio,
    double Seconds);
