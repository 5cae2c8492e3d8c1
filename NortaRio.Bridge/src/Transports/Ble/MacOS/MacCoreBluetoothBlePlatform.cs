using System.Runtime.Versioning;

namespace NortaRio.Bridge.Transports.Ble.MacOS;

/// <summary>The Bridge link over CoreBluetooth, on macOS.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacCoreBluetoothBlePlatform : IBlePlatform
{
    // The central is made when first used, so an ordinary transport that never comes near BLE does
    // not switch the radio on.
    private readonly Lazy<CoreBluetoothCentral> _central = new(() => new CoreBluetoothCentral());

    /// <summary>
    /// The CoreBluetooth central is only reached through _central.Value, so checking support does
    /// not create it.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsMacOS();

    public Task<IReadOnlyList<BleAdvertisement>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken) =>
        _central.Value.ScanAsync(duration, cancellationToken);

    public async Task<IBleNusConnection> ConnectAsync(string deviceId, CancellationToken cancellationToken) =>
        await _central.Value.ConnectAsync(deviceId, cancellationToken).ConfigureAwait(false);
}
