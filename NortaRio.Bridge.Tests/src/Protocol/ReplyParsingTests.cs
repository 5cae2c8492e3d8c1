/*
 * Checks that BridgeInfo, BridgeStats and SelfTestResult read their fields from wrapper reply
 * payloads. Reply sets the 0x80 bit on the type, builds the frame and parses it back, so every
 * parser sees a real reply frame. Byte 0 of each payload is a WrapperStatus, and the fields follow
 * at fixed little-endian offsets. The cases cover a good ping, a ping with a failure status, a
 * full stats reply, a shorter stats reply, self tests that pass and fail, and a reply handed to
 * the wrong parser.
 */
using System.Buffers.Binary;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.Tests.Protocol;

public class ReplyParsingTests
{
    private static WrapperFrame Reply(WrapperType type, byte[] payload)
    {
        byte[] wire = WrapperFrame.Build((WrapperType)(byte)((byte)type | 0x80), payload);

        // The parse result and the intact flag are ignored, because Build and TryParse are trusted
        // to round-trip here.
        WrapperFrame.TryParse(wire, out WrapperFrame frame, out _);

        return frame;
    }

    [Fact]
    public void PingReplyIsParsed()
    {
        byte[] payload = new byte[11];
        {
            // Byte 1 holds the protocol version, byte 2 the firmware version, and bytes 3 to 10
            // the 64-bit device id.
            payload[1] = 1;
            payload[2] = 1;

            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(3), 0x1122_3344_5566_7788UL);
        }

        BridgeInfo? info = BridgeInfo.FromPingReply(Reply(WrapperType.Ping, payload));

        Assert.NotNull(info);
        Assert.Equal(1, info.ProtocolVersion);
        Assert.Equal(1, info.FirmwareVersion);
        Assert.Equal(0x1122_3344_5566_7788UL, info.DeviceId);
    }

    [Fact]
    public void PingReplyWithAFailureStatusIsIgnored()
    {
        byte[] payload = new byte[11];
        {
            // Only the status byte changes, and a nonzero status like BadCrc alone makes
            // FromPingReply return null.
            payload[0] = (byte)WrapperStatus.BadCrc;
        }

        Assert.Null(BridgeInfo.FromPingReply(Reply(WrapperType.Ping, payload)));
    }

    [Fact]
    public void StatsReplyIsParsedFieldByField()
    {
        byte[] payload = new byte[61];
        {
            // Ten 32-bit counters, then the two 16-bit fields, then four more
            // 32-bit ones. Each counter is its own number, so a field filled
            // or read at the wrong width shows straight up.
            for(int i = 0; i < 10; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(1 + (i * 4)), (uint)(100 + i));

            // The PeerMtu field occupies bytes 41 and 42, and bytes 43 and 44 form the second
            // 16-bit field, where only the low byte is set to 1 for BleConnected.
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(41), 247);

            payload[43] = 1;

            for(int i = 0; i < 4; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(45 + (i * 4)), (uint)(200 + i));
        }

        BridgeStats? stats = BridgeStats.From(Reply(WrapperType.Stats, payload));

        Assert.NotNull(stats);
        // These four asserts pick the first and tenth counters of the first group (100 and 109)
        // and the first and last of the final group (200 and 203), so an offset slip in either
        // group fails.
        Assert.Equal(100u, stats.BusPacketsSent);
        Assert.Equal(109u, stats.Notifies);
        Assert.Equal(247, stats.PeerMtu);
        Assert.True(stats.BleConnected);
        Assert.Equal(200u, stats.BleBytesPickedUp);
        Assert.Equal(203u, stats.LastNotifyError);
    }

    [Fact]
    public void ShorterStatsRepliesFromOlderFirmwareStillParse()
    {
        // Firmware from before NOTIFYs counted ends the reply after the two
        // 16-bit fields. The missing counters read back as zero rather than
        // failing the whole report.
        byte[] payload = new byte[44];
        {
            // 44 bytes end right after the second 16-bit field at bytes 43 and 44, with no bytes
            // for the final four counters.
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(41), 23);
        }

        BridgeStats? stats = BridgeStats.From(Reply(WrapperType.Stats, payload));

        Assert.NotNull(stats);
        Assert.Equal(23, stats.PeerMtu);
        Assert.Equal(0u, stats.NotifiesSent);
    }

    [Fact]
    public void SelfTestReplyIsParsed()
    {
        byte[] payload = new byte[15];
        {
            // Three 16-bit counts sit at bytes 1, 3 and 5. The 15 bytes leave eight after them,
            // which is the length FirstHeard is expected to have.
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(1), 12);
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(3), 12);
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(5), 12);
        }

        SelfTestResult? result = SelfTestResult.From(Reply(WrapperType.SelfTest, payload));

        Assert.NotNull(result);
        Assert.True(result.Passed);
        Assert.Equal(8, result.FirstHeard.Length);
    }

    [Fact]
    public void SelfTestThatHeardNothingHasNotPassed()
    {
        byte[] payload = new byte[15];
        {
            // Only the first count is set, and with the other two left at zero the result must not
            // pass.
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(1), 12);
        }

        SelfTestResult? result = SelfTestResult.From(Reply(WrapperType.SelfTest, payload));

        Assert.NotNull(result);
        Assert.False(result.Passed);
    }

    [Fact]
    public void RepliesOfTheWrongTypeAreIgnored()
    {
        // Each payload has the full size for its own parser, so only the mismatched request type
        // can cause the null.
        Assert.Null(BridgeStats.From(Reply(WrapperType.Ping, new byte[61])));
        Assert.Null(SelfTestResult.From(Reply(WrapperType.Stats, new byte[15])));
    }
}
