using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NortaRio.Bridge.Exceptions;

namespace NortaRio.Bridge.Transports.Ble.MacOS;

/// <summary>
/// A CBCentralManager and the delegate it reports to. The delegate is an Objective-C class made
/// at run time whose methods are the static callbacks below; it serves as the central's delegate
/// and as each connected peripheral's, and routes what it hears to the scan in progress, the
/// connect being waited for, or the <see cref="MacBleNusConnection"/> of that peripheral.
///
/// <para>Like the other platforms, everything above this speaks in device ids: here the
/// peripheral's identifier, an NSUUID, as a string.</para>
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class CoreBluetoothCentral
{
    private const int ConnectAttempts = 3;

    private static readonly TimeSpan BetweenAttempts = TimeSpan.FromSeconds(1);

    /// <summary>How long CoreBluetooth gets to say whether Bluetooth is on.</summary>
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Each delegate object's central, since the callbacks only get the delegate.</summary>
    private static readonly ConcurrentDictionary<nint, CoreBluetoothCentral> Centrals = new();

    private static readonly Lazy<nint> DelegateClass = new(RegisterDelegateClass);

    private readonly Dispatch _queue = new("NortaRio.Bluetooth");
    private readonly nint _manager;
    private readonly nint _localNameKey;
    private readonly nint _serviceUuidsKey;

    /// <summary>Completed by the first state CoreBluetooth settles on.</summary>
    private readonly TaskCompletionSource _stateKnown = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly ConcurrentDictionary<nint, TaskCompletionSource> _connecting = new();
    private readonly ConcurrentDictionary<nint, MacBleNusConnection> _connections = new();

    /// <summary>Peripherals retained here, each released once by <see cref="Disconnect"/>.</summary>
    private readonly ConcurrentDictionary<nint, byte> _held = new();

    /// <summary>The scan in progress, or null; discoveries outside a scan are ignored.</summary>
    private volatile Scan? _scan;

    public CoreBluetoothCentral()
    {
        // Foundation loads the frameworks, so the first call here must go through it.
        _localNameKey = Foundation.CoreBluetoothConstant("CBAdvertisementDataLocalNameKey");
        _serviceUuidsKey = Foundation.CoreBluetoothConstant("CBAdvertisementDataServiceUUIDsKey");

        DelegateHandle = ObjC.Send(ObjC.Send(DelegateClass.Value, ObjC.Selector("alloc")), ObjC.Selector("init"));
        // Known before the manager exists, so its first state callback finds this central.
        Centrals[DelegateHandle] = this;

        // Made on the queue, so every callback arrives there; the state arrives shortly after.
        _manager = ObjC.Send(ObjC.Send(ObjC.Class("CBCentralManager"), ObjC.Selector("alloc")),
            ObjC.Selector("initWithDelegate:queue:"), DelegateHandle, _queue.Handle);
    }

    /// <summary>The delegate object, for each peripheral's setDelegate:.</summary>
    public nint DelegateHandle { get; }

    // ------------------------------------------------------------------ scan

    public async Task<IReadOnlyList<BleAdvertisement>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        // A scan with the radio off would just return nothing, so refuse up front.
        await WhenPoweredOnAsync(cancellationToken).ConfigureAwait(false);

        var scan = new Scan();
        _scan = scan;
        // Every advertiser is heard, not only those naming the UART service, since some
        // advertisements leave the UUID out; the name is the fallback, as on the other platforms.
        await _queue.RunAsync(() => ObjC.Send(_manager, ObjC.Selector("scanForPeripheralsWithServices:options:"),
            nint.Zero, nint.Zero)).ConfigureAwait(false);

        try
        {
            // Cancellation throws here, but the finally block still stops the scan.
            await Task.Delay(duration, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _scan = null;
            _queue.Post(() => ObjC.Send(_manager, ObjC.Selector("stopScan")));
        }

        // Kept if any advertisement carried the UART service or the name looks like a Bridge;
        // devices that never sent a name get a fixed label so the list has no blank entries.
        return scan.Found
            .Where(pair => scan.HasService.ContainsKey(pair.Key) || NordicUart.IsBridgeName(pair.Value.Name))
            .Select(pair => pair.Value.Name.Length == 0 ? pair.Value with { Name = "Abyss Bridge" } : pair.Value)
            .ToList();
    }

    private void OnDiscovered(nint peripheral, nint advertisementData, nint rssi)
    {
        var scan = _scan;
        if (scan is null)
        {
            return;
        }

        var id = Foundation.ToString(ObjC.Send(ObjC.Send(peripheral, ObjC.Selector("identifier")), ObjC.Selector("UUIDString")));
        if (id is null)
        {
            return;
        }

        // The advertised name first, then the name CoreBluetooth remembers for the peripheral.
        var name = Foundation.ToString(Foundation.ValueFor(advertisementData, _localNameKey))
                   ?? Foundation.ToString(ObjC.Send(peripheral, ObjC.Selector("name")))
                   ?? "";

        // Service UUIDs may come in the advertisement or the scan response, so either one counts.
        var uuids = Foundation.ValueFor(advertisementData, _serviceUuidsKey);
        for (var i = 0; i < Foundation.ArrayCount(uuids); i++)
        {
            var text = Foundation.ToString(ObjC.Send(Foundation.ArrayItem(uuids, i), ObjC.Selector("UUIDString")));
            if (Guid.TryParse(text, out var uuid) && uuid == NordicUart.Service)
            {
                scan.HasService[id] = true;
            }
        }

        var strength = Foundation.ToInt(rssi);
        // Later reports update the signal strength and, when they carry one, the name.
        scan.Found.AddOrUpdate(id,
            new BleAdvertisement(id, name, strength),
            (_, existing) => existing with
            {
                Name = name.Length == 0 ? existing.Name : name,
                Rssi = strength
            });
    }

    // --------------------------------------------------------------- connect

    public async Task<MacBleNusConnection> ConnectAsync(string deviceId, CancellationToken cancellationToken)
    {
        await WhenPoweredOnAsync(cancellationToken).ConfigureAwait(false);

        // A malformed id fails before any Bluetooth work starts.
        if (!Guid.TryParse(deviceId, out var identifier))
        {
            throw new BridgeTransportException($"'{deviceId}' isn't a Bluetooth device this Mac can open.");
        }

        var peripheral = nint.Zero;
        await _queue.RunAsync(() =>
        {
            var known = ObjC.Send(_manager, ObjC.Selector("retrievePeripheralsWithIdentifiers:"),
                Foundation.Array(Foundation.Identifier(identifier)));
            if (Foundation.ArrayCount(known) > 0)
            {
                // Retained, since the array holding it goes with the autorelease pool.
                peripheral = ObjC.Retain(Foundation.ArrayItem(known, 0));
                _held[peripheral] = 0;
            }

            return peripheral;
        }).ConfigureAwait(false);

        if (peripheral == nint.Zero)
        {
            throw new BridgeTransportException("This Mac doesn't know that Bridge any more, so search for it again.");
        }

        try
        {
            // Up to three connects, a second apart; the last failure propagates.
            for (var attempt = 1; ; attempt++)
            {
                var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _connecting[peripheral] = connected;
                try
                {
                    await _queue.RunAsync(() => ObjC.Send(_manager, ObjC.Selector("connectPeripheral:options:"),
                        peripheral, nint.Zero)).ConfigureAwait(false);
                    // CoreBluetooth never gives up on a connect by itself; the caller's token ends it.
                    await connected.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (BridgeTransportException) when (attempt < ConnectAttempts)
                {
                    await Task.Delay(BetweenAttempts, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _connecting.TryRemove(peripheral, out _);
                }
            }
        }
        catch (Exception)
        {
            // Cancels a connect still pending and lets the peripheral go.
            Disconnect(peripheral);
            throw;
        }

        // Known before StartAsync, so the discovery callbacks it waits for find it.
        var connection = new MacBleNusConnection(this, _queue, peripheral);
        _connections[peripheral] = connection;
        try
        {
            await connection.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Forgets and disconnects the peripheral.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return connection;
    }

    /// <summary>Stops routing the peripheral's callbacks to its connection.</summary>
    public void Forget(nint peripheral) => _connections.TryRemove(peripheral, out _);

    /// <summary>Ends the link to the peripheral, or a connect still pending, and releases it.</summary>
    public void Disconnect(nint peripheral)
    {
        if (!_held.TryRemove(peripheral, out _))
        {
            return;
        }

        _queue.Post(() =>
        {
            ObjC.Send(_manager, ObjC.Selector("cancelPeripheralConnection:"), peripheral);
            ObjC.Release(peripheral);
        });
    }

    private void OnConnected(nint peripheral)
    {
        if (_connecting.TryGetValue(peripheral, out var connected))
        {
            connected.TrySetResult();
        }
    }

    private void OnFailedToConnect(nint peripheral, nint error)
    {
        if (_connecting.TryGetValue(peripheral, out var connected))
        {
            connected.TrySetException(new BridgeTransportException(
                Foundation.DescriptionOf(error) ?? "The Bridge couldn't be connected to."));
        }
    }

    private void OnDisconnected(nint peripheral, nint error)
    {
        if (_connections.TryGetValue(peripheral, out var connection))
        {
            connection.HandleDisconnected(Foundation.DescriptionOf(error) ?? "The Bridge disconnected");
        }
    }

    // ----------------------------------------------------------------- state

    private async Task WhenPoweredOnAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _stateKnown.Task.WaitAsync(StateTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new BlePlatformUnavailableException(BleUnavailableReason.StackUnavailable,
                "macOS didn't say whether Bluetooth is on, so check Bluetooth is working.");
        }

        var state = State();
        if (state != CentralManagerState.PoweredOn)
        {
            throw Unavailable(state);
        }
    }

    private CentralManagerState State() => (CentralManagerState)ObjC.Send(_manager, ObjC.Selector("state"));

    private void OnStateChanged()
    {
        var state = State();
        if (state is CentralManagerState.Unknown or CentralManagerState.Resetting)
        {
            return;
        }

        _stateKnown.TrySetResult();
        if (state == CentralManagerState.PoweredOn)
        {
            return;
        }

        // Below PoweredOn every peripheral is gone without a disconnect callback, so each link
        // and each pending connect is ended here.
        var reason = Unavailable(state);
        foreach (var connected in _connecting.Values)
        {
            connected.TrySetException(reason);
        }

        foreach (var connection in _connections.Values)
        {
            connection.HandleDisconnected(reason.Message);
        }
    }

    private static BlePlatformUnavailableException Unavailable(CentralManagerState state) => state switch
    {
        CentralManagerState.Unsupported => new(BleUnavailableReason.Unsupported,
            "This Mac's Bluetooth can't reach a Bridge, so connect the Bridge over USB."),
        CentralManagerState.Unauthorized => new(BleUnavailableReason.PermissionDenied,
            "macOS wouldn't let NortaRio use Bluetooth. Check System Settings > Privacy & Security > Bluetooth."),
        CentralManagerState.PoweredOff => new(BleUnavailableReason.BluetoothOff,
            "Bluetooth is switched off."),
        _ => new(BleUnavailableReason.StackUnavailable,
            "Bluetooth isn't ready yet, so try again in a moment."),
    };

    // --------------------------------------------------------- delegate class

    private static nint RegisterDelegateClass()
    {
        var cls = ObjC.AllocateClassPair(ObjC.Class("NSObject"), "NortaRioBluetoothDelegate");
        // v = void, @ = object, : = selector; every callback returns nothing and takes objects.
        Add(cls, "centralManagerDidUpdateState:", nameof(DidUpdateState), "v@:@");
        Add(cls, "centralManager:didDiscoverPeripheral:advertisementData:RSSI:", nameof(DidDiscoverPeripheral), "v@:@@@@");
        Add(cls, "centralManager:didConnectPeripheral:", nameof(DidConnectPeripheral), "v@:@@");
        Add(cls, "centralManager:didFailToConnectPeripheral:error:", nameof(DidFailToConnectPeripheral), "v@:@@@");
        Add(cls, "centralManager:didDisconnectPeripheral:error:", nameof(DidDisconnectPeripheral), "v@:@@@");
        Add(cls, "peripheral:didDiscoverServices:", nameof(DidDiscoverServices), "v@:@@");
        Add(cls, "peripheral:didDiscoverCharacteristicsForService:error:", nameof(DidDiscoverCharacteristics), "v@:@@@");
        Add(cls, "peripheral:didUpdateNotificationStateForCharacteristic:error:", nameof(DidUpdateNotificationState), "v@:@@@");
        Add(cls, "peripheral:didWriteValueForCharacteristic:error:", nameof(DidWriteValue), "v@:@@@");
        Add(cls, "peripheral:didUpdateValueForCharacteristic:error:", nameof(DidUpdateValue), "v@:@@@");
        ObjC.AddProtocol(cls, "CBCentralManagerDelegate");
        ObjC.AddProtocol(cls, "CBPeripheralDelegate");
        ObjC.RegisterClassPair(cls);
        return cls;
    }

    private static void Add(nint cls, string selector, string callback, string types) =>
        ObjC.AddMethod(cls, ObjC.Selector(selector),
            typeof(CoreBluetoothCentral).GetMethod(callback, BindingFlags.NonPublic | BindingFlags.Static)!
                .MethodHandle.GetFunctionPointer(),
            types);

    /// <summary>
    /// Runs a callback's work for the delegate's central. A managed exception must not unwind into
    /// CoreBluetooth, so one that escapes is dropped here.
    /// </summary>
    private static void Route(nint self, Action<CoreBluetoothCentral> work)
    {
        if (!Centrals.TryGetValue(self, out var central))
        {
            return;
        }

        var pool = ObjC.PushAutoreleasePool();
        try
        {
            work(central);
        }
        catch (Exception)
        {
        }
        finally
        {
            ObjC.PopAutoreleasePool(pool);
        }
    }

    /// <summary>Runs a peripheral callback's work for the connection of that peripheral, if any.</summary>
    private static void RouteToConnection(nint self, nint peripheral, Action<MacBleNusConnection> work) =>
        Route(self, central =>
        {
            if (central._connections.TryGetValue(peripheral, out var connection))
            {
                work(connection);
            }
        });

    [UnmanagedCallersOnly]
    private static void DidUpdateState(nint self, nint selector, nint manager) =>
        Route(self, central => central.OnStateChanged());

    [UnmanagedCallersOnly]
    private static void DidDiscoverPeripheral(nint self, nint selector, nint manager, nint peripheral,
        nint advertisementData, nint rssi) =>
        Route(self, central => central.OnDiscovered(peripheral, advertisementData, rssi));

    [UnmanagedCallersOnly]
    private static void DidConnectPeripheral(nint self, nint selector, nint manager, nint peripheral) =>
        Route(self, central => central.OnConnected(peripheral));

    [UnmanagedCallersOnly]
    private static void DidFailToConnectPeripheral(nint self, nint selector, nint manager, nint peripheral, nint error) =>
        Route(self, central => central.OnFailedToConnect(peripheral, error));

    [UnmanagedCallersOnly]
    private static void DidDisconnectPeripheral(nint self, nint selector, nint manager, nint peripheral, nint error) =>
        Route(self, central => central.OnDisconnected(peripheral, error));

    [UnmanagedCallersOnly]
    private static void DidDiscoverServices(nint self, nint selector, nint peripheral, nint error) =>
        RouteToConnection(self, peripheral, connection => connection.HandleServicesDiscovered(error));

    [UnmanagedCallersOnly]
    private static void DidDiscoverCharacteristics(nint self, nint selector, nint peripheral, nint service, nint error) =>
        RouteToConnection(self, peripheral, connection => connection.HandleCharacteristicsDiscovered(service, error));

    [UnmanagedCallersOnly]
    private static void DidUpdateNotificationState(nint self, nint selector, nint peripheral, nint characteristic, nint error) =>
        RouteToConnection(self, peripheral, connection => connection.HandleNotificationStateChanged(error));

    [UnmanagedCallersOnly]
    private static void DidWriteValue(nint self, nint selector, nint peripheral, nint characteristic, nint error) =>
        RouteToConnection(self, peripheral, connection => connection.HandleWriteFinished(error));

    [UnmanagedCallersOnly]
    private static void DidUpdateValue(nint self, nint selector, nint peripheral, nint characteristic, nint error)
    {
        // A failed read carries no new value, so only a clean update is passed on.
        if (error == nint.Zero)
        {
            RouteToConnection(self, peripheral, connection => connection.HandleValueChanged(characteristic));
        }
    }

    /// <summary>What one scan has heard, keyed by peripheral identifier.</summary>
    private sealed class Scan
    {
        public ConcurrentDictionary<string, BleAdvertisement> Found { get; } = new();
        public ConcurrentDictionary<string, bool> HasService { get; } = new();
    }
}
