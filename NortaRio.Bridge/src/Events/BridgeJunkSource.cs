namespace NortaRio.Bridge.Events;

/// <summary>
/// Where unrecognised data came from.
/// </summary>
public enum BridgeJunkSource
{
    /// <summary>
    /// Bus, Host and Stream name where the unrecognised data came from.
    /// </summary>
    Bus,
    Host,
    Stream,
}
