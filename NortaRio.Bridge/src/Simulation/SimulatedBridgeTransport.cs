/*
 * Links a host to a simulated Bridge with no wire in between. Bytes the host writes are split into
 * COBS frames, decoded, parsed as wrapper frames and handed to the simulator's handler. Everything
 * the simulator raises through its Send event is COBS-framed and delivered back through
 * BytesReceived in 20-byte pieces. The provider hands out one fresh simulator per connection, and
 * discovery finds the same single endpoint every time.
 */
using System.Threading.Channels;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Transports;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.Simulation;

/// <summary>
/// A <see cref="IBridgeTransport"/> wired straight into a
/// <see cref="SimulatedBridge"/>: frames the host writes go to the
/// simulator's handler, and everything it sends out is delivered back
/// in small chunks.
/// </summary>
public sealed class SimulatedBridgeTransport : IBridgeTransport
{
    // The size of each chunk delivered back to the host.
    private const int DeliveryChunk = 20;

    private readonly SimulatedBridge _bridge;
    private int _disposed;

    public SimulatedBridgeTransport(SimulatedBridge bridge, BridgeEndpoint? endpoint = null)
    {
        _bridge = bridge;
        Endpoint = endpoint ?? SimulatedBridgeTransportProvider.DefaultEndpoint;
        _bridge.Send += OnBridgeSend;
    }

    public BridgeEndpoint Endpoint { get; }

    public bool IsConnected => _disposed == 0;

    public event Action<ReadOnlyMemory<byte>>? BytesReceived;

    public event Action<string>? Disconnected;

    /// <summary>Drops the link, as an unplugging would.</summary>
    public void Drop(string reason = "The simulated Bridge was unplugged")
    {
        // The exchange makes Disconnected fire at most once, and a Drop after DisposeAsync raises
        // nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Disconnected?.Invoke(reason);
        }
    }

    /// <summary>Sends the chip's boot banner.</summary>
    public void SendBootText()
    {
        // The banner goes out raw, not COBS-framed, so the host sees the non-frame text a chip
        // reset would produce.
        Deliver("ESP-ROM:esp32c3-api1-20210207\r\nrst:0x15 (USB_UART_CHIP_RESET)\r\n"u8.ToArray());
    }

    private readonly CobsStreamDecoder _decoder = new(1024, null);
    private readonly object _gate = new();

    public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        if (_disposed != 0)
        {
            throw new IOException("The simulated Bridge is closed");
        }

        List<byte[]> wires;
        // Pushes are serialised under _gate, but handling runs outside it, so a reply that Handle
        // raises at once, such as for a Ping, reaches Deliver without the lock held.
        lock (_gate)
        {
            wires = _decoder.Push(data.Span);
        }

        foreach (var wire in wires)
        {
            var decoded = Cobs.Decode(wire);
            if (decoded is not null && WrapperFrame.TryParse(decoded, out var frame, out var crcOk))
            {
                // Frames with a bad CRC still go through, with crcOk false, so the simulator can
                // answer BadCrc; frames that fail COBS decoding or parsing get no reply.
                _bridge.Handle(frame, crcOk);
            }
        }

        return ValueTask.CompletedTask;
    }

    private void OnBridgeSend(byte[] decoded) => Deliver(Cobs.Frame(decoded));

    private void Deliver(byte[] wire)
    {
        if (_disposed != 0)
        {
            return;
        }

        // For example, a 45-byte wire goes out as pieces of 20, 20 and 5 bytes, at offsets 0, 20
        // and 40.
        for (int offset = 0; offset < wire.Length; offset += DeliveryChunk)
        {
            BytesReceived?.Invoke(wire.AsMemory(offset, Math.Min(DeliveryChunk, wire.Length - offset)));
        }
    }

    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _disposed, 1);
        _bridge.Send -= OnBridgeSend;
        return ValueTask.CompletedTask;
    }
}

/// <summary>A transport provider that always finds a simulated Bridge.</summary>
public sealed class SimulatedBridgeTransportProvider : IBridgeTransportProvider
{
    public static readonly BridgeEndpoint DefaultEndpoint = new(
        BridgeTransportKind.Serial, "simulated", "Simulated Bridge")
    {
        IsConfirmedBridge = true,
    };

    private readonly Func<SimulatedBridge> _create;

    public SimulatedBridgeTransportProvider(Func<SimulatedBridge>? create = null)
    {
        // Without a factory, each connection gets a simulator built with its default arguments.
        _create = create ?? (() => new SimulatedBridge());
    }

    public BridgeTransportKind Kind => BridgeTransportKind.Serial;

    public bool IsSupported => true;

    /// <summary>
    /// The duration and token are ignored, and the result comes back at once.
    /// </summary>
    public Task<IReadOnlyList<BridgeEndpoint>> DiscoverAsync(
        TimeSpan duration, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<BridgeEndpoint>>(new[] { DefaultEndpoint });

    public Task<IBridgeTransport> ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken) =>
        Task.FromResult<IBridgeTransport>(new SimulatedBridgeTransport(_create(), endpoint));
}
