/*
 * A scripted provider that hands back several prepared transports: each Add records the
 * transport's endpoint for discovery and maps its Id to that transport, and ConnectAsync looks the
 * transport up by the chosen endpoint's Id without connecting anything.
 */
using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge.Tests.TestSupport;

/// <summary>
/// Like <see cref="FixedTransportProvider"/> but reports several endpoints at once, each resolved to its own
/// already-wired transport.
/// </summary>
public sealed class MultiTransportProvider : IBridgeTransportProvider
{
	private readonly Dictionary<string, IBridgeTransport> _transports = new();
	private readonly List<BridgeEndpoint> _endpoints = new();

	public BridgeTransportKind Kind => BridgeTransportKind.Serial;

	public bool IsSupported => true;

	public MultiTransportProvider Add(IBridgeTransport transport)
	{
		_endpoints.Add(transport.Endpoint);
		// Adding two transports with the same Id lists the endpoint twice, but the later transport
		// wins; an unknown Id makes ConnectAsync throw KeyNotFoundException.
		_transports[transport.Endpoint.Id] = transport;
		return this;
	}

	public Task<IReadOnlyList<BridgeEndpoint>> DiscoverAsync(TimeSpan duration, CancellationToken cancellationToken) =>
		Task.FromResult<IReadOnlyList<BridgeEndpoint>>(_endpoints.ToList());

	public Task<IBridgeTransport> ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken) =>
		Task.FromResult(_transports[endpoint.Id]);
}
