/*
 * Tests for AbyssBridgeService.DiscoverAsync over scripted serial transports. A port that answers
 * pings is offered as a confirmed bridge, and a silent port is left out unless unconfirmed ports
 * are asked for. The connected bridge is listed without being probed again, and turning probing
 * off means no ping is sent. A failing provider is recorded in Failures under its transport kind
 * without hiding the other endpoints, and a port built with opensFreeSerialPorts false is never
 * pinged. Answering builds a responsive port, and Options builds the service settings every test
 * shares.
 */
using System;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Tests.TestSupport;
using NortaRio.Bridge.Transports;
using Xunit;

namespace NortaRio.Bridge.Tests.Service;

public class DiscoveryTests
{
    /// <summary>
    /// Subscribes to FrameSent so that every ping the service sends is answered at once; frames of
    /// any other type get no reply.
    /// </summary>
    private static ScriptedTransport Answering(string id)
    {
        var transport = new ScriptedTransport(id);
        transport.FrameSent += frame =>
        {
            if (frame.RequestType == WrapperType.Ping)
                transport.ReplyToPing(1, 1, 0xABCD);
        };
        return transport;
    }

    /// <summary>
    /// The short probe timeout keeps a port that never answers from slowing the tests down, yet
    /// leaves a loaded machine time to pass the answer of one that does.
    /// </summary>
    private static AbyssBridgeServiceOptions Options(params IBridgeTransportProvider[] providers) =>
        new()
        {
            TransportProviders = providers,
            SerialProbeTimeout = TimeSpan.FromSeconds(2),
            LateReplyGrace = TimeSpan.FromMilliseconds(20),
        };

    [Fact]
    public async Task OnlyThePortThatAnswersIsOffered()
    {
        var provider = new MultiTransportProvider()
            .Add(Answering("COM3"))
            .Add(new ScriptedTransport("COM4"));

        await using var service = new AbyssBridgeService(Options(provider));

        var result = await service.DiscoverAsync();

        // Assert.Single fails if COM4 is also listed, so this checks that a silent port is dropped
        // by default.
        var endpoint = Assert.Single(result.Endpoints);
        Assert.Equal("COM3", endpoint.Id);
        Assert.True(endpoint.IsConfirmedBridge);
    }

    [Fact]
    public async Task EveryPortCanBeKeptWhenAsked()
    {
        var provider = new MultiTransportProvider()
            .Add(Answering("COM3"))
            .Add(new ScriptedTransport("COM4"));

        await using var service = new AbyssBridgeService(Options(provider));

        var result = await service.DiscoverAsync(new BridgeDiscoveryOptions { IncludeUnconfirmedSerialPorts = true });

        Assert.Equal(2, result.Endpoints.Count);
        // Both ports are kept, and exactly one of them is confirmed, so COM4 is listed but marked
        // unconfirmed.
        Assert.Single(result.Endpoints, e => e.IsConfirmedBridge);
    }

    [Fact]
    public async Task TheBridgeInUseIsStillOffered()
    {
        var inUse = Answering("COM3");
        await using var service = new AbyssBridgeService(Options(new MultiTransportProvider().Add(inUse)));
        await service.ConnectAsync(inUse.Endpoint);

        var result = await service.DiscoverAsync();

        // The port in use isn't probed again, yet it is still listed as the Bridge it is.
        Assert.True(Assert.Single(result.Endpoints).IsConfirmedBridge);
    }

    [Fact]
    public async Task NothingIsOpenedWhenProbingIsTurnedOff()
    {
        var quiet = new ScriptedTransport("COM4");
        var provider = new MultiTransportProvider().Add(quiet);

        await using var service = new AbyssBridgeService(Options(provider));

        var result = await service.DiscoverAsync(new BridgeDiscoveryOptions { ProbeSerialPorts = false });

        Assert.Single(result.Endpoints);
        // Zero pings sent shows that no probe went out, yet the port is still listed from
        // enumeration alone.
        Assert.Equal(0, quiet.CountSent(WrapperType.Ping));
    }

    [Fact]
    public async Task OneTransportFailingDoesNotHideTheOthers()
    {
        var working = Answering("COM3");
        var provider = new MultiTransportProvider().Add(working);
        // This provider throws a Bluetooth-off exception for the Ble kind, and the test expects it
        // in Failures while the serial endpoint is still returned.
        var failing = new FailingTransportProvider(
            BridgeTransportKind.Ble,
            new BlePlatformUnavailableException(BleUnavailableReason.BluetoothOff, "Bluetooth is switched off"));

        await using var service = new AbyssBridgeService(Options(provider, failing));

        var result = await service.DiscoverAsync();

        Assert.Single(result.Endpoints);
        Assert.True(result.Failures.ContainsKey(BridgeTransportKind.Ble));
    }

    [Fact]
    public async Task ABuiltInPortIsLeftAlone()
    {
        // Even with unconfirmed ports included, this port is expected to get no ping and to be
        // listed as unconfirmed.
        var builtIn = new ScriptedTransport("COM1", opensFreeSerialPorts: false);
        var provider = new MultiTransportProvider().Add(builtIn);

        await using var service = new AbyssBridgeService(Options(provider));

        var result = await service.DiscoverAsync(new BridgeDiscoveryOptions { IncludeUnconfirmedSerialPorts = true });

        Assert.Equal(0, builtIn.CountSent(WrapperType.Ping));
        var endpoint = Assert.Single(result.Endpoints);
        Assert.False(endpoint.IsConfirmedBridge);
    }
}
