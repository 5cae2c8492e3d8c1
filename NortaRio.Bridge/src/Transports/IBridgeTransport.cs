namespace NortaRio.Bridge.Transports;

/// <summary>
/// An open byte link to one Bridge. Bytes arrive through <see cref="BytesReceived"/> in whatever
/// pieces the link delivers them; <see cref="Disconnected"/> fires once when the link goes away by
/// itself.
/// </summary>
public interface IBridgeTransport : IAsyncDisposable
{
	/// <summary>The endpoint this transport is connected to.</summary>
	BridgeEndpoint Endpoint { get; }

	bool IsConnected { get; }

	/// <summary>The most bytes one write can carry. Links without a limit take everything.</summary>
	int LargestSingleWrite => int.MaxValue;

	/// <summary>Raised with received bytes; the memory is only valid during the call.</summary>
	event Action<ReadOnlyMemory<byte>>? BytesReceived;

	/// <summary>Raised once, with the reason, when the link is lost.</summary>
	event Action<string>? Disconnected;

	/// <summary>Writes the bytes and completes once the link has taken them.</summary>
	ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

	/// <summary>
	/// Writes bytes nothing will answer. Links that can't write without an answer just write them
	/// the ordinary way.
	/// </summary>
	ValueTask SendUnacknowledgedAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) =>
		SendAsync(data, cancellationToken);
}
