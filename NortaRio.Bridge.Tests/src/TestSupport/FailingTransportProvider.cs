using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge.Tests.TestSupport;

/// <summary>
/// A transport provider whose every operation fails with the exception it was given — used to make one of
/// several providers broken in the kind of way a real platform genuinely is, where ordinarily they work too.
/// <see cref="AbyssBridgeService"/> here treats a broken provider the way it treats Bluetooth on a box with no
/// Bluetooth adapter at all: it takes that one out of contention and goes with the rest.
/// </summary>
public sealed class FailingTransportProvider : IBridgeTransportProvider
{
	public FailingTransportProvider(BridgeTransportKind kind, Exception error)
	{
		Kind = kind;
		_error = error;
	}

	private readonly Exception _error;

	public BridgeTransportKind Kind { get; }

	/// <summary>
	/// Reports support so the service actually calls it and meets the failure, rather than skipping
	/// the provider.
	/// </summary>
	public bool IsSupported => true;

	public Task<IReadOnlyList<BridgeEndpoint>> DiscoverAsync(TimeSpan duration, CancellationToken cancellationToken) =>
		Task.FromException<IReadOnlyList<BridgeEndpoint>>(_error);

	public Task<IBridgeTransport> ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken) =>
		Task.FromException<IBridgeTransport>(_error);
}
