namespace NortaRio.Bridge.Transports;

/// <summary>
/// Kind of transport used to reach a bridge.
/// </summary>
public enum BridgeTransportKind
{
    /// <summary>
    /// One IBridgeTransportProvider handles each kind.
    /// </summary>
    Serial,
    Ble,
}
