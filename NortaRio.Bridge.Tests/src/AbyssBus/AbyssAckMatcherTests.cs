/*
 * Checks how AbyssAckMatcher decides whether a reply packet acknowledges a request. Each test
 * builds a two-byte Ack or BadAck packet with the Ack helper, then asks IsAckFor about a request
 * type and a target device. The cases cover a full low/high byte pair, a zero high byte, a
 * differing high byte, a sender other than the target, target 0 taking any sender, BadAck counting
 * as a match that IsRejection flags, and a packet type that is not an ack at all.
 */
using NortaRio.Bridge.AbyssBus;

namespace NortaRio.Bridge.Tests.AbyssBus;

public class AbyssAckMatcherTests
{
    /// <summary>
    /// Puts low then high into the two data bytes. The sender defaults to 7 so that it equals the
    /// targetId most tests pass.
    /// </summary>
    private static AbyssPacket Ack(AbyssPacketType type, byte low, byte high, ulong sender = 7)
    {
        byte[] data = { low, high };

        return AbyssPacket.Create(type, data, senderId: sender);
    }

    [Fact]
    public void MatchesAnAckCarryingBothBytes()
    {
        AbyssPacket reply = Ack(AbyssPacketType.Ack, low: 0x51, high: 0x00);

        Assert.True(AbyssAckMatcher.IsAckFor(reply, AbyssPacketType.FileCreateBytes, targetId: 7));
    }

    [Fact]
    public void MatchesWhenTheHighByteWasLost()
    {
        // A zero high byte still matches. The next test shows that a nonzero high byte that
        // differs does not.
        AbyssPacket reply = Ack(AbyssPacketType.Ack, low: 0x01, high: 0x00);

        Assert.True(AbyssAckMatcher.IsAckFor(reply, AbyssPacketType.CtrlTrigger, targetId: 7));
    }

    [Fact]
    public void RejectsAMatchingLowByteWithADifferentHighByte()
    {
        AbyssPacket reply = Ack(AbyssPacketType.Ack, low: 0x01, high: 0x02);

        Assert.False(AbyssAckMatcher.IsAckFor(reply, AbyssPacketType.CtrlTrigger, targetId: 7));
    }

    [Fact]
    public void RejectsAnAckFromAnotherDevice()
    {
        AbyssPacket reply = Ack(AbyssPacketType.Ack, low: 0x06, high: 0x00, sender: 99);

        Assert.False(AbyssAckMatcher.IsAckFor(reply, AbyssPacketType.Identify, targetId: 7));
    }

    [Fact]
    public void AcceptsAnyDeviceWhenBroadcasting()
    {
        // The sender is 99 in both this test and the one above, so the targetId alone decides the
        // result.
        AbyssPacket reply = Ack(AbyssPacketType.Ack, low: 0x06, high: 0x00, sender: 99);

        Assert.True(AbyssAckMatcher.IsAckFor(reply, AbyssPacketType.Identify, targetId: 0));
    }

    [Fact]
    public void BadAckMatchesAndIsARejection()
    {
        AbyssPacket reply = Ack(AbyssPacketType.BadAck, low: 0x06, high: 0x00);

        Assert.True(AbyssAckMatcher.IsAckFor(reply, AbyssPacketType.Identify, targetId: 7));
        Assert.True(AbyssAckMatcher.IsRejection(reply));
    }

    [Fact]
    public void OtherPacketTypesAreNotAcks()
    {
        // The data bytes match the Identify acks above, so only the packet type makes this fail.
        AbyssPacket reply = AbyssPacket.Create(AbyssPacketType.PollResponse, new byte[] { 0x06, 0x00 }, senderId: 7);

        Assert.False(AbyssAckMatcher.IsAckFor(reply, AbyssPacketType.Identify, targetId: 7));
    }
}
