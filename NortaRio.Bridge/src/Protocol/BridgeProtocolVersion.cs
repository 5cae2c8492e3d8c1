namespace NortaRio.Bridge.Protocol;

/// <summary>
/// Bridge protocol versions.
/// </summary>
public static class BridgeProtocolVersion
{
    /// <summary>The supported protocol version.</summary>
    public const byte Supported = 1;
}
