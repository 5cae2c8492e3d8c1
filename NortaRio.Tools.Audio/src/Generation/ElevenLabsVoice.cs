namespace NortaRio.Tools.Audio.Generation;

/// <summary>
/// One of the account's voices, trimmed to what a picker shows. The raw voice object from ElevenLabs
/// also carries sample URLs, shared voice metadata and samples; none of it is needed to choose a voice
/// or to request speech with one.
/// </summary>
public sealed record ElevenLabsVoice(
    string Id,
    string Name,
    string Category,
    string Description,
    IReadOnlyDictionary<string, string> Labels)
{
    /// <summary>A short "accent, sex, use case" style line for the picker's second column.</summary>
    public string Details
        => string.Join(", ", Labels.Values.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>
    /// Lets a picker show the voice by name without a custom template.
    /// </summary>
    public override string ToString() => Name;
}
