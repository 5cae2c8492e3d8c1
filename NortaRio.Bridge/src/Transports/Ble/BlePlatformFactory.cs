/*
 * Chooses a BLE stack by asking OperatingSystem which host this is, checking Windows, then macOS,
 * then Linux. Any other host gets UnsupportedBlePlatform, which reports IsSupported as false and
 * refuses both scanning and connecting with a BlePlatformUnavailableException whose reason is
 * Unsupported.
 */
using System;
using NortaRio.Bridge.Exceptions;

namespace NortaRio.Bridge.Transports.Ble
{
    /// <summary>
    /// Picks the BLE stack for whatever this process is running on.
    /// </summary>
    internal static class BlePlatformFactory
    {
        /// <summary>
        /// Each call builds a new platform object, so callers that want one shared stack must hold
        /// on to the result.
        /// </summary>
        public static IBlePlatform Create()
        {
            if (OperatingSystem.IsWindows())
                return new Windows.WindowsBlePlatform();

            if (OperatingSystem.IsMacOS())
                return new MacOS.MacCoreBluetoothBlePlatform();

            if (OperatingSystem.IsLinux())
                return new Linux.LinuxBluezBlePlatform();

            return new UnsupportedBlePlatform();
        }
    }

    /// <summary>
    /// For hosts with no BLE stack wired up.
    /// </summary>
    internal sealed class UnsupportedBlePlatform : IBlePlatform
    {
        public bool IsSupported => false;

        /// <summary>
        /// These methods are not async, so the exception is thrown straight from the call rather
        /// than coming back as a faulted task.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<BleAdvertisement>> ScanAsync(
            TimeSpan duration,
            System.Threading.CancellationToken cancellationToken) =>
            throw Unavailable();

        public System.Threading.Tasks.Task<IBleNusConnection> ConnectAsync(
            string deviceId,
            System.Threading.CancellationToken cancellationToken) =>
            throw Unavailable();

        private static BlePlatformUnavailableException Unavailable() => new(
            BleUnavailableReason.Unsupported,
            "Bluetooth isn't supported on this system yet, so connect the Bridge over USB.");
    }
}
