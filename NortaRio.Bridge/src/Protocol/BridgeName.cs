namespace NortaRio.Bridge.Protocol;

/// <summary>
/// Limits of a bridge name.
/// </summary>
public static class BridgeName
{
    /// <summary>Maximum length of a bridge name.</summary>
    public const int MaxLength = 24;
}
