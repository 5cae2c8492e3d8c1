using System.Collections.Concurrent;
using NortaRio.Bridge.Exceptions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using BluetoothAdapter = Windows.Devices.Bluetooth.BluetoothAdapter;

namespace NortaRio.Bridge.Transports.Ble.Windows;

/// <summary>
/// BLE on Windows through WinRT: <c>windows.devices.bluetooth</c>.
///
/// <para>Like the Linux platform, everything below speaks in <b>device ids</b>: printable
/// strings, never native handles. On Windows that is the address and the address kind
/// (<see cref="DeviceId"/>).</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
internal sealed class WindowsBlePlatform : IBlePlatform
{
    /// <summary>
    /// Each GATT step in AttemptAsync gets up to this many tries, with BetweenAttempts after each
    /// failed one.
    /// </summary>
    private const int ConnectAttempts = 4;

    /// <summary>How long to give an attempt before trying again, or trying differently.</summary>
    private static readonly TimeSpan BetweenAttempts = TimeSpan.FromSeconds(1);
    /// <summary>
    /// How long to wait for the GATT session to come up.
    ///
    /// <para>A session usually opens inside a second, while the link itself is still being
    /// encrypted, so everything below waits for it rather than assuming it.</para>
    /// </summary>
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long to wait after the session opens before writing.
    ///
    /// <para>Opening the session is not the same moment as the encryption settling. It came
    /// back unsafe about a fifth of the time, and an eighth of a second was too little; half
    /// a second has held.</para>
    /// </summary>
    private static readonly TimeSpan AfterSessionSettles = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// This matches the SupportedOSPlatform version on the class, so callers can test it before
    /// using anything here.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);

    public async Task<IReadOnlyList<BleAdvertisement>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        // A scan with the radio off would just return nothing, so refuse up front.
        await CheckRadioAsync().ConfigureAwait(false);

