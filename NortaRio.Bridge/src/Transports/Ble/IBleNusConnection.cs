namespace NortaRio.Bridge.Transports.Ble;

/// <summary>
/// An open link to a Bridge already talking the Nordic UART service.
/// <see cref="BleTransport"/> frames AbyssDMV over it; the backends supply it. Kept free of any
/// platform type, so that it can be tested on the machine that builds the software.
/// </summary>
internal interface IBleNusConnection : IAsyncDisposable
{
    /// <summary>The most bytes one write carries.</summary>
    int MaxWriteLength { get; }

    /// <summary>
    /// How many writes without response may be outstanding alongside one another. On some adapters
    /// they stop being carried once there are too many outstanding, which is why it defaults to one.
    /// </summary>
    int MostWritesInFlight => 1;

    /// <summary>
    /// Raised on a radio thread, not the caller's.
    /// </summary>
    event Action<byte[]> Notified;
    event Action<string> Disconnected;

    Task WriteAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken);
    /// <summary>
    /// By default an unacknowledged write is an acknowledged one; backends override it to use the
    /// real option.
    /// </summary>
    Task WriteUnacknowledgedAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken) => WriteAsync(chunk, cancellationToken);
}
