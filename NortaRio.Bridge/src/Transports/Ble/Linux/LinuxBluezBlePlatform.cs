using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NortaRio.Bridge.Exceptions;
using Tmds.DBus.Protocol;

namespace NortaRio.Bridge.Transports.Ble.Linux;

/// <summary>
/// BlueZ as a place to find and talk to the Bridge.
/// </summary>
/// <remarks>
/// <para>
/// A plain D-Bus socket, the way bluetoothctl and blueman talk to BlueZ,
/// so nothing here links against libbluetooth or spawns a process.
/// </para>
/// <para>
/// Found devices are picked by the NUS service UUID they advertise, with
/// the name as a fallback.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LinuxBluezBlePlatform : IBlePlatform
{
    private const int ConnectAttempts = 3;

    // How long to wait for a connected device's services to be resolved.
    private static readonly TimeSpan ServicesResolvedTimeout = TimeSpan.FromSeconds(15);

    // Time between checks of which device properties have arrived.
    private static readonly TimeSpan BetweenChecks = TimeSpan.FromMilliseconds(250);

    // The write length used when the MTU is unknown or smaller.
    private const int SmallestWrite = 20;

    private readonly BluezDbus _bus = new();

    public bool IsSupported => OperatingSystem.IsLinux();

    public async Task<IReadOnlyList<BleAdvertisement>> ScanAsync(
        TimeSpan duration, CancellationToken cancellationToken)
    {
        // Every public entry connects the bus first, so scanning and connecting each work without
        // the other having run.
        await _bus.ConnectAsync().ConfigureAwait(false);

        string adapter = await FindAdapterAsync().ConfigureAwait(false);

        var serviceUuid = NordicUart.Service.ToString("D");

        try
        {
            // The filter is set before discovery starts so BlueZ looks for devices advertising the
            // UART service.
            await _bus.SetDiscoveryFilterAsync(adapter, serviceUuid).ConfigureAwait(false);
            await _bus.CallAsync(adapter, "org.bluez.Adapter1", "StartDiscovery")
                .ConfigureAwait(false);
        }
        catch (Exception error) when (BluezErrors.IsAlreadyInProgress(error))
        {
            // Discovery was already running (another scan, perhaps by
            // another program): joining it is what we wanted anyway.
        }

        var found = new Dictionary<string, BleAdvertisement>();
        var deadline = DateTime.UtcNow + duration;

        // Polls BlueZ's object list until the deadline; each pass overwrites by path, so a device
        // seen many times appears once with its latest name and RSSI.
        while (DateTime.UtcNow < deadline)
        {
            foreach (var advertisement in await FindBridgesAsync().ConfigureAwait(false))
            {
                found[advertisement.Id] = advertisement;
            }

            // Cancellation throws here, which skips StopDiscovery below.
            await Task.Delay(BetweenChecks, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await _bus.CallAsync(adapter, "org.bluez.Adapter1", "StopDiscovery")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // There is nothing useful to report here.
        }

        return [.. found.Values];
    }

    public async Task<IBleNusConnection> ConnectAsync(
        string deviceId, CancellationToken cancellationToken)
    {
        await _bus.ConnectAsync().ConfigureAwait(false);

        // Up to three Connect calls; on the last attempt the filter no longer matches and its
        // failure propagates.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await _bus.CallAsync(deviceId, "org.bluez.Device1", "Connect")
                    .ConfigureAwait(false);
                break;
            }
            catch (Exception) when (attempt < ConnectAttempts)
            {
                // A failed connect is tried again after a second.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        BluezNusConnection? connection = null;
        try
        {
            // Services must be resolved before the GATT objects below exist in BlueZ's object list.
            await WaitForServicesAsync(deviceId, cancellationToken).ConfigureAwait(false);

            var objects = await _bus.GetManagedObjectsAsync().ConfigureAwait(false);
            // The path prefix keeps the search to this device's objects, since BlueZ nests services
            // and characteristics under the device path.
            var service = objects.WithInterface("org.bluez.GattService1")
                .FirstOrDefault(entry => entry.Key.StartsWith(deviceId, StringComparison.Ordinal)
                    && Matches(entry.Value, NordicUart.Service));
            if (service.Key is null)
            {
                throw new BridgeTransportException(
                    "The Bridge doesn't have the UART service, so check its firmware.", null);
            }

            string rxPath = FindCharacteristic(objects, service.Key, NordicUart.Rx)
                ?? throw new BridgeTransportException(
                    "The Bridge's UART service has no write characteristic.", null);

            string txPath = FindCharacteristic(objects, service.Key, NordicUart.Tx)
                ?? throw new BridgeTransportException(
                    "The Bridge's UART service has no notify characteristic.", null);

            // The MTU is read once here; the connection never rereads it.
            int mtu = await ReadMtuAsync(rxPath).ConfigureAwait(false);

            connection = new BluezNusConnection(_bus, deviceId, rxPath, txPath, mtu);
            await connection.StartAsync().ConfigureAwait(false);
            return connection;
        }
        catch (Exception)
        {
            // A half-set-up connection is dropped so the device isn't left connected in BlueZ; one
            // that was started also releases its property watches.
            try
            {
                if (connection is not null)
                    await connection.DisposeAsync().ConfigureAwait(false);
                else
                    await _bus.CallAsync(deviceId, "org.bluez.Device1", "Disconnect")
                        .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The original failure is the one worth reporting.
            }

            throw;
        }
    }

    /// <summary>
    /// The adapter to discover on, the powered one if there is more than
    /// one.
    /// </summary>
    private async Task<string> FindAdapterAsync()
    {
        var objects = await _bus.GetManagedObjectsAsync().ConfigureAwait(false);
        var adapters = objects.WithInterface("org.bluez.Adapter1").ToList();

        if (adapters.Count == 0)
        {
            throw new BlePlatformUnavailableException(
                BleUnavailableReason.NoAdapter, "This computer has no Bluetooth adapter.");
        }

        // Only a powered adapter is used; when several are powered, the first one listed is taken.
        var powered = adapters.FirstOrDefault(
            entry => entry.Value.TryGetValue("Powered", out var value) && value.GetBool());

        if (powered.Key is null)
        {
            throw new BlePlatformUnavailableException(
                BleUnavailableReason.BluetoothOff,
                "The Bluetooth adapter is switched off.");
        }

        return powered.Key;
    }

    /// <summary>Devices that look like a Bridge, from what's been seen.</summary>
    private async Task<List<BleAdvertisement>> FindBridgesAsync()
    {
        var objects = await _bus.GetManagedObjectsAsync().ConfigureAwait(false);
        var found = new List<BleAdvertisement>();

        foreach (var (path, properties) in objects.WithInterface("org.bluez.Device1"))
        {
            // The alias is preferred, so a user's rename shows up; name is the fallback.
            string? name = Text(properties, "Alias") ?? Text(properties, "Name");

            // A device is picked by advertised UART service UUID, or failing that by name, since
            // some advertisements omit the UUID list.
            bool advertisesNus = properties.TryGetValue("UUIDs", out var uuids)
                && uuids.GetArray<string>()
                    .Any(uuid => Guid.TryParse(uuid, out var guid) && guid == NordicUart.Service);

            if (!advertisesNus && !NordicUart.IsBridgeName(name))
            {
                continue;
            }

            // A device may have no RSSI to report.
            short rssi = properties.TryGetValue("RSSI", out var value) ? value.GetInt16() : (short)0;
            found.Add(new BleAdvertisement(path, name ?? "Abyss Bridge", rssi));
        }

        return found;
    }

    /// <summary>Waits for the device's GATT database to have come out.</summary>
    private async Task WaitForServicesAsync(string devicePath, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + ServicesResolvedTimeout;

        while (DateTime.UtcNow < deadline)
        {
            // A device that has not reported ServicesResolved yet yields no value and is polled
            // again.
            var resolved = await _bus.GetPropertyAsync(
                devicePath, "org.bluez.Device1", "ServicesResolved").ConfigureAwait(false);

            if (resolved is { } value && value.GetBool())
            {
                return;
            }

            await Task.Delay(BetweenChecks, cancellationToken).ConfigureAwait(false);
        }

        throw new BridgeTimeoutException(
            "the Bridge's services to be listed", ServicesResolvedTimeout);
    }

    /// <summary>
    /// The characteristic's write size: what it negotiated with the
    /// Bridge, less the three-byte ATT header.
    /// </summary>
    private async Task<int> ReadMtuAsync(string characteristicPath)
    {
        var mtu = await _bus.GetPropertyAsync(
            characteristicPath, "org.bluez.GattCharacteristic1", "MTU").ConfigureAwait(false);

        // Three bytes of ATT header are taken off; an MTU of 247 gives 244, and a missing or tiny
        // MTU gives 20.
        return mtu is null ? SmallestWrite : Math.Max(SmallestWrite, mtu.Value.GetUInt16() - 3);
    }

    private static string? FindCharacteristic(
        BluezDbus.ManagedObjects objects, string servicePath, Guid uuid)
    {
        // Matched by UUID under the service's path, so the first matching characteristic of that
        // service is taken.
        return objects.WithInterface("org.bluez.GattCharacteristic1")
            .Where(entry => entry.Key.StartsWith(servicePath, StringComparison.Ordinal)
                && Matches(entry.Value, uuid))
            .Select(entry => entry.Key)
            .FirstOrDefault();
    }

    private static bool Matches(Dictionary<string, VariantValue> properties, Guid uuid) =>
        properties.TryGetValue("UUID", out var value)
        && Guid.TryParse(value.GetString(), out var found)
        && found == uuid;

    private static string? Text(Dictionary<string, VariantValue> properties, string name) =>
        properties.TryGetValue(name, out var value) ? value.GetString() : null;
}
