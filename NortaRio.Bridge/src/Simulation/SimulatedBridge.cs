using System.Buffers.Binary;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.Simulation;

/// <summary>
/// A stand-in Bridge with no hardware behind it: for the tests, and for
/// developing with no Bridge in reach.
/// </summary>
/// <remarks>
/// <para>
/// It answers every wrapper request the way the firmware does, keeps the
/// counters a Stats request reports, and puts simulated controllers on a
/// simulated bus.
/// </para>
/// <para>
/// An Abyss packet is answered once the simulated bus time has passed,
/// and any controller responses follow that answer.
/// </para>
/// </remarks>
public sealed class SimulatedBridge
{
    public const byte CurrentProtocolVersion = 1;
    public const byte CurrentFirmwareVersion = 1;

    private const int StatsSize = 60;

    public SimulatedBridge(
        ulong deviceId = 0xA0B1_C2D3_E4F5UL,
        IEnumerable<SimulatedPc800>? controllers = null,
        TimeSpan? busTime = null,
        byte protocolVersion = CurrentProtocolVersion,
        byte firmwareVersion = CurrentFirmwareVersion)
    {
        DeviceId = deviceId;
        _controllers = controllers is null ? [] : [.. controllers];
        _busTime = busTime ?? TimeSpan.FromMilliseconds(20);
        ProtocolVersion = protocolVersion;
        FirmwareVersion = firmwareVersion;
    }

    /// <summary>The id a Ping reports.</summary>
    public ulong DeviceId { get; }

    public byte ProtocolVersion { get; }

    public byte FirmwareVersion { get; }

    /// <summary>The controllers on the simulated bus.</summary>
    public IReadOnlyList<SimulatedPc800> Controllers => _controllers;

    private readonly List<SimulatedPc800> _controllers;
    private readonly TimeSpan _busTime;
    private readonly object _busLock = new();
    private Task _busQueue = Task.CompletedTask;

    private uint _busPacketsSent;
    private uint _busPacketsReceived;
    private uint _hostPackets;

    /// <summary>Raised with the bytes the Bridge would send.</summary>
    public event Action<byte[]>? Send;

    /// <summary>Handles one complete wrapper frame the host sent.</summary>
    public void Handle(WrapperFrame frame, bool crcOk)
    {
        // A bad CRC is answered with the BadCrc status for that request type, and the frame is
        // not counted among host packets.
        if (!crcOk)
        {
            Reply(frame.RawType, WrapperStatus.BadCrc);
            return;
        }

        // Counted before dispatch, so unknown types still raise the host packet count in Stats.
        _hostPackets++;

        switch (frame.RequestType)
        {
            case WrapperType.Ping:
                // Ping payload: protocol version, firmware version, then the 8-byte device id
                // little-endian, 10 bytes in all.
                var ping = new byte[2 + 8];
                ping[0] = ProtocolVersion;
                ping[1] = FirmwareVersion;
                BinaryPrimitives.WriteUInt64LittleEndian(ping.AsSpan(2), DeviceId);
                Reply(frame.RawType, WrapperStatus.Ok, ping);
                break;

            case WrapperType.Stats:
                Reply(frame.RawType, WrapperStatus.Ok, BuildStats());
                break;

            case WrapperType.SelfTest:
                var result = new byte[]
                {
                    0x0C, 0x00, 0x0C, 0x00,
                    0x0C, 0x00,
                    0x55, 0xAA,
                    0x01, 0x02, 0x03,
                    0xFC, 0xFD, 0xFE,
                };
                Reply(frame.RawType, WrapperStatus.Ok, result);
                break;

            case WrapperType.Echo:
                Reply(frame.RawType, WrapperStatus.Ok, frame.Payload);
                break;

            case WrapperType.Abyss:
                // An Abyss request with no packet is answered with BadLength and nothing goes on
                // the bus.
                if (frame.Payload.Length == 0)
                {
                    Reply(frame.RawType, WrapperStatus.BadLength);
                    return;
                }

                SendOnBus(frame.RawType, frame.Payload);
                break;

            case WrapperType.AbyssQuiet:
                // A quiet packet is never answered, not even when empty; an empty one is dropped
                // silently.
                if (frame.Payload.Length > 0)
                {
                    SendOnBus(frame.RawType, frame.Payload, answer: false);
                }

                break;

            default:
                Reply(frame.RawType, WrapperStatus.UnknownType);
                break;
        }
    }

    /// <summary>
    /// Puts a packet on the simulated bus, and answers the host once the
    /// bus time has passed.
    /// </summary>
    private void SendOnBus(byte rawType, byte[] payload, bool answer = true)
    {
        _busPacketsSent++;

        // Run off the caller's thread so Handle returns at once; the reply and controller
        // responses arrive later, in that order, as the firmware would send them.
        Func<Task> run = async () =>
        {
            if (_busTime > TimeSpan.Zero)
            {
                await Task.Delay(_busTime).ConfigureAwait(false);
            }

            if (answer)
            {
                Reply(rawType, WrapperStatus.Ok);
            }

            // The host's answer does not depend on the packet parsing; an unparsable packet is
            // still acknowledged but reaches no controller.
            if (!AbyssPacket.TryParse(payload, out var packet))
            {
                return;
            }

            foreach (var controller in _controllers)
            {
                var response = controller.Handle(packet);
                if (response is not null)
                {
                    DeliverFromBus(response);
                }
            }
        };

        lock (_busLock)
        {
            _busQueue = _busQueue.ContinueWith(_ => run(), TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>Injects a packet as a controller would say it.</summary>
    public void DeliverFromBus(AbyssPacket packet)
    {
        _busPacketsReceived++;
        Send?.Invoke(WrapperFrame.Build(WrapperType.Abyss, packet.AsSpan()));
    }

    private void Reply(byte rawType, WrapperStatus status, ReadOnlySpan<byte> extra = default)
    {
        var payload = new byte[1 + extra.Length];
        payload[0] = (byte)status;
        extra.CopyTo(payload.AsSpan(1));
        // Replies carry the request type with the top bit set, and the status byte leads the
        // payload; for example type 0x01 is answered as 0x81.
        Send?.Invoke(WrapperFrame.Build(
            (WrapperType)(byte)(rawType | 0x80), payload));
    }

    private byte[] BuildStats()
    {
        var snapshot = new byte[StatsSize];
        // The fixed 60-byte snapshot holds counters at offsets 0, 8 and 16, and the 16-bit value
        // 247 at offset 40; all other bytes stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(snapshot.AsSpan(0), _busPacketsSent);
        BinaryPrimitives.WriteUInt32LittleEndian(snapshot.AsSpan(8), _busPacketsReceived);
        BinaryPrimitives.WriteUInt32LittleEndian(snapshot.AsSpan(16), _hostPackets);
        BinaryPrimitives.WriteUInt16LittleEndian(snapshot.AsSpan(40), 247);

        return snapshot;
    }
}
