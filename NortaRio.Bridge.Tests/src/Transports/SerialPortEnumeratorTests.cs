using NortaRio.Bridge.Transports.Serial;

namespace NortaRio.Bridge.Tests.Transports;

// The port's id and USB details are what a person recognises — "the device plugged in as ttyACM0" is not
// something anyone knows at a glance
public class SerialPortEnumeratorTests : IDisposable
{
	/// <summary>
	/// A fresh directory per instance keeps parallel tests from seeing each other's ports; Dispose
	/// removes it.
	/// </summary>
	private readonly string _root = Path.Combine(Path.GetTempPath(), "abyss-sysfs-" + Guid.NewGuid().ToString("N"));

	private void GivenPort(string name, string? vendorId = null, string? productId = null,
		string? serial = null, string? product = null)
	{
		// Mirrors the class/tty/<name> layout that ReadLinuxPort is pointed at via _root, with a
		// device folder under each node.
		var node = Path.Combine(_root, "class", "tty", name);
		Directory.CreateDirectory(Path.Combine(node, "device"));
		if (vendorId != null)
		{
			// The trailing newline matches how the system tree's files end, so the reader must
			// trim it.
			File.WriteAllText(Path.Combine(node, "idVendor"), vendorId + "\n");
		}

		if (productId != null)
		{
			File.WriteAllText(Path.Combine(node, "idProduct"), productId + "\n");
		}

		if (serial != null)
		{
			File.WriteAllText(Path.Combine(node, "serial"), serial + "\n");
		}

		if (product != null)
		{
			File.WriteAllText(Path.Combine(node, "product"), product + "\n");
		}
	}

	[Fact]
	public void ReadsTheUsbDetailsOfAPort()
	{
		GivenPort("ttyACM0", vendorId: "303a", productId: "1001", serial: "PP0001", product: "Abyss Bridge");

		var port = SerialPortEnumerator.ReadLinuxPort(_root, "/dev/ttyACM0");

		Assert.True(port.IsUsb);
		// idVendor and idProduct are read as hexadecimal: "303a" becomes 0x303a.
		Assert.Equal((ushort) 0x303a, port.VendorId);
		Assert.Equal((ushort) 0x1001, port.ProductId);
		Assert.Equal("PP0001", port.SerialNumber);
		// 303a is Espressif, which is what the current Abyss Bridge reports — a port there is worth offering
		Assert.True(KnownBridgeUsbIds.LooksLikeBridge(port));
	}

	[Fact]
	public void APortWithNoUsbDetailsIsStillListed()
	{
		// A port with only the device folder and no USB files, as a built-in serial port looks.
		GivenPort("ttyS0");

		var port = SerialPortEnumerator.ReadLinuxPort(_root, "/dev/ttyS0");

		Assert.False(port.IsUsb);
		Assert.Null(port.VendorId);
		Assert.False(KnownBridgeUsbIds.LooksLikeBridge(port));
	}

	[Fact]
	public void APortThatIsNotThereIsHarmless()
	{
		// No node is created, so a port that has vanished must still come back named, not throw.
		var port = SerialPortEnumerator.ReadLinuxPort(_root, "/dev/ttyUSB9");

		Assert.Equal("/dev/ttyUSB9", port.PortName);
		Assert.False(port.IsUsb);
	}

	public void Dispose()
	{
		if (Directory.Exists(_root))
		{
			Directory.Delete(_root, recursive: true);
		}
	}
}
