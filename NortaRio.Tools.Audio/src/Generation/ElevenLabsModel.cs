namespace NortaRio.Tools.Audio.Generation;

/// <summary>
/// A text to speech model, as the cost and length limit the caller needs to see before committing.
/// </summary>
public sealed record ElevenLabsModel(
    string Id,
    string Name,
    string Description,
    double CreditsPerCharacter,
    int MaxCharacters)
{
    /// <summary>
    /// Lets a list or combo box show the model by name without a custom template.
    /// </summary>
    public override string ToString() => Name;
}
