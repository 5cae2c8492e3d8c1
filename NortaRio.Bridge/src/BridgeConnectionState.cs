namespace NortaRio.Bridge;

/// <summary>
/// Connection state of a bridge.
/// </summary>
public enum BridgeConnectionState
{
    /// <summary>
    /// Disconnecting is a separate state from Disconnected while a connection is being torn down.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
}
