using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge;

/// <summary>
/// What <see cref="IAbyssBridgeService.DiscoverAsync"/> looks for.
/// </summary>
public sealed class BridgeDiscoveryOptions
{
	/// <summary>Only this transport, or every supported one when null.</summary>
	public BridgeTransportKind? Kind { get; init; }

	/// <summary>How long to scan for Bluetooth Bridges.</summary>
	public TimeSpan BleScanDuration { get; init; } = TimeSpan.FromSeconds(5);

	/// <summary>Whether to PING serial ports to find out which ones are Bridges.</summary>
	public bool ProbeSerialPorts { get; init; } = true;

	/// <summary>Whether serial ports that didn't answer the PING are still listed.</summary>
	public bool IncludeUnconfirmedSerialPorts { get; init; }
}

/// <summary>
/// The Bridges found, and each transport whose search failed with why.
/// </summary>
public sealed record BridgeDiscoveryResult(
	IReadOnlyList<BridgeEndpoint> Endpoints,
	IReadOnlyDictionary<BridgeTransportKind, Exception> Failures);
