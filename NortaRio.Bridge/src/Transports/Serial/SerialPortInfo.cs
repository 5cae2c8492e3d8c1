namespace NortaRio.Bridge.Transports.Serial
{
    /// <summary>
    /// A serial port and, where the OS knows one, the USB device behind it.
    /// </summary>
    public sealed record SerialPortInfo(string PortName)
    {
        /// <summary>
        /// The USB vendor id, for ports that are USB-backed.
        /// </summary>
        public ushort? VendorId
        {
            // Null when the port isn't USB or its vendor id couldn't be read.
            get;
            init;
        }

        /// <summary>
        /// The USB product id, for ports that are USB-backed.
        /// </summary>
        public ushort? ProductId
        {
            get;
            init;
        }

        /// <summary>
        /// The USB serial number. Auto-generated ones (&amp; in the string) say nothing about
        /// the board, so callers shouldn't read too much into a missing one.
        /// </summary>
        public string SerialNumber
        {
            get;
            init;
        }

        /// <summary>
        /// Whatever description the OS has for the device, if any.
        /// </summary>
        public string Product
        {
            get;
            init;
        }

        /// <summary>
        /// Whether this port is backed by a USB device.
        /// </summary>
        public bool IsUsb { get; init; }
    }
}
