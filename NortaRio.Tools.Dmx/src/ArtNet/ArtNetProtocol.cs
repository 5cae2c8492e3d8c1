using System.Buffers.Binary;
using System.Text;

namespace NortaRio.Tools.Dmx.ArtNet;

/// <summary>
/// Just enough of the Art-Net protocol to behave like a real node: ArtDmx in (what
/// a console sends), ArtPoll / ArtPollReply (how consoles find us), and the same
/// two packets going out (what we send test data with). Art-Net 4, LE where it matters.
/// </summary>
public static class ArtNetProtocol
{
    /// <summary>
    /// UDP port 6454 is used both for binding the receiver and for sending replies back to
    /// consoles.
    /// </summary>
    public const int Port = 6454;
    public static ReadOnlySpan<byte> Id => "Art-Net\0"u8;

    public const ushort OpPoll = 0x2000;
    public const ushort OpPollReply = 0x2100;
    public const ushort OpDmx = 0x5000;

    public const int ProtocolVersion = 14;
    private const int HeaderLength = 10;   // Art-Net + opcode
    private const int DmxDataOffset = 18;  // up to the slot values in ArtDmx
    private const int PollReplyLength = 239;

    /// <summary>Returns the opcode of an Art-Net packet, or null if this isn't one.</summary>
    public static ushort? OpCode(ReadOnlySpan<byte> packet) =>
        packet.Length >= HeaderLength && packet[..8].SequenceEqual(Id)
            ? BinaryPrimitives.ReadUInt16LittleEndian(packet[8..])
            : null;

    /// <summary>Pulls the universe and slot values out of an ArtDmx packet.</summary>
    public static bool TryParseDmx(ReadOnlySpan<byte> packet, out int universe, out ReadOnlySpan<byte> data)
    {
        universe = 0;
        data = default;
        // A packet shorter than the 18-byte header is rejected before any field is read, so the
        // indexing below stays in range.
        if (OpCode(packet) != OpDmx || packet.Length < DmxDataOffset) return false;

        var sub = packet[14];
        // Net is 7 bits and Sub-Uni is 8, which gives a 15-bit universe. For example, net 1 and
        // sub 0x23 give 0x123.
        var net = packet[15] & 0x7F;
        universe = (net << 8) | sub;

        // The wire carries the length big-endian, unlike every other multi-byte field.
        var length = (packet[16] << 8) | packet[17];
        // The declared length is capped at 512 slots and at the bytes actually present. A packet
        // that claims 512 but carries 100 yields only 100.
        length = Math.Min(Math.Min(length, 512), packet.Length - DmxDataOffset);
        // A zero-length frame, or a header-only packet, reports false instead of returning an
        // empty slice.
        if (length <= 0) return false;

        data = packet.Slice(DmxDataOffset, length);
        return true;
    }

    /// <summary>A console asking who's out there — worth answering, but controllers don't need it.</summary>
    public static bool IsPoll(ReadOnlySpan<byte> packet) => OpCode(packet) == OpPoll;

    /// <summary>
    /// An ArtDmx packet carrying the given slot values on the given universe.
    /// Exists mostly so tests can hear what the receiver would have heard.
    /// </summary>
    public static byte[] BuildDmx(int universe, ReadOnlySpan<byte> values, byte sequence = 0)
    {
        // The ArtDmx length must be even, so odd counts are rounded up with a zero pad. Three
        // values give length 4, and 600 give 512.
        var length = Math.Min(512, values.Length + values.Length % 2);
        var packet = new byte[DmxDataOffset + length];

        Id.CopyTo(packet);
        packet[8] = (byte)(OpDmx & 0xFF);
        packet[9] = (byte)(OpDmx >> 8);
        packet[11] = ProtocolVersion;
        packet[12] = sequence;

        packet[14] = (byte)(universe & 0xFF);
        packet[15] = (byte)((universe >> 8) & 0x7F);
        packet[16] = (byte)(length >> 8);
        packet[17] = (byte)(length & 0xFF);

        // Values beyond 512 are dropped. The pad byte stays zero from the array allocation.
        values[..Math.Min(values.Length, length)].CopyTo(packet.AsSpan(DmxDataOffset));
        return packet;
    }

    public static byte[] BuildPoll()
    {
        // ArtPoll is 14 bytes. The flags and priority bytes after the version are left as zero.
        var packet = new byte[14];
        Id.CopyTo(packet);
        packet[8] = (byte)(OpPoll & 0xFF);
        packet[9] = (byte)(OpPoll >> 8);
        packet[11] = ProtocolVersion;
        return packet;
    }

    /// <summary>
    /// Hand-rolled rather than <c>StructLayout</c>: the field offsets are fixed by the
    /// Art-Net spec, and writing them out keeps that visible.
    /// </summary>
    public static byte[] BuildPollReply(System.Net.IPAddress address, int universe,
        string shortName, string longName, string report)
    {
        var packet = new byte[PollReplyLength];
        Id.CopyTo(packet);
        packet[8] = (byte)(OpPollReply & 0xFF);
        packet[9] = (byte)(OpPollReply >> 8);

        // The reply fields hold exactly four address bytes, so an IPv6-mapped address is reduced
        // to IPv4 first.
        var ip = address.MapToIPv4().GetAddressBytes();
        ip.CopyTo(packet, 10);
        packet[14] = 0x36;  // port 0x1936 = 6454
        packet[15] = 0x19;

        packet[16] = 0; packet[17] = 1;
        // Only the net and sub-net nibble of the universe are written here. The low nibble goes in
        // the port's SwOut at byte 190.
        packet[18] = (byte)((universe >> 8) & 0x7F);  // NetSwitch
        packet[19] = (byte)((universe >> 4) & 0x0F);  // SubSwitch
        packet[20] = 0;
        packet[21] = 0xFF;
        packet[23] = 0xD0;

        // The Art-Net field is 18 bytes — seventeen readable characters.
        WriteText(packet, 26, 18, shortName);
        WriteText(packet, 44, 64, longName);
        WriteText(packet, 108, 64, report);

        // One port, output.
        packet[173] = 1;
        packet[174] = 0x80;
        packet[182] = 0x80;
        packet[190] = (byte)(universe & 0x0F);
        packet[200] = 0;

        ip.CopyTo(packet, 207);
        packet[211] = 0x01;
        packet[212] = 0x08;
        return packet;
    }

    private static void WriteText(byte[] packet, int offset, int size, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        // At most size - 1 bytes are copied, so the last byte of each field stays zero as a
        // terminator. Longer text is cut off, and non-ASCII characters become '?'.
        Array.Copy(bytes, 0, packet, offset, Math.Min(bytes.Length, size - 1));
    }

    /// <summary>
    /// Prints net:subnet:universe. For example, 0x123 prints as "1:2:3".
    /// </summary>
    public static string Describe(int universe) => $"{universe >> 8}:{(universe >> 4) & 0x0F}:{universe & 0x0F}";
}
