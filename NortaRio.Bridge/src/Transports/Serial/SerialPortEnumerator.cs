using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;

namespace NortaRio.Bridge.Transports.Serial
{
    /// <summary>
    /// Lists the serial ports on this system and works out which of them are
    /// USB, and which USB device each one belongs to.
    ///
    /// Windows keeps that second half in the registry and Linux keeps it in
    /// sysfs, so nothing here needs a driver.
    /// </summary>
    public static class SerialPortEnumerator
    {
        /// <summary>
        /// The system-files directory the Linux paths below are built from.
        /// </summary>
        internal const string LinuxSysfsRoot = "/sys";

        /// <summary>
        /// Every serial port the system can see, in a stable order.
        /// </summary>
        public static IReadOnlyList<SerialPortInfo> List()
        {
            // Distinct, because the same port can be reported more than once
            var names = SerialPort.GetPortNames().Distinct().ToList();

            // Each platform branch keeps the order of names from GetPortNames, so the result lines
            // up one-to-one with the de-duplicated list; unknown platforms get bare names with
            // IsUsb false.
            if (OperatingSystem.IsWindows()) return ListWindows(names);
            if (OperatingSystem.IsLinux()) return ListLinux(LinuxSysfsRoot, names);
            if (OperatingSystem.IsMacOS()) return ListMacOs(names);

            return names.Select(static n => new SerialPortInfo(n)).ToList();
        }

