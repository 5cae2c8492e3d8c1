/*
 * Checks the byte layout of AbyssPacket. Packets built with Create or CreateAck are read back
 * either straight from their bytes or through TryParse, and their CRC is checked with IsCrcValid.
 * The offsets used here give a full packet a 2-byte type, then 200 data bytes from offset 2, then
 * an 8-byte sender at 202 and an 8-byte target at 210. Four more bytes bring it to 222. An ack is
 * 24 bytes.
 */
using System;
using System.Buffers.Binary;
using NortaRio.Bridge.AbyssBus;
using Xunit;

namespace NortaRio.Bridge.Tests.AbyssBus;

public class AbyssPacketTests
{
    [Fact]
    public void CreatedPacketsUseTheFirmwareLayout()
    {
        var packet = AbyssPacket.Create(AbyssPacketType.CtrlTrigger, new byte[] { 1, 2, 3 },
            senderId: 0xAABB, targetId: 0xCCDD);

        var span = packet.AsSpan();
        Assert.Equal(222, span.Length);

        Assert.Equal((ushort)AbyssPacketType.CtrlTrigger, BinaryPrimitives.ReadUInt16LittleEndian(span));
        // Offset 2 is the first data byte, so it holds the first of the bytes 1, 2, 3 passed in.
        Assert.Equal(1, span[2]);
        // Both ids are read as 64-bit little-endian, so the 16-bit values passed in come back
        // zero-extended.
        Assert.Equal((ulong)0xAABB, BinaryPrimitives.ReadUInt64LittleEndian(span[202..]));
        Assert.Equal((ulong)0xCCDD, BinaryPrimitives.ReadUInt64LittleEndian(span[210..]));
        Assert.True(packet.IsCrcValid);
    }

    [Fact]
    public void ParseRoundTripsEveryField()
    {
        var original = AbyssPacket.Create(AbyssPacketType.Boot, new byte[] { 9, 8 }, 42, 0);

        Assert.True(AbyssPacket.TryParse(original.AsSpan(), out var parsed));
        Assert.Equal(AbyssPacketType.Boot, parsed.Type);
        Assert.Equal(42UL, parsed.SenderId);
        Assert.Equal(0UL, parsed.TargetId);
        Assert.Equal(9, parsed.Data.Span[0]);
        Assert.True(parsed.IsCrcValid);
    }

    [Fact]
    public void DataIsPaddedToTheFullLength()
    {
        var packet = AbyssPacket.Create(AbyssPacketType.Poll, ReadOnlySpan<byte>.Empty, 1, 0);
        // Empty input still yields the full 200-byte data area, so Data.Length does not tell how
        // much was supplied.
        Assert.Equal(200, packet.Data.Length);
    }

    [Fact]
    public void PacketsOfTheWrongLengthAreRejected()
    {
        // 21 is three bytes short of the 24-byte ack, and 223 is one byte past the 222-byte full
        // packet.
        Assert.False(AbyssPacket.TryParse(new byte[21], out _));
        Assert.False(AbyssPacket.TryParse(new byte[223], out _));
    }

    [Fact]
    public void AnAckIsShortAndStillCarriesEverythingThatMatters()
    {
        var ack = AbyssPacket.CreateAck(AbyssPacketType.Ack,
            AbyssPacketType.PullReadFile, 7, 9);

        Assert.Equal(24, ack.AsSpan().Length);
        Assert.Equal(AbyssPacketType.Ack, ack.Type);
        Assert.Equal(7UL, ack.SenderId);
        Assert.Equal(9UL, ack.TargetId);
        Assert.True(ack.IsCrcValid);
    }

    [Fact]
    public void AShortAckRoundTripsThroughParsing()
    {
        var ack = AbyssPacket.CreateAck(AbyssPacketType.Ack,
            AbyssPacketType.CtrlTrigger, 42, 0);

        Assert.True(AbyssPacket.TryParse(ack.AsSpan(), out var parsed));
        Assert.Equal(AbyssPacketType.Ack, parsed.Type);
        // Parsing a 24-byte ack yields two data bytes, both equal to 1.
        Assert.Equal(2, parsed.Data.Length);
        Assert.True(parsed.IsCrcValid);
        Assert.Equal(1, parsed.Data.Span[0]);
        Assert.Equal(1, parsed.Data.Span[1]);
    }

    [Fact]
    public void CorruptedPacketsFailTheirCrc()
    {
        var bytes = AbyssPacket.Create(AbyssPacketType.Ack, new byte[] { 1 }, 5, 0).AsSpan().ToArray();
        // Flipping every bit of the first data byte keeps the size valid, so TryParse still
        // succeeds and only IsCrcValid catches the change.
        bytes[2] ^= 0xFF;

        Assert.True(AbyssPacket.TryParse(bytes, out var parsed));
        Assert.False(parsed.IsCrcValid);
    }

    [Fact]
    public void TooMuchDataThrows()
    {
        // 201 bytes is one more than the 200-byte data area, so Create throws.
        Assert.Throws<ArgumentException>(() =>
            AbyssPacket.Create(AbyssPacketType.PullReadFile, new byte[201], 1, 0));
    }
}
