/*
 * Tests the handshake and connection state of AbyssBridgeService. Options wraps a single transport
 * in a FixedTransportProvider and sets 300 ms timeouts, so the failing cases finish quickly. The
 * cases are: the BridgeInfo from a simulated bridge, the announced state sequence, skipping boot
 * text before the reply, refusing protocol version 2, giving up after three unanswered pings,
 * retrying a dropped first ping, a clean disconnect that does not raise ConnectionLost, and a call
 * made before connecting.
 */
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Simulation;
using NortaRio.Bridge.Tests.TestSupport;
using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge.Tests.Service;

public class ConnectTests
{
    private static AbyssBridgeServiceOptions Options(IBridgeTransport transport) => new()
    {
        TransportProviders = [new FixedTransportProvider(transport, BridgeTransportKind.Serial)],
        HandshakeReplyTimeout = TimeSpan.FromMilliseconds(300),
        ReplyTimeout = TimeSpan.FromMilliseconds(300),
        DefaultAckTimeout = TimeSpan.FromMilliseconds(300),
        LateReplyGrace = TimeSpan.FromMilliseconds(20),
    };

    [Fact]
    public async Task ConnectingReportsWhatTheBridgeSaid()
    {
        // A null controller list leaves the bus empty, which the handshake does not need.
        var bridge = new SimulatedBridge(0x1234, null, busTime: TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using AbyssBridgeService service = new(Options(transport));

        BridgeInfo info = await service.ConnectAsync(transport.Endpoint);

        // With no protocolVersion given, the simulated bridge reports 1, the version this service
        // accepts.
        Assert.Equal(1, info.ProtocolVersion);
        Assert.Equal(0x1234UL, info.DeviceId);
        Assert.Equal(BridgeConnectionState.Connected, service.State);
        // SenderId is taken from the device id that the bridge reported during the handshake.
        Assert.Equal(0x1234UL, service.SenderId);
    }

    [Fact]
    public async Task StateChangesAreAnnounced()
    {
        var bridge = new SimulatedBridge(0xA0B1_C2D3_E4F5UL, busTime: TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using AbyssBridgeService service = new(Options(transport));

        var states = new List<BridgeConnectionState>();
        service.StateChanged += (_, e) => states.Add(e.State);

        await service.ConnectAsync(transport.Endpoint);

        // The expected sequence is exactly two announcements in this order, so the starting
        // Disconnected state is not announced.
        Assert.Equal(
            [BridgeConnectionState.Connecting, BridgeConnectionState.Connected],
            states);
    }

    /// A boot loader may have flooded the port with text before the reply; that must not stop a
    /// connection to a bridge that is actually there.
    [Fact]
    public async Task BootTextBeforeTheReplyIsSkipped()
    {
        var transport = new ScriptedTransport();
        transport.FrameSent += frame =>
        {
            if (frame.RequestType != WrapperType.Ping) return;
            // The text is pushed onto the same stream just before the ping reply, so the service
            // has to skip it to find the reply frame.
            transport.Receive(System.Text.Encoding.ASCII.GetBytes("ESP-ROM:esp32c3-api1-20210207"));
            // The test expects the device id 0xABCD from this reply to appear in BridgeInfo.
            transport.ReplyToPing(1, 1, 0xABCD);
        };
        await using AbyssBridgeService service = new(Options(transport));

        BridgeInfo info = await service.ConnectAsync(transport.Endpoint);

        Assert.Equal(0xABCDUL, info.DeviceId);
    }

    [Fact]
    public async Task ADifferentProtocolVersionIsRefused()
    {
        var bridge = new SimulatedBridge(0xA0B1_C2D3_E4F5UL, protocolVersion: 2,
            busTime: TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using AbyssBridgeService service = new(Options(transport));

        BridgeVersionMismatchException e = await Assert.ThrowsAsync<BridgeVersionMismatchException>(
            () => service.ConnectAsync(transport.Endpoint));

        // The exception carries the version the bridge reported, and a refused handshake leaves
        // the service Disconnected.
        Assert.Equal((byte)2, e.BridgeVersion);
        Assert.Equal(BridgeConnectionState.Disconnected, service.State);
    }

    /// A device that is not a bridge answers nothing; after a few pings it has to be given up on.
    [Fact]
    public async Task SomethingThatNeverAnswersIsGivenUpOn()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = new(Options(transport));

        await Assert.ThrowsAsync<BridgeNotRespondingException>(
            () => service.ConnectAsync(transport.Endpoint));

        // The transport never answers, so exactly three pings are expected before
        // BridgeNotRespondingException.
        Assert.Equal(3, transport.CountSent(WrapperType.Ping));
        Assert.Equal(BridgeConnectionState.Disconnected, service.State);
    }

    /// The first ping after a reset may go unanswered and must simply be asked again.
    [Fact]
    public async Task ADroppedFirstPingIsRetried()
    {
        var transport = new ScriptedTransport();
        transport.FrameSent += frame =>
        {
            if (frame.RequestType != WrapperType.Ping) return;
            // CountSent already includes the ping being handled. The first ping sees 1 and gets no
            // reply, and the second sees 2 and is answered.
            if (transport.CountSent(WrapperType.Ping) <= 1) return; // still programming the bus
            transport.ReplyToPing(1, 1, 0xABCD);
        };
        await using AbyssBridgeService service = new(Options(transport));

        await service.ConnectAsync(transport.Endpoint);

        Assert.Equal(BridgeConnectionState.Connected, service.State);
    }

    [Fact]
    public async Task DisconnectingDoesNotLookLikeALostLink()
    {
        var bridge = new SimulatedBridge(0xA0B1_C2D3_E4F5UL, busTime: TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using AbyssBridgeService service = new(Options(transport));

        int lost = 0;
        // Interlocked is used because the event may fire on another thread.
        service.ConnectionLost += (_, _) => Interlocked.Increment(ref lost);

        await service.ConnectAsync(transport.Endpoint);
        await service.DisconnectAsync();

        Assert.Equal(BridgeConnectionState.Disconnected, service.State);
        // An orderly DisconnectAsync must leave the count at zero.
        Assert.Equal(0, lost);
    }

    [Fact]
    public async Task CallsBeforeConnectingAreRefused()
    {
        var transport = new ScriptedTransport();
        await using AbyssBridgeService service = new(Options(transport));

        // ConnectAsync is never called, so the service refuses the ping with
        // BridgeNotConnectedException.
        await Assert.ThrowsAsync<BridgeNotConnectedException>(() => service.PingAsync());
    }
}