        var found = new ConcurrentDictionary<ulong, BleAdvertisement>();
        // We know which board we want by the service it advertises, so scan for that.
        // A name filter alone was useless: the bridge does not always get a usable name
        // across the link, so the name is only a fallback.
        var hasService = new ConcurrentDictionary<ulong, bool>();
        var addressTypes = new ConcurrentDictionary<ulong, BluetoothAddressType>();

        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active
        };

        // Received fires on WinRT threads, which is why every map it touches is concurrent.
        watcher.Received += (_, e) =>
        {
            // Service data can sit in the scan responses, so don't rely on one side of it.
            if (e.Advertisement.ServiceUuids.Contains(NordicUart.Service))
            {
                hasService[e.BluetoothAddress] = true;
            }

            // The address type is recorded per advertisement, last one wins.
            addressTypes[e.BluetoothAddress] = e.BluetoothAddressType;

            var name = e.Advertisement.LocalName;

            // The id in an entry comes from the first advertisement for that address. Later ones
            // update only the signal strength and, when they carry one, the name.
            found.AddOrUpdate(e.BluetoothAddress,
                new BleAdvertisement(DeviceId(e.BluetoothAddress, e.BluetoothAddressType), name, e.RawSignalStrengthInDBm),
                (_, existing) => existing with
                {
                    Name = string.IsNullOrEmpty(name) ? existing.Name : name,
                    Rssi = e.RawSignalStrengthInDBm
                });
        };

        watcher.Start();

        try
        {
            // Cancellation throws here, but the finally block still stops the watcher.
            await Task.Delay(duration, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // It did not error publicly, but the adapter stopped scanning under it and
            // nothing was found afterwards. Without this the scan reports no boards even
            // though the radio is on, which is not an answer.
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Aborted)
            {
                throw new BlePlatformUnavailableException(BleUnavailableReason.BluetoothOff,
                    "The Bluetooth scan stopped, so check Bluetooth is switched on.");
            }

            watcher.Stop();
        }

        // Keep a board if any advertisement or scan response carried the UART service, or if its
        // name looks like a bridge. Boards that never sent a name get a fixed label so the list
        // has no blank entries.
        return found
            .Where(pair => hasService.ContainsKey(pair.Key) || NordicUart.IsBridgeName(pair.Value.Name))
            .Select(pair => pair.Value.Name.Length == 0 ? pair.Value with { Name = "Abyss Bridge" } : pair.Value)
            .ToList();
    }

    public async Task<IBleNusConnection> ConnectAsync(string deviceId, CancellationToken cancellationToken)
    {
        // Radio state is checked first, so an off or blocked radio is reported plainly instead of
        // as a GATT failure.
        await CheckRadioAsync().ConfigureAwait(false);

        // A malformed id throws BridgeTransportException before any Bluetooth work starts.
        var (address, addressType) = ParseDeviceId(deviceId);

        // A null device is reported as no adapter, since nothing more specific is known at this
        // point.
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address, addressType)
                     ?? throw new BlePlatformUnavailableException(BleUnavailableReason.NoAdapter, "Windows couldn't open the Bluetooth device.");

        GattSession? session = null;
        GattDeviceService? service = null;
        BluetoothLEPreferredConnectionParametersRequest? preferredParameters = null;

        try
        {
            // Grab the GATT session BEFORE anything else.
            session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId);

            // And keep it open, which is what makes it more than a reference.
            session.MaintainConnection = true;
            await WaitForSessionAsync(session, cancellationToken).ConfigureAwait(false);

            // After the session is open, so it shapes the link that service discovery and the
            // notify subscription below run over.
            preferredParameters = AskForAFastLink(device);

            service = await AttemptAsync("finding the UART service", "the Bridge doesn't have the UART service",
                cancellationToken, async attempt =>
                {
                    // Attempt 1 reads the cached GATT tree, and later attempts ask the device
                    // again.
                    var r = await device.GetGattServicesForUuidAsync(NordicUart.Service, CacheMode(attempt));
                    return (r.Status, r.ProtocolError, r.Status == GattCommunicationStatus.Success ? r.Services.FirstOrDefault() : null);
                }).ConfigureAwait(false);

            // The names are crossed on purpose. The board's Rx characteristic is what this side
            // writes to, and its Tx is what notifies back.
            var tx = await AttemptAsync("finding the write characteristic", "the UART service has no write characteristic", cancellationToken, async attempt =>
            {
                var r = await service.GetCharacteristicsForUuidAsync(NordicUart.Rx, CacheMode(attempt));
                return (r.Status, r.ProtocolError, r.Status == GattCommunicationStatus.Success ? r.Characteristics.FirstOrDefault() : null);
            }).ConfigureAwait(false);

            var rx = await AttemptAsync("finding the notify characteristic", "the UART service has no notify characteristic", cancellationToken, async attempt =>
            {
                var r = await service.GetCharacteristicsForUuidAsync(NordicUart.Tx, CacheMode(attempt));
                return (r.Status, r.ProtocolError, r.Status == GattCommunicationStatus.Success ? r.Characteristics.FirstOrDefault() : null);
            }).ConfigureAwait(false);

            // The result itself is returned as the value, so it is never null, and only the status
            // decides whether the step succeeded.
            await AttemptAsync("turning on notifications", "", cancellationToken, async _ =>
            {
                var r = await rx.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
                return (r.Status, r.ProtocolError, r);
            }).ConfigureAwait(false);

            // From here the connection owns the device, session, service and request object, and
            // disposes them.
            return new WindowsBleNusConnection(device, session, service, tx, rx, preferredParameters);
        }
        catch (Exception)
        {
            // Dispose in the reverse order of acquisition. Anything not reached yet is still null
            // and is skipped.
            preferredParameters?.Dispose();
            service?.Dispose();
            session?.Dispose();
            device.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Asks Windows not to leave this link sitting at its defaults, where it had settled
    /// at an interval of 319 milliseconds and a latency of 79 and stayed there for two
    /// minutes straight. Five binary frames is a couple of kilobytes and that link moved
    /// it at just over 200 bytes per second.
    ///
    /// <para>ThroughputOptimized is the request worth making since it covers both numbers,
    /// but it is only a request: Windows refuses sometimes. Refusing is not an error, since
    /// the connection stands either way.</para>
    ///
    /// <para>The request object has to stay alive for as long as the effect should hold, so
    /// it is handed back with the connection and disposed there.</para>
    /// </summary>
    private static BluetoothLEPreferredConnectionParametersRequest? AskForAFastLink(BluetoothLEDevice device)
    {
        try
        {
            return device.RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters.ThroughputOptimized);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Later attempts ask Windows for a fresh copy. A GATT failure on the first
    /// one was followed by the same failure on a retry from the cached tree.
    /// </summary>
    private static BluetoothCacheMode CacheMode(int attempt) => attempt == 1
        ? BluetoothCacheMode.Cached
        : BluetoothCacheMode.Uncached;

    /// <summary>
    /// Fails with something worth saying if the radio is off or refused.
    ///
    /// <para>Not checking this first produced "GATT call failed" errors, which are true
    /// and not much help.</para>
    /// </summary>
    private static async Task CheckRadioAsync()
    {
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter == null)
        {
            throw new BlePlatformUnavailableException(BleUnavailableReason.NoAdapter,
                "This computer has no Bluetooth adapter.");
        }

        var radio = await adapter.GetRadioAsync().AsTask();
        if (radio == null)
        {
            throw new BlePlatformUnavailableException(BleUnavailableReason.PermissionDenied,
                "Windows wouldn't let NortaRio use Bluetooth. Check Settings > Privacy & security > Bluetooth.");
        }

        if (radio.State != RadioState.On)
        {
            throw new BlePlatformUnavailableException(BleUnavailableReason.BluetoothOff,
                "Bluetooth is switched off.");
        }
    }

    /// <summary>
    /// SessionStatus is not a settled fact when it is read.
    ///
    /// <para>The session usually comes up already, but "usually" came back unsafe about
    /// one time in five, and then the write that followed went out over a link that was
    /// still settling. So this waits for the session to be active rather than reading it
    /// once and hoping.</para>
    ///
    /// <para>It may also never say active at all, so the wait is bounded by
    /// <see cref="SessionTimeout"/> and carries on afterwards rather than hanging.</para>
    /// </summary>
    private static async Task WaitForSessionAsync(GattSession session, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code off the WinRT thread that raises
        // SessionStatusChanged.
        var active = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnStatus(GattSession sender, GattSessionStatusChangedEventArgs args)
        {
            if (args.Status == GattSessionStatus.Active)
            {
                active.TrySetResult();
            }
        }

        // Subscribe before reading SessionStatus, so a change to Active between the read and the
        // wait still completes the task.
        session.SessionStatusChanged += OnStatus;

        try
        {
            if (session.SessionStatus != GattSessionStatus.Active)
            {
                // WhenAny never throws, so a timeout or a cancellation both fall through. A
                // cancellation then surfaces as OperationCanceledException from the settle delay
                // below.
                await Task.WhenAny(active.Task, Task.Delay(SessionTimeout, cancellationToken)).ConfigureAwait(false);
            }

            // This delay runs even when the session was already active, because an open session
            // and a settled link are different moments.
            await Task.Delay(AfterSessionSettles, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Unsubscribing keeps the session from holding the handler and its completion source
            // after the wait is over.
            session.SessionStatusChanged -= OnStatus;
        }
    }

    /// <summary>
    /// Runs a GATT step until Windows says it worked.
    ///
    /// <para>The failures that came back here were <c>GattSubscriptionFailed</c> against a
    /// <c>Success</c> protocol error, which is Windows writing the client characteristic
    /// configuration too soon after the link came up. By the time it has settled a second
    /// later, the same call succeeds. Giving up on the first reply is wrong because
    /// nothing had actually failed yet.</para>
    /// </summary>
    private static async Task<T> AttemptAsync<T>(string step, string whenMissing, CancellationToken cancellationToken,
        Func<int, Task<(GattCommunicationStatus status, byte? protocolError, T? result)>> operation) where T : class
    {
        var problem = "";

        for (var attempt = 1; attempt <= ConnectAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // The attempt number starts at 1, which CacheMode treats as the cached read.
                var (status, protocolError, result) = await operation(attempt).ConfigureAwait(false);

                if (status == GattCommunicationStatus.Success && result != null)
                {
                    return result;
                }

                // A GattService that came back null with Success is not a failure; it
                // is the board genuinely not having what we asked for. Saying the link
                // went wrong then would point at the wrong half of the problem.
                if (status == GattCommunicationStatus.Success)
                {
                    // whenMissing may be empty for a step whose result is never null, such as the
                    // descriptor write below.
                    problem = whenMissing;
                }
                else
                {
                    problem = WinRtErrorText.Explain(status, protocolError);

                    // Asking for access again will not change the answer, so stop here.
                    if (status == GattCommunicationStatus.AccessDenied)
                    {
                        throw new BlePlatformUnavailableException(BleUnavailableReason.PermissionDenied, problem);
                    }
                }
            }
            catch (Exception ex) when (ex is not BlePlatformUnavailableException and not OperationCanceledException)
            {
                problem = WinRtErrorText.Describe(ex);
            }

            await Task.Delay(BetweenAttempts, cancellationToken).ConfigureAwait(false);
        }

        // Only the last attempt's reason is reported, because each attempt overwrites it.
        throw new BridgeTransportException($"Connecting failed while {step}: {problem}");
    }

    /// <summary>
    /// The format is twelve upper-case hex digits, a colon, then the numeric address kind. For
    /// example, address 0x001A7DDA7113 of kind 0 gives "001A7DDA7113:0".
    /// </summary>
    private static string DeviceId(ulong address, BluetoothAddressType addressType) =>
        $"{address:X12}:{(int)addressType}";

    private static (ulong address, BluetoothAddressType addressType) ParseDeviceId(string deviceId)
    {
        // The id must have exactly one colon. The first part is read as hex and the second as an
        // integer kind.
        var parts = deviceId.Split(':');
        if (parts.Length != 2
            || !ulong.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var address)
            || !int.TryParse(parts[1], out var addressType))
        {
            throw new BridgeTransportException($"'{deviceId}' isn't a Bluetooth device this computer can open.");
        }

        return (address, (BluetoothAddressType)addressType);
    }
}
