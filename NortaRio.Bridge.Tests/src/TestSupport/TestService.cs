using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Simulation;
using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge.Tests.TestSupport;

/// <summary>
/// Helpers for wiring an <see cref="AbyssBridgeService"/> to a fake transport with short test-time timeouts.
/// </summary>
public static class TestService
{
	/// <summary>Options wired to <paramref name="transport"/> via a <see cref="FixedTransportProvider"/>, with
	/// reply/ack timeouts far shorter than the real ones, so failure cases finish in a few seconds, yet long
	/// enough that a reply on a heavily loaded machine is not mistaken for a lost one.</summary>
	public static AbyssBridgeServiceOptions Options(IBridgeTransport transport, TimeSpan? lateReplyGrace = null) =>
		new()
		{
			TransportProviders = new[] { (IBridgeTransportProvider) new FixedTransportProvider(transport) },
			HandshakeReplyTimeout = TimeSpan.FromSeconds(2),
			ReplyTimeout = TimeSpan.FromSeconds(2),
			SelfTestTimeout = TimeSpan.FromSeconds(2),
			DefaultAckTimeout = TimeSpan.FromSeconds(2),
			LateReplyGrace = lateReplyGrace ?? TimeSpan.FromMilliseconds(20)
		};

	/// <summary>Creates a service on <paramref name="transport"/> and connects it, with a LINK_STATUS
	/// reply scripted (sent whenever the service asks for one).</summary>
	public static async Task<AbyssBridgeService> ConnectedAsync(ScriptedTransport transport, TimeSpan? requestTimeout = null)
	{
		// Subscribed before connecting so the ping sent during ConnectAsync is answered only once
		// it has been written.
		transport.FrameSent += frame =>
		{
			// Only requests raise this: frames come from the service's own output, which carries
			// no replies here.
			if (frame.RequestType == WrapperType.Ping)
			{
				transport.ReplyToPing();
			}
		};
		var service = new AbyssBridgeService(Options(transport, requestTimeout));
		await service.ConnectAsync(transport.Endpoint);
		return service;
	}

	/// <summary>Creates a service on a simulated transport and connects it.</summary>
	public static async Task<AbyssBridgeService> ConnectedAsync(SimulatedBridgeTransport transport)
	{
		var service = new AbyssBridgeService(Options(transport));
		await service.ConnectAsync(transport.Endpoint);
		return service;
	}
}
