using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NortaRio.Bridge.Transports.Serial
{
    public sealed class SerialTransportProvider : IBridgeTransportProvider
    {
        public BridgeTransportKind Kind => BridgeTransportKind.Serial;

        /// <summary>
        /// Serial ports are available on every platform.
        /// </summary>
        public bool IsSupported => true;

        public Task<IReadOnlyList<BridgeEndpoint>> DiscoverAsync(TimeSpan duration, CancellationToken cancellationToken) =>
            // Enumeration has no "duration" of its own - the port list is
            // already there - so the duration is just ignored here rather than
            // pretended at.
            Task.Run<IReadOnlyList<BridgeEndpoint>>(() =>
                SerialPortEnumerator.List().Select(ToEndpoint).ToList(), cancellationToken);

        public Task<IBridgeTransport> ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken) =>
            SerialTransport.OpenAsync(endpoint, cancellationToken);

        private static BridgeEndpoint ToEndpoint(SerialPortInfo port) => new(
            BridgeTransportKind.Serial,
            port.PortName,
            Describe(port))
        {
            UsbVendorId = port.VendorId,
            UsbProductId = port.ProductId,
            UsbSerialNumber = port.SerialNumber,
            IsUsbSerial = port.IsUsb
        };

        private static string Describe(SerialPortInfo port)
        {
            // Bridge detection comes before the OS description, so a recognised board is always
            // labelled as the Bridge.
            if (KnownBridgeUsbIds.LooksLikeBridge(port))
                return port.PortName + " (Abyss Bridge)";

            // Blank or whitespace-only descriptions are left out rather than shown as empty
            // brackets.
            return !string.IsNullOrWhiteSpace(port.Product)
                ? port.PortName + " (" + port.Product + ")"
                : port.PortName;
        }
    }
}
