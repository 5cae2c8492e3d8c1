namespace NortaRio.Bridge.Transports.Ble;

/// <summary>
/// Provides the BLE scanning and connecting of a transport.
/// </summary>
internal interface IBlePlatform
{
    /// <summary>Whether BLE can be used on this platform and runtime.</summary>
    bool IsSupported { get; }

    /// <summary>Scans for NUS advertisement for a given period of time.</summary>
    /// <param name="duration">The length of the scan.</param>
    /// <param name="cancellationToken">Cancels the scan.</param>
    /// <returns>The advertising NUS device currently visible.</returns>
    Task<IReadOnlyList<BleAdvertisement>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken);

    /// <summary>Connects to a device and discovers its NUS service.</summary>
    /// <param name="deviceId">The device identifier of an advertisement.</param>
    /// <param name="cancellationToken">Cancels the connect before the NUS service is discovered.</param>
    /// <returns>An open connection over the device's NUS pair of characteristics.</returns>
    Task<IBleNusConnection> ConnectAsync(string deviceId, CancellationToken cancellationToken);
}
