using System;
using System.Threading;
using System.Threading.Tasks;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Events;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Tests.TestSupport;
using Xunit;

namespace NortaRio.Bridge.Tests.Service;

public class DisconnectTests
{
    [Fact]
    public async Task LosingTheLinkFailsWhateverWasWaiting()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        // The request is started but not awaited, so it is still pending when the link drops.
        var request = service.GetStatsAsync();

        transport.Drop();

        await Assert.ThrowsAsync<BridgeNotConnectedException>(() => request);
    }

    [Fact]
    public async Task LosingTheLinkIsReportedOnce()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        var lost = 0;
        service.ConnectionLost += (_, _) => Interlocked.Increment(ref lost);

        transport.Drop();
        // A second drop must not raise the event or change the state a second time.
        transport.Drop();

        // The event may be raised off the test thread, so the test waits for it before checking
        // that the count stayed at one.
        await Wait.Until(() => Volatile.Read(ref lost) > 0, "the connection lost event");

        Assert.Equal(1, Volatile.Read(ref lost));
        Assert.Equal(BridgeConnectionState.Disconnected, service.State);
    }

    [Fact]
    public async Task NothingCanBeSentAfterTheLinkDrops()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        transport.Drop();
        // Waiting for Disconnected makes sure the ping below is refused by the service's state
        // rather than racing the drop.
        await Wait.Until(() => service.State == BridgeConnectionState.Disconnected, "the disconnected state");

        await Assert.ThrowsAsync<BridgeNotConnectedException>(() => service.PingAsync());
    }

    [Fact]
    public async Task ALostLinkIsStillThrownAway()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        transport.Drop();

        // The service closes a link that has gone away, even if nothing ever disposes it.
        await transport.Disposed.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ARequestCaughtByTheLinkDroppingStillReportsWhatWentWrong()
    {
        // A reply that never comes and a link that never notices fail the same way. What failed has to
        // still be told, or the user ends up puzzling over a device that answers exactly half the time.
        var transport = new ScriptedTransport();
        // A 1.5 s grace after the reply timeout, with the drop as soon as the timeout is counted,
        // leaves the request still pending when the link goes.
        await using var service = await TestService.ConnectedAsync(
            transport,
            requestTimeout: TimeSpan.FromSeconds(1.5));

        var request = service.GetStatsAsync();

        await Wait.Until(() => service.Counters.Timeouts == 1, "the request to time out");
        transport.Drop();
        // Waiting for the transport to be disposed makes sure the drop has been fully handled
        // before the request's outcome is checked.
        await transport.Disposed.WaitAsync(TimeSpan.FromSeconds(5));

        // Here the request fails with a timeout rather than a not-connected error, unlike the
        // immediate drop in the first test.
        await Assert.ThrowsAsync<BridgeTimeoutException>(() => request);
    }

    [Fact]
    public async Task AWaiterIsFailedWhenTheLinkDrops()
    {
        var transport = new ScriptedTransport();
        await using var service = await TestService.ConnectedAsync(transport);

        // The 5 s timeout is far longer than the test runs, so only the drop can end this wait.
        var waiting = service.WaitForAbyssPacketAsync(_ => true, TimeSpan.FromSeconds(5));

        transport.Drop();

        await Assert.ThrowsAsync<BridgeNotConnectedException>(() => waiting);
    }
}
