namespace NortaRio.Bridge.AbyssBus;

/// <summary>Decides whether an Ack/BadAck packet is the answer to a particular request.</summary>
/// <remarks>
/// The request's type appears in bytes 0-1 of an Ack, low byte first; a zero in byte 1 is also
/// accepted in place of the high byte.
///
/// Matching on sender identity is waivable: a target id of zero accepts an answer from any sender,
/// which is what discovery needs before identities are known.
/// </remarks>
public static class AbyssAckMatcher
{
    public static bool IsAckFor(AbyssPacket packet, AbyssPacketType sentType, ulong targetId)
    {
        if (packet.Type != AbyssPacketType.Ack && packet.Type != AbyssPacketType.BadAck)
        {
            return false;
        }
        // A target id of zero skips the sender check entirely.
        if (targetId != 0 && packet.SenderId != targetId)
        {
            return false;
        }
        ReadOnlySpan<byte> data = packet.Data.Span;
        // An answer without the two type bytes cannot be matched and is treated as not this
        // request's.
        if (data.Length < 2)
        {
            return false;
        }
        byte lowByte = (byte)((ushort)sentType & 0xFF);
        byte highByte = (byte)((ushort)sentType >> 8);
        // Byte 1 matching zero also accepts answers for other types that share the low byte.
        return data[0] == lowByte && (data[1] == highByte || data[1] == 0x00);
    }

    public static bool IsRejection(AbyssPacket packet) => packet.Type == AbyssPacketType.BadAck;
}
