using NortaRio.Bridge.Transports.Ble;
using NortaRio.Bridge.Transports.Serial;

namespace NortaRio.Bridge.Transports;

/// <summary>The transports a service uses when its options name none: USB serial and Bluetooth LE.</summary>
public static class DefaultTransportProviders
{
	public static IReadOnlyList<IBridgeTransportProvider> Create() =>
		[new SerialTransportProvider(), new BleTransportProvider()];
}
