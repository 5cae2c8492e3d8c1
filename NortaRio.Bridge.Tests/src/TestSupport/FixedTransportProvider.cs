using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge.Tests.TestSupport;

/// <summary>
/// A transport "provider" the tests can script directly by handing it the transport in advance:
/// <see cref="DiscoverAsync"/> reports the transport's own endpoint (whatever it is), and
/// <see cref="ConnectAsync"/> simply returns the transport without connecting it. None of the real
/// transport-framing is being tested here; it gets its own dedicated suites.
/// </summary>
public sealed class FixedTransportProvider : IBridgeTransportProvider
{
	private readonly IBridgeTransport _transport;
	private readonly BridgeTransportKind _kind;

	public FixedTransportProvider(IBridgeTransport transport, BridgeTransportKind kind = BridgeTransportKind.Serial)
	{
		_transport = transport;
		_kind = kind;
	}

	public BridgeTransportKind Kind => _kind;

	public bool IsSupported => true;

	/// <summary>
	/// Always exactly one endpoint, the transport's own, whatever duration or token is passed.
	/// </summary>
	public Task<IReadOnlyList<BridgeEndpoint>> DiscoverAsync(TimeSpan duration, CancellationToken cancellationToken) =>
		Task.FromResult<IReadOnlyList<BridgeEndpoint>>(new[] { _transport.Endpoint });

	/// <summary>
	/// The requested endpoint is ignored and the same transport instance comes back on every call,
	/// already connected.
	/// </summary>
	public Task<IBridgeTransport> ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken) =>
		Task.FromResult(_transport);
}
