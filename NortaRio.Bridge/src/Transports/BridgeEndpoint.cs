namespace NortaRio.Bridge.Transports;

/// <summary>
/// One Bridge that can be connected to: the transport it is reached over, the id that transport
/// knows it by (a port name or a Bluetooth device id), and a name to show.
/// </summary>
public sealed record BridgeEndpoint(BridgeTransportKind Kind, string Id, string DisplayName)
{
	/// <summary>Signal strength in dBm, for Bluetooth endpoints.</summary>
	public int? Rssi { get; init; }

	/// <summary>Whether this endpoint is known to be a Bridge (it answered a PING, or advertised the Bridge's service).</summary>
	public bool IsConfirmedBridge { get; init; }

	/// <summary>Whether this is a USB serial port, as opposed to a built-in one.</summary>
	public bool IsUsbSerial { get; init; }

	public ushort? UsbVendorId { get; init; }

	public ushort? UsbProductId { get; init; }

	public string? UsbSerialNumber { get; init; }

	/// <summary>
	/// The same Bridge is the same transport and id, however much else was learned about it, so a
	/// confirmed copy still equals the endpoint it was found as.
	/// </summary>
	public bool Equals(BridgeEndpoint? other) =>
		other is not null && Kind == other.Kind && Id == other.Id;

	public override int GetHashCode() => HashCode.Combine(Kind, Id);
}
