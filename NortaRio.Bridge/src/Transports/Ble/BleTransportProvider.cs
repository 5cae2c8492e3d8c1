/*
 * Finds and opens Bridge links over Bluetooth LE, leaving all radio work to a platform object that
 * BlePlatformFactory picks unless the internal constructor is given one. Discovery turns scan
 * results into endpoints, strongest signal first; connecting opens the endpoint's id and wraps the
 * link in a BleTransport.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NortaRio.Bridge;

namespace NortaRio.Bridge.Transports.Ble;

public sealed class BleTransportProvider : IBridgeTransportProvider
{
    private readonly IBlePlatform _platform;

    public BleTransportProvider()
        : this(BlePlatformFactory.Create()) { }

    internal BleTransportProvider(IBlePlatform platform)
    {
        _platform = platform;
    }

    public BridgeTransportKind Kind => BridgeTransportKind.Ble;
    public bool IsSupported => _platform.IsSupported;

    public async Task<IReadOnlyList<BridgeEndpoint>> DiscoverAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        var found = await _platform.ScanAsync(duration, cancellationToken).ConfigureAwait(false);
        // Higher RSSI sorts first, so -40 comes before -70; every result is marked a confirmed
        // Bridge without any name check here.
        return found
            .OrderByDescending(d => d.Rssi)
            .Select(d => new BridgeEndpoint(BridgeTransportKind.Ble, d.Id, d.Name) { Rssi = d.Rssi, IsConfirmedBridge = true })
            .ToList();
    }

    public async Task<IBridgeTransport> ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken)
    {
        var connection = await _platform.ConnectAsync(endpoint.Id, cancellationToken).ConfigureAwait(false);
        return new BleTransport(connection, endpoint);
    }
}
