namespace NortaRio.Bridge.Transports.Serial
{
    /// <summary>
    /// The USB ids an Abyss Bridge shows up with.
    /// </summary>
    public static class KnownBridgeUsbIds
    {
        /// <summary>Espressif, whose chip the current Bridge is built on.</summary>
        public const ushort EspressifVendorId = 0x303A;

        /// <summary>Whether the port's USB vendor is one a Bridge reports.</summary>
        public static bool LooksLikeBridge(SerialPortInfo port) =>
            port.VendorId == EspressifVendorId;
    }
}