        /// <summary>
        /// Windows: the registry's Enum\USB tree says which USB device each
        /// COM port belongs to.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static IReadOnlyList<SerialPortInfo> ListWindows(IReadOnlyList<string> names)
        {
            // Built once up front so each COM name is a dictionary lookup rather than a registry
            // walk per port.
            var usb = WindowsUsbPorts();

            // Ports with no USB entry in the registry, such as built-in or virtual ones, still
            // appear, just without vendor or product ids.
            return names
                .Select(name => usb.TryGetValue(name, out var port)
                    ? port
                    : new SerialPortInfo(name))
                .ToList();
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static Dictionary<string, SerialPortInfo> WindowsUsbPorts()
        {
            // Case-insensitive because the registry may spell a name "com3" where GetPortNames
            // gives "COM3".
            var ports = new Dictionary<string, SerialPortInfo>(StringComparer.OrdinalIgnoreCase);

            using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            // No Enum\USB key means no USB devices are known, so every port falls back to a bare
            // entry.
            if (usb is null) return ports;

            foreach (var deviceName in usb.GetSubKeyNames())
            {
                var (vid, pid) = ParseWindowsDeviceName(deviceName);
                // Only a missing vendor id skips the key; a key with a vendor id but no product id
                // still goes on with a null ProductId.
                if (vid is null) continue;

                using var device = usb.OpenSubKey(deviceName);
                if (device is null) continue;

                foreach (var instanceId in device.GetSubKeyNames())
                {
                    using var instance = device.OpenSubKey(instanceId);
                    using var parameters = instance?.OpenSubKey("Device Parameters");

                    // Only instances that expose a PortName string are serial ports; other USB
                    // devices under the same key are skipped.
                    if (parameters?.GetValue("PortName") is not string com) continue;

                    // Indexer rather than Add, so if two instances claim the same COM name the
                    // last one read wins instead of throwing.
                    ports[com] = new SerialPortInfo(com)
                    {
                        VendorId = vid,
                        ProductId = pid,

                        // Auto-generated ids have an '&' in them - those say
                        // nothing about the board, so they're dropped
                        SerialNumber = instanceId.Contains('&') ? null : instanceId,

                        Product = instance?.GetValue("FriendlyName") as string
                                  ?? instance?.GetValue("DeviceDesc") as string,

                        IsUsb = true
                    };
                }
            }

            return ports;
        }

        /// <summary>
        /// Reads the vendor and product ids out of a key name like VID_1234&amp;PID_5678.
        /// </summary>
        private static (ushort? Vid, ushort? Pid) ParseWindowsDeviceName(string name)
        {
            // Both stay null when the name has no parseable VID_ or PID_ part, e.g. "ROOT_HUB",
            // which the caller treats as not a serial device.
            ushort? vid = null, pid = null;

            foreach (var part in name.Split('&'))
            {
                // part[4..] drops the four-character prefix, so "VID_2E8A" parses as hex 0x2E8A =
                // 11914.
                if (part.StartsWith("VID_", StringComparison.OrdinalIgnoreCase) &&
                    TryParseHex(part[4..], out var v)) vid = v;

                else if (part.StartsWith("PID_", StringComparison.OrdinalIgnoreCase) &&
                         TryParseHex(part[4..], out var p)) pid = p;
            }

            return (vid, pid);
        }

        /// <summary>
        /// macOS names USB serial ports /dev/cu.usbmodem* or /dev/cu.usbserial*,
        /// so the name alone says whether a port is USB.
        /// </summary>
        private static IReadOnlyList<SerialPortInfo> ListMacOs(IReadOnlyList<string> names)
        {
            // Only the cu. side of each tty/cu pair is kept, so every device is listed once; the
            // always-present Bluetooth-Incoming-Port is dropped too.
            return names.Where(static n => n.StartsWith("/dev/cu.", StringComparison.Ordinal))
                .Where(static n => !n.Contains("Bluetooth-Incoming", StringComparison.OrdinalIgnoreCase))
                .Select(static n => new SerialPortInfo(n)
                {
                    IsUsb = n.Contains("usbmodem", StringComparison.OrdinalIgnoreCase) ||
                            n.Contains("usbserial", StringComparison.OrdinalIgnoreCase)
                })
                .ToList();
        }

        /// <summary>
        /// Hex text parses without a 0x prefix; anything above FFFF or non-hex fails rather than
        /// throwing.
        /// </summary>
        internal static bool TryParseHex(string text, out ushort value) =>
            ushort.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Linux: /dev/ttyACM0 -> /sys/class/tty/ttyACM0/device, and the VID/PID
        /// sits on that node or one of its parents.
        /// </summary>
        internal static IReadOnlyList<SerialPortInfo> ListLinux(
            string sysfsRoot, IReadOnlyList<string> names)
        {
            return names.Select(name => ReadLinuxPort(sysfsRoot, name)).ToList();
        }

        internal static SerialPortInfo ReadLinuxPort(string sysfsRoot, string portName)
        {
            // Only the file name is used, so "/dev/ttyUSB0" maps to
            // <root>/class/tty/ttyUSB0/device; the root is a parameter so the lookup can run
            // against a fake tree.
            var node = ResolveLink(Path.Combine(
                sysfsRoot, "class", "tty", Path.GetFileName(portName), "device"));

            // The VID/PID isn't always on the node the "device" link points at,
            // so walk up the tree a few levels until they turn up.
            for (var i = 0; i < 5 && node is not null; i++, node = Directory.GetParent(node)?.FullName)
            {
                // Both files have to be present on the same node; a node with only one of them is
                // passed over and the walk moves on to its parent.
                if (ReadValue(node, "idVendor") is not { } vidText ||
                    ReadValue(node, "idProduct") is not { } pidText) continue;

                if (!TryParseHex(vidText, out var vid) ||
                    !TryParseHex(pidText, out var pid)) continue;

                // Serial and product are read from the same node the ids came from, and either may
                // be null if that node lacks the file.
                return new SerialPortInfo(portName)
                {
                    VendorId = vid,
                    ProductId = pid,
                    SerialNumber = ReadValue(node, "serial"),
                    Product = ReadValue(node, "product"),
                    IsUsb = true
                };
            }

            // Not found within five levels, or no device link at all, as with built-in UARTs, so
            // the port is reported as non-USB.
            return new SerialPortInfo(portName);
        }

        private static string ResolveLink(string path)
        {
            try
            {
                // Returning null here makes the caller's walk end immediately.
                if (!Directory.Exists(path)) return null;

                // Resolving gives the real location in the tree, which is what
                // the walk up the parents needs
                return new DirectoryInfo(path).ResolveLinkTarget(returnFinalTarget: true)?.FullName
                       ?? path;
            }
            catch (IOException) { return null; }
        }

        private static string ReadValue(string directory, string fileName)
        {
            try
            {
                var path = Path.Combine(directory, fileName);
                // Trim drops the trailing newline sysfs puts on every value, which would otherwise
                // break the hex parse.
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (IOException) { return null; }
        }
    }
}
