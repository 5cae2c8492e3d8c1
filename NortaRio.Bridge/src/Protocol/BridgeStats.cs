/*
 * Decodes the bridge's reply to a Stats request into a record of counters. It returns null for a
 * request, a reply to another type, a non-Ok status, or a payload of 43 bytes or fewer. Byte 0 is
 * the status, ten little-endian 32-bit counters fill bytes 1-40, the peer MTU is at 41-42, and the
 * connection flag is at 43.
 */
using System.Buffers.Binary;

namespace NortaRio.Bridge.Protocol;

/// <summary>What the bridge reported about its own traffic.</summary>
/// <remarks>
/// Payloads that stop after the connection flag report zero for the four trailing counters.
/// </remarks>
public sealed record BridgeStats(
    uint BusPacketsSent,
    uint BusBytesReceived,
    uint BusPacketsReceived,
    uint BusJunkFrames,
    uint UsbPackets,
    uint BlePackets,
    uint BleJunkFrames,
    uint BleBytesWritten,
    uint BleWrites,
    uint Notifies,
    ushort PeerMtu,
    bool BleConnected,
    uint BleBytesPickedUp,
    uint NotifiesSent,
    uint NotifiesFailed,
    uint LastNotifyError)
{
    private const int MinimumCounters = 43;
    private const int PeerMtuAt = 1 + 10 * 4;
    private const int BleConnectedAt = PeerMtuAt + 2;
    /// <summary>
    /// The extras start at byte 45, skipping byte 44. Any extra the payload cannot hold reads as
    /// zero. For example, a 52-byte payload yields Extra(0) from bytes 45-48 and zero for the other
    /// three, because Extra(1) would need 53 bytes.
    /// </summary>
    private const int ExtrasAt = BleConnectedAt + 2;

    public static BridgeStats? From(WrapperFrame frame)
    {
        if (!frame.IsReply || frame.RequestType != WrapperType.Stats)
        {
            return null;
        }
        byte[] p = frame.Payload;
        if (p.Length <= MinimumCounters || frame.Status != WrapperStatus.Ok)
        {
            return null;
        }

        uint Counter(int index) => BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(1 + index * 4));
        uint Extra(int index)
        {
            int offset = ExtrasAt + index * 4;
            return p.Length < offset + 4 ? 0u : BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(offset));
        }

        return new BridgeStats(
            Counter(0),
            Counter(1),
            Counter(2),
            Counter(3),
            Counter(4),
            Counter(5),
            Counter(6),
            Counter(7),
            Counter(8),
            Counter(9),
            BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(PeerMtuAt)),
            p[BleConnectedAt] != 0,
            Extra(0),
            Extra(1),
            Extra(2),
            Extra(3));
    }

    /// <summary>Bytes written over BLE that the peer has not yet picked up.</summary>
    public uint BleBytesStuck => BleBytesWritten - BleBytesPickedUp;
}
