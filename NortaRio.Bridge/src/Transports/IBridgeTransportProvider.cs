namespace NortaRio.Bridge.Transports;

/// <summary>
/// Discovers bridges and connects to them over one kind of transport.
/// </summary>
public interface IBridgeTransportProvider
{
    /// <summary>The transport kind this provider handles.</summary>
    BridgeTransportKind Kind { get; }

    /// <summary>Whether the transport can be used on this platform.</summary>
    bool IsSupported { get; }

    /// <summary>Discovers bridge endpoints for a given period of time.</summary>
    Task<IReadOnlyList<BridgeEndpoint>> DiscoverAsync(TimeSpan duration, CancellationToken cancellationToken);

    /// <summary>Connects to a bridge endpoint.</summary>
    Task<IBridgeTransport> ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken);
}
