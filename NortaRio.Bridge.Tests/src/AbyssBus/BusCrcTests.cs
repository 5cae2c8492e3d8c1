/*
 * Feeds Abyss-wrapped packets through a ScriptedTransport into a connected test service. A packet
 * that fails its CRC must be counted in Counters.BusCrcErrors and must never raise
 * AbyssPacketReceived. An intact packet must raise the event exactly once and leave the counter at
 * zero.
 */
using System.Threading;
using System.Threading.Tasks;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Tests.TestSupport;
using Xunit;

namespace NortaRio.Bridge.Tests.AbyssBus;

public class BusCrcTests
{
    private const ulong ControllerId = 0x1E5E080000000001;

    /// <summary>
    /// The bytes are copied first, so the packet itself is unchanged. XOR with 0xFF flips all eight
    /// bits, so the byte at that offset always differs.
    /// </summary>
    private static byte[] Corrupt(AbyssPacket packet, int at)
    {
        var bytes = packet.AsSpan().ToArray();
        bytes[at] ^= 0xFF;
        return bytes;
    }

    [Fact]
    public async Task APacketWhoseCrcDoesNotMatchNeverReachesAnyone()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var seen = 0;
        // The handler runs off the test thread, so the count is kept with Interlocked and read
        // back with Volatile.Read.
        service.AbyssPacketReceived += (_, _) => Interlocked.Increment(ref seen);

        var packet = AbyssPacket.CreateCompact((AbyssPacketType)0x63, new byte[8], ControllerId);
        // One flipped byte at offset 4 is enough for the CRC check to fail.
        transport.SendUnsolicited(WrapperType.Abyss, Corrupt(packet, 4));

        // The packet is handled off the test thread, so this waits for it to be counted; the same
        // step that counts it decides the event, so nothing can be raised for it afterwards.
        await Wait.Until(() => service.Counters.BusCrcErrors == 1, "the bad packet to be counted");

        Assert.Equal(0, Volatile.Read(ref seen));
        Assert.Equal(1, service.Counters.BusCrcErrors);
    }

    [Fact]
    public async Task AGoodPacketStillArrives()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var seen = 0;
        service.AbyssPacketReceived += (_, _) => Interlocked.Increment(ref seen);

        var packet = AbyssPacket.CreateCompact((AbyssPacketType)0x63, new byte[8], ControllerId);
        transport.SendUnsolicited(WrapperType.Abyss, packet.AsSpan().ToArray());

        await Wait.Until(() => Volatile.Read(ref seen) > 0, "the packet to arrive");
        // After the first arrival, a further 50 ms gives a duplicate delivery time to show up
        // before the count is checked.
        await Task.Delay(50);

        Assert.Equal(1, Volatile.Read(ref seen));
        // The counter must stay at zero, so the good packet did not take the CRC-error path as
        // well.
        Assert.Equal(0, service.Counters.BusCrcErrors);
    }
}
