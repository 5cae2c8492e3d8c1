/*
 * Defines a bridge session: discovering endpoints, connecting over a transport, querying the
 * bridge itself, and exchanging AbyssBus packets with bus devices. Connection status is exposed
 * through State, CurrentEndpoint and BridgeInfo, and changes to it are reported through
 * StateChanged and ConnectionLost. Incoming traffic reaches callers through the
 * AbyssPacketReceived, BusDeviceSeen and JunkReceived events, or through the awaitable
 * send-and-wait and wait methods.
 */
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Events;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge;

/// <summary>
/// Connects to a bridge and exchanges AbyssBus packets through it.
/// </summary>
public interface IAbyssBridgeService : IAsyncDisposable, IDisposable
{
    /// <summary>Current connection state.</summary>
    BridgeConnectionState State { get; }

    /// <summary>Endpoint of the current connection.</summary>
    BridgeEndpoint? CurrentEndpoint { get; }

    /// <summary>Information reported by the connected bridge.</summary>
    BridgeInfo? BridgeInfo { get; }

    /// <summary>Sender identifier used on the bus.</summary>
    ulong SenderId { get; }

    /// <summary>Devices seen on the bus.</summary>
    IReadOnlyList<BusDevice> BusDevices { get; }

    /// <summary>Link counters.</summary>
    BridgeLinkCounters Counters { get; }

    event EventHandler<BridgeConnectionStateChangedEventArgs>? StateChanged;

    event EventHandler<BridgeConnectionLostEventArgs>? ConnectionLost;

    event EventHandler<AbyssPacketReceivedEventArgs>? AbyssPacketReceived;

    event EventHandler<BusDeviceEventArgs>? BusDeviceSeen;

    event EventHandler<BridgeJunkEventArgs>? JunkReceived;

    /// <summary>
    /// Lets a caller check a transport kind, Serial or Ble, ahead of discovery or connecting.
    /// </summary>
    bool IsTransportSupported(BridgeTransportKind kind);

    Task<BridgeDiscoveryResult> DiscoverAsync(BridgeDiscoveryOptions? options = null, CancellationToken cancellationToken = default);

    Task<BridgeInfo> ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken = default);

    Task DisconnectAsync();

    /// <summary>
    /// Takes its own endpoint rather than the current connection, and reports progress as a double.
    /// </summary>
    Task UpdateFirmwareAsync(BridgeEndpoint endpoint, ReadOnlyMemory<byte> image, IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    Task<BridgeInfo> PingAsync(CancellationToken cancellationToken = default);

    Task<BridgeStats> GetStatsAsync(CancellationToken cancellationToken = default);

    Task<SelfTestResult> RunSelfTestAsync(CancellationToken cancellationToken = default);

    Task<byte[]> EchoAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default);

    Task SetNameAsync(string name, CancellationToken cancellationToken = default);

    Task SendAbyssPacketAsync(AbyssPacketType type, ReadOnlyMemory<byte> data, ulong targetId = 0, CancellationToken cancellationToken = default);

    Task SendAbyssPacketAsync(AbyssPacket packet, CancellationToken cancellationToken = default);

    Task SendAbyssPacketQuietlyAsync(AbyssPacket packet, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the acknowledging packet; when ackTimeout is null, the implementation picks the
    /// timeout.
    /// </summary>
    Task<AbyssPacket> SendAbyssPacketAndWaitForAckAsync(AbyssPacketType type, ReadOnlyMemory<byte> data, ulong targetId, TimeSpan? ackTimeout = null, CancellationToken cancellationToken = default);

    Task<AbyssPacket> SendAbyssPacketAndWaitForAckAsync(AbyssPacketType type, ReadOnlyMemory<byte> data, ulong targetId, bool quietly, TimeSpan? ackTimeout = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the payloads with one packet type to one target and reports the acknowledgements as an
    /// AbyssAckRun, bounded by ackTimeout.
    /// </summary>
    Task<AbyssAckRun> SendAbyssPacketsAndCountAcksAsync(AbyssPacketType type, IReadOnlyList<ReadOnlyMemory<byte>> payloads, ulong targetId, TimeSpan ackTimeout, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the listed packets, then a packet of type question, and returns the packet of type
    /// answer that arrives within answerTimeout.
    /// </summary>
    Task<AbyssPacket> SendAbyssPacketsThenAskAsync(IReadOnlyList<(AbyssPacketType Type, ReadOnlyMemory<byte> Data)> packets, AbyssPacketType question, AbyssPacketType answer, ulong targetId, TimeSpan answerTimeout, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the first received packet for which predicate returns true, unless timeout elapses
    /// first.
    /// </summary>
    Task<AbyssPacket> WaitForAbyssPacketAsync(Func<AbyssPacket, bool> predicate, TimeSpan timeout, CancellationToken cancellationToken = default);

    /// <summary>
    /// Listens for listenDuration and returns the devices heard in that window.
    /// </summary>
    Task<IReadOnlyList<BusDevice>> PollBusAsync(TimeSpan listenDuration, CancellationToken cancellationToken = default);

    void ClearBusDevices();
}
