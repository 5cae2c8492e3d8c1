/*
 * Runs one CoreBluetooth peripheral through a fixed handshake, then carries writes and
 * notifications for it. The handshake sets the delegate, discovers the UART service, finds the Rx
 * and Tx characteristics, turns on notifications for Tx, and then reads the write length. Each
 * step posts an Objective-C call on the dispatch queue and awaits a TaskCompletionSource that the
 * matching Handle method completes through Finish. WaitFor bounds every such wait by StepTimeout.
 * The _closed flag is shared by HandleDisconnected and DisposeAsync so that teardown runs once,
 * and a disconnect fails any wait still pending.
 */
using System.Runtime.Versioning;
using NortaRio.Bridge.Exceptions;

namespace NortaRio.Bridge.Transports.Ble.MacOS;

/// <summary>A live connection to one Bridge, over CoreBluetooth.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacBleNusConnection : IBleNusConnection, IAsyncDisposable
{
    /// <summary>
    /// Floor for MaxWriteLength, and its value until StartAsync measures the real one.
    /// </summary>
    private const int SmallestMtu = 20;
    /// <summary>
    /// Ceiling on MaxWriteLength, however large a length the peripheral reports.
    /// </summary>
    private const int LargestUsefulWrite = 244;

    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(10);

    private readonly CoreBluetoothCentral _central;
    private readonly Dispatch _queue;
    private readonly nint _peripheral;

    /// <summary>
    /// One waiter per handshake step, each created just before its request and completed by the
    /// matching Handle method.
    /// </summary>
    private TaskCompletionSource<bool>? _servicesFound;
    private TaskCompletionSource<bool>? _characteristicsFound;
    private TaskCompletionSource<bool>? _notificationsOn;
    /// <summary>
    /// Holds the waiter of the latest write; HandleWriteFinished completes whichever one is stored
    /// here.
    /// </summary>
    private TaskCompletionSource<bool>? _writeFinished;

    private nint _rx;
    private nint _tx;

    /// <summary>
    /// 0 while open and 1 once closed; it is only ever set through Interlocked.Exchange.
    /// </summary>
    private int _closed;

    public MacBleNusConnection(CoreBluetoothCentral central, Dispatch queue, nint peripheral)
    {
        _central = central;
        _queue = queue;
        _peripheral = peripheral;
    }

    public int MaxWriteLength { get; private set; } = SmallestMtu;

    public event Action<byte[]>? Notified;
    public event Action<string>? Disconnected;

    // -------------------------------------------------------------- handshake

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The delegate is set before any discovery request, so the peripheral's callbacks reach
        // the central's delegate.
        ObjC.Send(_peripheral, ObjC.Selector("setDelegate:"), _central.DelegateHandle);
        // The waiter exists before the request goes out, so a callback that arrives quickly still
        // finds it.
        _servicesFound = Waiter();
        await _queue.RunAsync(() =>
        {
            var services = Foundation.Array(Foundation.Uuid(NordicUart.Service));
            return ObjC.Send(_peripheral, ObjC.Selector("discoverServices:"), services);
        }).ConfigureAwait(false);
        await WaitFor(_servicesFound, "finding the UART service", cancellationToken).ConfigureAwait(false);

        var service = FindService();
        // A zero handle means the discovered services include no UART service.
        if (service == nint.Zero)
        {
            throw new BridgeTransportException("The Bridge doesn't have the UART service, so check its firmware.");
        }

        _characteristicsFound = Waiter();
        await _queue.RunAsync(() =>
        {
            var wanted = Foundation.Array(Foundation.Uuid(NordicUart.Rx), Foundation.Uuid(NordicUart.Tx));
            return ObjC.Send(_peripheral, ObjC.Selector("discoverCharacteristics:forService:"),
                wanted, service);
        }).ConfigureAwait(false);
        await WaitFor(_characteristicsFound, "finding the UART characteristics", cancellationToken)
            .ConfigureAwait(false);

        FindCharacteristics(service);
        // Both characteristics are needed: writes go to Rx and notifications come from Tx.
        if (_rx == nint.Zero || _tx == nint.Zero)
        {
            throw new BridgeTransportException("The Bridge's UART service is missing a characteristic.");
        }

        _notificationsOn = Waiter();
        await _queue.RunAsync(() =>
        {
            const int on = 1;
            // The flag 1 turns notifications on for Tx.
            return ObjC.SendWithArgumentAndFlag(_peripheral, ObjC.Selector("setNotifyValue:forCharacteristic:"), on, _tx);
        }).ConfigureAwait(false);
        await WaitFor(_notificationsOn, "turning on notifications", cancellationToken).ConfigureAwait(false);

        // 1 stands for the without-response write type in CoreBluetooth.
        const int withoutResponse = 1;
        var mtu = (int)ObjC.SendForLengthOfKind(_peripheral,
            ObjC.Selector("maximumWriteValueLengthForType:"), withoutResponse);
        // For example, a reported 512 becomes 244, 182 stays 182, and 0 becomes 20.
        MaxWriteLength = Math.Clamp(mtu, SmallestMtu, LargestUsefulWrite);
    }

    // ----------------------------------------------------------------- io

    public async Task WriteAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken)
    {
        if (_closed != 0)
        {
            throw new BridgeNotConnectedException();
        }

        // The call awaits its own local waiter, so a later write that replaces _writeFinished does
        // not change what this call waits on.
        var finished = Waiter();
        _writeFinished = finished;
        await _queue.RunAsync(() =>
        {
            var data = Foundation.Data(chunk.Span);
            // 0 is the with-response type, so the peripheral reports each write back through
            // HandleWriteFinished.
            const int withResponse = 0;
            return ObjC.SendWithValueAndKind(_peripheral, ObjC.Selector("writeValue:forCharacteristic:type:"),
                data, _rx, withResponse);
        }).ConfigureAwait(false);
        await WaitFor(finished, "a Bluetooth write", cancellationToken).ConfigureAwait(false);
    }

    // The queue's delegate entry points for this one connection.

    public void HandleServicesDiscovered(nint error) => Finish(_servicesFound, error);

    /// <summary>
    /// The service argument is not used; any characteristic-discovery callback completes the
    /// current step.
    /// </summary>
    public void HandleCharacteristicsDiscovered(nint service, nint error) =>
        Finish(_characteristicsFound, error);

    public void HandleNotificationStateChanged(nint error) => Finish(_notificationsOn, error);

    public void HandleWriteFinished(nint error) => Finish(_writeFinished, error);

    public void HandleValueChanged(nint characteristic)
    {
        var bytes = Foundation.ToBytes(ObjC.Send(characteristic, ObjC.Selector("value")));
        // Empty values are dropped rather than raised as a notification.
        if (bytes.Length > 0)
        {
            Notified?.Invoke(bytes);
        }
    }

    public void HandleDisconnected(string reason)
    {
        // Only the first close gets past this point, whether it comes from here or from
        // DisposeAsync.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        // One exception fails every pending step; TrySetException leaves waiters that have already
        // completed unchanged.
        var cause = new BridgeTransportException(reason);
        _servicesFound?.TrySetException(cause);
        _characteristicsFound?.TrySetException(cause);
        _notificationsOn?.TrySetException(cause);
        _writeFinished?.TrySetException(cause);
        Disconnected?.Invoke(reason);
    }

    // --------------------------------------------------------------- helpers

    private nint FindService()
    {
        var services = ObjC.Send(_peripheral, ObjC.Selector("services"));
        // The wanted UUID is in dashed form so it can be compared with UUIDString, ignoring case.
        var wanted = NordicUart.Service.ToString("D").ToUpperInvariant();
        for (var i = 0; i < Foundation.ArrayCount(services); i++)
        {
            var item = Foundation.ArrayItem(services, i);
            if (UuidOf(item)?.Equals(wanted, StringComparison.OrdinalIgnoreCase) == true)
            {
                return item;
            }
        }

        return nint.Zero;
    }

    private void FindCharacteristics(nint service)
    {
        var characteristics = ObjC.Send(service, ObjC.Selector("characteristics"));
        var rx = NordicUart.Rx.ToString("D").ToUpperInvariant();
        var tx = NordicUart.Tx.ToString("D").ToUpperInvariant();

        for (var i = 0; i < Foundation.ArrayCount(characteristics); i++)
        {
            var item = Foundation.ArrayItem(characteristics, i);
            var uuid = UuidOf(item);
            if (uuid is null)
            {
                continue;
            }

            // If several characteristics match, the last one in the array wins.
            if (uuid.Equals(rx, StringComparison.OrdinalIgnoreCase))
            {
                _rx = item;
            }
            else if (uuid.Equals(tx, StringComparison.OrdinalIgnoreCase))
            {
                _tx = item;
            }
        }
    }

    /// The full 128-bit form, dashes and all - what CBUUID's UUIDString gives back for these.
    private static string? UuidOf(nint item) =>
        Foundation.ToString(ObjC.Send(ObjC.Send(item, ObjC.Selector("UUID")), ObjC.Selector("UUIDString")));

    private static TaskCompletionSource<bool> Waiter() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static void Finish(TaskCompletionSource<bool>? waiter, nint error)
    {
        // A callback for a step that never began finds no waiter and is ignored.
        if (waiter is null)
        {
            return;
        }

        var description = Foundation.DescriptionOf(error);
        // A null description means the callback carried no error, so the step succeeded.
        if (description is null)
        {
            waiter.TrySetResult(true);
        }
        else
        {
            waiter.TrySetException(new BridgeTransportException(description));
        }
    }

    private static async Task WaitFor(TaskCompletionSource<bool>? waiter, string what,
        CancellationToken cancellationToken)
    {
        // A step with no waiter has nothing to wait for and returns at once.
        if (waiter is null)
        {
            return;
        }

        try
        {
            await waiter.Task.WaitAsync(StepTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Only the timeout is translated; cancellation still surfaces as
            // OperationCanceledException.
            throw new BridgeTimeoutException(what, StepTimeout);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Notifications are turned off only by the first close, and only if Tx was found; the call
        // is posted to the queue and not awaited.
        if (Interlocked.Exchange(ref _closed, 1) == 0 && _tx != nint.Zero)
        {
            _queue.Post(() =>
            {
                const int off = 0;
                ObjC.SendWithArgumentAndFlag(_peripheral, ObjC.Selector("setNotifyValue:forCharacteristic:"), off, _tx);
            });
        }

        // These two calls run on every dispose, even when the connection was already closed.
        _central.Forget(_peripheral);
        _central.Disconnect(_peripheral);
        return ValueTask.CompletedTask;
    }
}
