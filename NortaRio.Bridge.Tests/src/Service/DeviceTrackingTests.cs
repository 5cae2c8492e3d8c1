/*
 * Tests for how the bridge service builds its list of bus devices from packets that a
 * SimulatedBridge delivers. A boot packet adds a device with its model and raises BusDeviceSeen
 * once, and polling returns the controllers that answer. Packets with the service's own sender id
 * or a zero sender id are ignored, the list can be cleared, and a repeated packet raises the
 * device's packet count without a second announcement. Each test wraps a simulated bridge in a
 * transport and connects a TestService before delivering packets. Packets are handled off the test
 * thread, so the tests wait with Wait.Until.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Events;
using NortaRio.Bridge.Simulation;
using NortaRio.Bridge.Tests.TestSupport;
using Xunit;

namespace NortaRio.Bridge.Tests.Service;

public class DeviceTrackingTests
{
    /// <summary>
    /// Fixed controller ids that the assertions compare device ids against.
    /// </summary>
    private const ulong FirstId = 0x1E5E080000000001;
    private const ulong SecondId = 0x1E5E080000000002;

    [Fact]
    public async Task ABootPacketAddsTheDeviceWithItsModel()
    {
        var controller = new SimulatedPc800(FirstId);
        var bridge = new SimulatedBridge(0xA0B1C2D3E4F5, new[] { controller }, busTime: System.TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using var service = await TestService.ConnectedAsync(transport);

        var announced = 0;
        // The handler can run on another thread than the test, so the counter is raised with
        // Interlocked and read with Volatile.Read.
        service.BusDeviceSeen += (_, _) => Interlocked.Increment(ref announced);

        bridge.DeliverFromBus(controller.Boot());
        // Packets are handled off the test thread, so the test waits for the device rather than
        // checking at once; the announcement is raised just after the device is listed.
        await Wait.Until(() => service.BusDevices.Count == 1 && Volatile.Read(ref announced) > 0, "the device to be tracked");

        var device = service.BusDevices[0];
        Assert.Equal(FirstId, device.Id);
        Assert.Equal(800, device.Model.ModelNumber);
        Assert.Equal(1, Volatile.Read(ref announced));   // a brand new device, announced once
    }

    [Fact]
    public async Task PollingFindsEveryControllerThatAnswers()
    {
        var bridge = new SimulatedBridge(
            0xA0B1C2D3E4F5,
            new[] { new SimulatedPc800(FirstId), new SimulatedPc800(SecondId) },
            busTime: System.TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using var service = await TestService.ConnectedAsync(transport);

        // Only controllers that answer within the one-second window are returned.
        var devices = await service.PollBusAsync(System.TimeSpan.FromSeconds(1));

        // Assert.Equal compares the two sequences element by element, so the poll must list
        // FirstId before SecondId, not merely contain both.
        Assert.Equal(new[] { FirstId, SecondId }, devices.Select(d => d.Id));
    }

    [Fact]
    public async Task OurOwnPacketsAreNotTrackedAsDevices()
    {
        // Nothing replies, so the loop stays quiet. Packets that carry our own source id, or no source id
        // at all, must never be turned into a device.
        var bridge = new SimulatedBridge(0xBEEF, null, busTime: System.TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using var service = await TestService.ConnectedAsync(transport);

        // The sender id matches the id the simulated bridge was built with, which makes this the
        // service's own packet.
        bridge.DeliverFromBus(AbyssPacket.Create(AbyssPacketType.Boot, new byte[0], senderId: 0xBEEF));
        // A zero sender id is the case of a packet with no source id.
        bridge.DeliverFromBus(AbyssPacket.Create(AbyssPacketType.Boot, new byte[0], senderId: 0));

        // A negative check has no condition to wait on, so the test gives the handler a fixed 100
        // ms before asserting.
        await Task.Delay(100);

        Assert.Empty(service.BusDevices);
    }

    [Fact]
    public async Task DevicesCanBeCleared()
    {
        var controller = new SimulatedPc800(FirstId);
        var bridge = new SimulatedBridge(0xA0B1C2D3E4F5, new[] { controller }, busTime: System.TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using var service = await TestService.ConnectedAsync(transport);

        bridge.DeliverFromBus(controller.Boot());
        await Wait.Until(() => service.BusDevices.Count == 1, "the device to be tracked");

        service.ClearBusDevices();

        // No wait is needed here, because the test relies on ClearBusDevices emptying the list
        // before it returns.
        Assert.Empty(service.BusDevices);
    }

    [Fact]
    public async Task SeeingADeviceAgainDoesNotAnnounceItAgain()
    {
        var controller = new SimulatedPc800(FirstId);
        var bridge = new SimulatedBridge(0xA0B1C2D3E4F5, new[] { controller }, busTime: System.TimeSpan.Zero);
        await using var transport = new SimulatedBridgeTransport(bridge);
        await using var service = await TestService.ConnectedAsync(transport);

        var announced = 0;
        service.BusDeviceSeen += (_, _) => Interlocked.Increment(ref announced);

        bridge.DeliverFromBus(controller.Boot());
        await Wait.Until(() => service.BusDevices.Count == 1, "the device to be tracked");

        bridge.DeliverFromBus(controller.Boot());
        // Waiting for the packet count to reach 2 proves the second boot was handled, so the
        // announcement count below is read after both packets.
        await Wait.Until(() => service.BusDevices[0].PacketCount == 2, "the second packet");

        Assert.Equal(1, Volatile.Read(ref announced));
    }
}
