/*
 * Holds the data for the bridge's events: connection state changes, a lost connection and its
 * reason, received bus packets, bus devices, and junk bytes tagged with their source. Each class
 * is immutable, with every value set once by its constructor.
 */
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge.Events;

public sealed class BridgeConnectionStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Endpoint may be null here, unlike in the lost-connection arguments, where it is required.
    /// </summary>
    public BridgeConnectionStateChangedEventArgs(BridgeConnectionState state, BridgeEndpoint? endpoint)
    {
        State = state;
        Endpoint = endpoint;
    }
    public BridgeConnectionState State { get; }
    public BridgeEndpoint? Endpoint { get; }
}

public sealed class BridgeConnectionLostEventArgs : EventArgs
{
    public BridgeConnectionLostEventArgs(BridgeEndpoint endpoint, string reason)
    {
        Endpoint = endpoint;
        Reason = reason;
    }
    public BridgeEndpoint Endpoint { get; }
    public string Reason { get; }
}

public sealed class AbyssPacketReceivedEventArgs : EventArgs
{
    public AbyssPacketReceivedEventArgs(AbyssPacket packet) => Packet = packet;
    public AbyssPacket Packet { get; }
}

public sealed class BusDeviceEventArgs : EventArgs
{
    public BusDeviceEventArgs(BusDevice device) => Device = device;
    public BusDevice Device { get; }
}

public sealed class BridgeJunkEventArgs : EventArgs
{
    /// <summary>
    /// Stores the caller's array itself rather than a copy, so a buffer reused after the event is
    /// raised changes what handlers see.
    /// </summary>
    public BridgeJunkEventArgs(BridgeJunkSource source, byte[] bytes)
    {
        Source = source;
        Bytes = bytes;
    }
    public BridgeJunkSource Source { get; }
    public byte[] Bytes { get; }
}
