/*
 * Builds and parses wrapper frames laid out as a type byte, the payload, and a little-endian CRC.
 * BridgeCrc computes the CRC over the type byte and the payload. The type byte's top bit marks a
 * reply, and a reply's first payload byte is its status.
 */
namespace NortaRio.Bridge.Protocol;

/// <summary>A wrapper protocol frame: a type byte carrying the reply bit, the payload, and a CRC.</summary>
public sealed class WrapperFrame
{
    public const byte ReplyFlag = 0x80;
    public const int CrcSize = 4;
    public const int MaxPayload = 256;

    private WrapperFrame(byte rawType, byte[] payload)
    {
        RawType = rawType;
        Payload = payload;
    }

    public byte RawType { get; }
    public byte[] Payload { get; }
    public bool IsReply => (RawType & ReplyFlag) != 0;
    /// <summary>
    /// Clears the reply bit, so raw 0x85 is a reply to request type 0x05.
    /// </summary>
    public WrapperType RequestType => (WrapperType)(RawType & ~ReplyFlag);

    /// <summary>
    /// Null for requests and for replies with an empty payload.
    /// </summary>
    public WrapperStatus? Status => IsReply && Payload.Length > 0 ? (WrapperStatus)Payload[0] : null;

    public static byte[] Build(WrapperType type, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayload)
        {
            throw new ArgumentException($"Wrapper payloads are limited to {MaxPayload} bytes", nameof(payload));
        }
        byte[] inner = new byte[1 + payload.Length + CrcSize];
        inner[0] = (byte)type;
        payload.CopyTo(inner.AsSpan(1));
        uint crc = BridgeCrc.Compute(inner.AsSpan(0, 1 + payload.Length));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(inner.AsSpan(1 + payload.Length), crc);
        return inner;
    }

    /// <returns>False if the data is too short to hold a type byte and a CRC.</returns>
    public static bool TryParse(ReadOnlySpan<byte> decoded, out WrapperFrame? frame, out bool crcOk)
    {
        frame = null;
        crcOk = false;
        if (decoded.Length < 1 + CrcSize)
        {
            return false;
        }
        // A five-byte input gives an empty payload.
        int contentLength = decoded.Length - 1 - CrcSize;
        uint received = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(decoded.Slice(1 + contentLength));
        // A mismatched CRC still produces a frame and a true return value, so callers must check
        // crcOk themselves.
        crcOk = received == BridgeCrc.Compute(decoded.Slice(0, 1 + contentLength));
        frame = new WrapperFrame(decoded[0], decoded.Slice(1, contentLength).ToArray());
        return true;
    }
}
