/*
 * Tests that send and receive Abyss packets through AbyssBridgeService. Each test connects a
 * service through TestService.ConnectedAsync, either to a SimulatedBridge with a simulated
 * controller on its bus or to a ScriptedTransport whose FrameSent handler scripts the replies. The
 * tests cover how long a plain send takes, an ack round trip, a BadAck raised as an exception, a
 * missing ack that times out, and unsolicited bus traffic reaching subscribers.
 */
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Simulation;
using NortaRio.Bridge.Tests.TestSupport;
using NortaRio.Bridge.AbyssBus;

namespace NortaRio.Bridge.Tests.Service;

/// Sends and receives on the Abyss Bus itself: its own packets, and what a controller puts on the
/// bus on its own.
public class AbyssTrafficTests
{
    /// <summary>
    /// Serves as the simulated controller's id and as the sender that acks are awaited from, so a
    /// reply only counts when its SenderId matches this value.
    /// </summary>
    private const ulong ControllerId = 0x1E5E_0800_0000_0001UL;

    [Fact]
    public async Task SendingWaitsForThePacketToGoOutOnTheBus()
    {
        // busTime of 120 ms sets how long a packet spends on the simulated bus; the assertion
        // below allows 20 ms of slack for timer resolution.
        var bridge = new SimulatedBridge(deviceId: 0xA0B1_C2D3_E4F5UL,
            busTime: TimeSpan.FromMilliseconds(120));
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);

        var started = System.Diagnostics.Stopwatch.StartNew();
        // No ack is awaited here, so the elapsed time measures only how long the send itself takes
        // to return.
        await service.SendAbyssPacketAsync(AbyssPacketType.CtrlTick, ReadOnlyMemory<byte>.Empty);
        Assert.True(started.ElapsedMilliseconds >= 100, $"Returned after only {started.ElapsedMilliseconds}ms");
    }

    [Fact]
    public async Task AControllerAcksWhatItWasSent()
    {
        var controller = new SimulatedPc800(ControllerId);
        // A busTime of zero keeps the ack round trip from waiting on simulated bus time.
        var bridge = new SimulatedBridge(0xA0B1_C2D3_E4F5UL, [controller],
            busTime: TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);

        AbyssPacket ack = await service.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.Identify, ReadOnlyMemory<byte>.Empty, ControllerId);

        Assert.Equal(AbyssPacketType.Ack, ack.Type);
        Assert.Equal(ControllerId, ack.SenderId);
    }

    [Fact]
    public async Task ARejectionIsReportedAsABadAck()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);

        // The handler is attached after connecting, so it sees only frames sent by the call under
        // test.
        transport.FrameSent += frame =>
        {
            if (frame.RequestType != WrapperType.Abyss) return;
            // A wrapper-level Ok status says the bridge took the packet; the controller's answer
            // then arrives separately as unsolicited Abyss traffic.
            transport.ReplyWith(WrapperType.Abyss, [(byte)WrapperStatus.Ok]);
            // The BadAck payload names the rejected packet type, Identify, followed by a zero
            // byte. It comes from ControllerId, so it matches the ack being awaited.
            AbyssPacket nak = AbyssPacket.Create(AbyssPacketType.BadAck, [(byte)AbyssPacketType.Identify, 0], ControllerId);
            transport.SendUnsolicited(WrapperType.Abyss, nak.AsSpan().ToArray());
        };

        await Assert.ThrowsAsync<AbyssBadAckException>(() =>
            service.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.Identify, ReadOnlyMemory<byte>.Empty, ControllerId));
    }

    [Fact]
    public async Task AnAckThatNeverComesTimesOut()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);

        // Only the wrapper-level Ok is scripted and no ack follows, so the wait runs out and ends
        // in BridgeTimeoutException.
        transport.FrameSent += frame =>
        {
            if (frame.RequestType == WrapperType.Abyss)
                transport.ReplyWith(WrapperType.Abyss, [(byte)WrapperStatus.Ok]);
        };

        await Assert.ThrowsAsync<BridgeTimeoutException>(() =>
            service.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.Identify, ReadOnlyMemory<byte>.Empty, ControllerId));
    }

    [Fact]
    public async Task BusTrafficIsHandedToSubscribers()
    {
        var controller = new SimulatedPc800(ControllerId);
        var bridge = new SimulatedBridge(0xA0B1_C2D3_E4F5UL, [controller], busTime: TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using AbyssBridgeService service = await TestService.ConnectedAsync(transport);

        var seen = new List<AbyssPacketType>();
        // The event may run on another thread than the test, so the list is locked both here and
        // in the polling condition.
        service.AbyssPacketReceived += (_, e) => { lock (seen) seen.Add(e.Packet.Type); };

        // The Boot packet appears on the bus with no request from the service. It must still be
        // raised through AbyssPacketReceived.
        bridge.DeliverFromBus(controller.Boot());
        // Wait.Until polls every 5 ms for up to 10 s, so the test ends as soon as the first packet
        // is recorded.
        await Wait.Until(() => { lock (seen) { return seen.Count > 0; } }, "the BOOT packet");

        Assert.Equal(AbyssPacketType.Boot, seen[0]);
    }
}
