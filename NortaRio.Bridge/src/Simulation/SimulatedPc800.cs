using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using NortaRio.Bridge.AbyssBus;

namespace NortaRio.Bridge.Simulation;

/// <summary>
/// In-RAM stand-in for a Pocket Core 800 running on the bus — just enough of it
/// for a host to probe, boot, and send files to — so the whole stack can
/// be tested without the hardware.
/// </summary>
public sealed class SimulatedPc800
{
    /// <summary>The model the simulator reports when none is given.</summary>
    public static readonly ModelInfo DefaultModel = new ModelInfo(
        BusVersion: 0,
        DeviceType: 1,
        ModelNumber: 800,
        FirmwareVersion: 4,
        Outputs: 8,
        Inputs: 2,
        Fps: 60,
        HasDmx: true,
        DmxChannels: 512,
        HasSdCard: true,
        HasSound: true);

    /// <summary>
    /// Bytes accepted so far in the current stream; a stream packet only advances it when its
    /// offset matches, so a repeated or skipped packet changes nothing.
    /// </summary>
    private uint _streamedUpTo;

    /// <param name="id">The device's id on the bus.</param>
    /// <param name="model">Identifies the simulated model; defaults to <see cref="DefaultModel"/>.</param>
    public SimulatedPc800(ulong id, ModelInfo? model = null)
    {
        Id = id;
        Model = model ?? DefaultModel;
        Pruned = new List<PruneRequest>();
    }

    /// <summary>What <see cref="SimulatedPc800"/>'s variation prunes were asked; tests read it back.</summary>
    public sealed record PruneRequest(string Folder, int Keep, bool SoundsToo);

    public ulong Id { get; }

    public ModelInfo Model { get; }

    /// <summary>What the device's variation pruner was asked to do; tests read it back.</summary>
    public List<PruneRequest> Pruned { get; }

    /// <summary>The device's reaction to a packet, or null when it stays silent.</summary>
    public AbyssPacket? Handle(AbyssPacket packet)
    {
        // Tick and stop are dropped before the CRC check, so even a corrupt one never draws a
        // BadAck.
        if (packet.Type is AbyssPacketType.CtrlTick or AbyssPacketType.CtrlStop)
        {
            return null;
        }

        // Polls are answered ahead of the CRC and target checks, and the answer goes to everyone
        // (target 0).
        if (packet.Type == AbyssPacketType.Poll)
        {
            return Send(AbyssPacketType.PollResponse, Model.ToData(), target: 0);
        }

        // A bad CRC is refused before the target is read, so the refusal goes out even when the
        // packet was meant for another device.
        if (!packet.IsCrcValid)
        {
            return AbyssPacket.CreateAck(AbyssPacketType.BadAck, packet.Type, Id, 0);
        }

        // Target 0 reaches every device; any other id not our own is ignored without a reply.
        if (packet.TargetId is not 0 && packet.TargetId != Id)
        {
            return null;
        }

        switch (packet.Type)
        {
            case AbyssPacketType.FileCreateStart:
                // A new file restarts the stream count at zero.
                _streamedUpTo = 0;
                return AbyssPacket.CreateAck(AbyssPacketType.Ack, packet.Type, Id, packet.SenderId);
            case AbyssPacketType.FileStreamBytes:
                {
                    var span = packet.Data.Span;
                    // Layout is a 4-byte little-endian offset, then a byte count at index 4; for
                    // example, offset 0 and count 10 moves the position to 10.
                    if (span.Length >= 5 && BinaryPrimitives.ReadUInt32LittleEndian(span) == _streamedUpTo)
                    {
                        _streamedUpTo += span[4];
                    }

                    // Stream packets are never acknowledged; the host learns the position by
                    // asking with FileStreamWhere.
                    return null;
                }
            case AbyssPacketType.FileStreamRle:
                {
                    // Count/value pairs; a zero count or a total that doesn't add up drops the packet.
                    var span = packet.Data.Span;
                    if (span.Length >= 6 && BinaryPrimitives.ReadUInt32LittleEndian(span) == _streamedUpTo)
                    {
                        // The 2-byte total sits after the offset, and the pairs start at byte 6.
                        var total = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(4));
                        var pairs = span.Slice(6);
                        // An odd-length pair list or a zero total spoils the packet up front.
                        var whole = total > 0 && pairs.Length % 2 == 0;
                        var counted = 0;
                        for (var i = 0; i + 1 < pairs.Length; i += 2)
                        {
                            if (pairs[i] == 0)
                            {
                                whole = false;
                            }

                            counted += pairs[i];
                        }

                        // For example, with a total of 7, the pairs (3,x) and (4,y) count to 7 and
                        // are accepted, while (3,x) alone is dropped.
                        if (whole && counted == total)
                        {
                            _streamedUpTo += total;
                        }
                    }

                    return null;
                }
            case AbyssPacketType.FileStreamWhere:
                {
                    var upTo = new byte[4];
                    BinaryPrimitives.WriteUInt32LittleEndian(upTo, _streamedUpTo);
                    // The reply is the current position as 4 little-endian bytes, sent only to the
                    // asker.
                    return Send(AbyssPacketType.FileStreamAt, upTo, packet.SenderId);
                }
            case AbyssPacketType.FileCreateBytes:
            case AbyssPacketType.FileCreateEnd:
            case AbyssPacketType.FileStageBegin:
            case AbyssPacketType.FileVerify:
            case AbyssPacketType.FileUnstage:
            case AbyssPacketType.Reboot:
                return AbyssPacket.CreateAck(AbyssPacketType.Ack, packet.Type, Id, packet.SenderId);
            case AbyssPacketType.FilePruneVariations:
                // Models that report no variations say nothing at all to a prune request.
                if (Model.MaxVariations == 0)
                {
                    return null;
                }

                // Layout is a 2-byte little-endian keep count, a flag byte whose bit 0 means
                // sounds too, then a NUL-padded ASCII folder name.
                Pruned.Add(new PruneRequest(
                    Encoding.ASCII.GetString(packet.Data.Span.Slice(3)).TrimEnd('\0'),
                    BinaryPrimitives.ReadUInt16LittleEndian(packet.Data.Span),
                    (packet.Data.Span[2] & 1) != 0));
                return AbyssPacket.CreateAck(AbyssPacketType.Ack, packet.Type, Id, packet.SenderId);
            // Identify only draws an answer when it is addressed to this device by id, not when it
            // is broadcast.
            case AbyssPacketType.Identify when packet.TargetId == Id:
                return AbyssPacket.CreateAck(AbyssPacketType.Ack, packet.Type, Id, packet.SenderId);
            default:
                return null;
        }
    }

    /// <summary>The announcement a booting device puts on the bus.</summary>
    public AbyssPacket Boot() => Send(AbyssPacketType.Boot, Model.ToData(), target: 0);

    private AbyssPacket Send(AbyssPacketType type, ReadOnlySpan<byte> data, ulong target) =>
        AbyssPacket.CreateCompact(type, data, Id, target);
}
