using System.Buffers.Binary;
using System.Text;

namespace NortaRio.Bridge.Protocol
{
    /// <summary>
    /// What a bridge reports about itself, carried by the Ping reply.
    /// </summary>
    /// <remarks>
    /// <code>
    /// offset  size  field
    /// 0       1     status
    /// 1       1     protocol version
    /// 2       1     firmware version
    /// 3       8     device id        (little-endian)
    /// 11      1     name length
    /// 12      n     device name      (not null terminated)
    /// </code>
    /// </remarks>
    public sealed record BridgeInfo(byte ProtocolVersion, byte FirmwareVersion, ulong DeviceId)
    {
        /// The status byte, two version bytes and one 64-bit id.
        private const int PayloadSize = sizeof(byte) * 3 + sizeof(ulong);

        /// Where the length byte sits after the status byte. <c>status, protocol, firmware, id(8), length, name</c>.
        private const int NameLengthAt = 1 + sizeof(byte) + sizeof(byte) + sizeof(ulong);

        /// <summary>A device name, if the device volunteered one. Not null terminated on the wire.</summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>
        /// Reads <see cref="BridgeInfo"/> out of a Ping reply. Returns <c>null</c> for any reply that is
        /// not a successful Ping reply.
        /// </summary>
        public static BridgeInfo? FromPingReply(WrapperFrame frame)
        {
            // This requires at least 11 bytes: status, the two versions, and the 8-byte id at
            // offsets 3 to 10. The name is optional.
            if (!frame.IsReply || frame.RequestType != WrapperType.Ping ||
                frame.Payload.Length < PayloadSize || frame.Status != WrapperStatus.Ok)
            {
                return null;
            }

            // Payload[0] is the status byte, already checked above.
            byte protocolVersion = frame.Payload[1];
            byte firmwareVersion = frame.Payload[2];
            ulong id = BinaryPrimitives.ReadUInt64LittleEndian(frame.Payload.AsSpan(3));

            return new BridgeInfo(protocolVersion, firmwareVersion, id) { Name = ReadName(frame.Payload) };
        }

        private static string ReadName(byte[] payload)
        {
            if (payload.Length <= NameLengthAt)
            {
                return string.Empty;
            }

            // Clamp to what is actually there rather than trusting the count blindly - a truncated name
            // is better than a thrown exception.
            int length = Math.Min(payload[NameLengthAt], payload.Length - NameLengthAt - 1);

            return length <= 0 ? string.Empty : Encoding.UTF8.GetString(payload, NameLengthAt + 1, length);
        }
    }
}
