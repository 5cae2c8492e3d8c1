using System.Runtime.Versioning;
using NortaRio.Bridge.Exceptions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace NortaRio.Bridge.Transports.Ble.Windows;

/// <summary>
/// An open link to a Bridge whose Nordic UART service has already been found and (where it must
/// be) turned on: what <see cref="WindowsBlePlatform"/> works out and keeps, so that everything
/// above this point only ever sees finished links.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
internal sealed class WindowsBleNusConnection : IBleNusConnection
{
    // A write carried after the three-byte attribute header this write request needs: as much as
    // the link was agreed to carry at once, never less than the smallest the radio can promise
    // and never more than the service here is known to use at most.
    private const int SmallestMtu = 20;
    /// <summary>
    /// With SmallestMtu these give the MaxWriteLength range of 20 to 244 bytes.
    /// </summary>
    private const int LargestUsefulWrite = 244;

    /// <summary>
    /// Caps how long shutdown waits for the Bridge to answer.
    /// </summary>
    private static readonly TimeSpan CleanupTimeout = TimeSpan.FromSeconds(1);

    private readonly BluetoothLEDevice _device;
    private readonly GattSession _session;
    private readonly GattDeviceService _service;
    private readonly GattCharacteristic _rx;
    private readonly GattCharacteristic _tx;
    /// <summary>
    /// May be null; disposed, when present, on shutdown.
    /// </summary>
    private readonly BluetoothLEPreferredConnectionParametersRequest? _fastLink;
    private int _closed;

    public WindowsBleNusConnection(
        BluetoothLEDevice device,
        GattSession session,
        GattDeviceService service,
        GattCharacteristic rx,
        GattCharacteristic tx,
        BluetoothLEPreferredConnectionParametersRequest? fastLink)
    {
        _device = device;
        _session = session;
        _service = service;
        _rx = rx;
        _tx = tx;
        _fastLink = fastLink;
        _tx.ValueChanged += OnValueChanged;
        _device.ConnectionStatusChanged += OnConnectionStatusChanged;
    }

    /// <summary>
    /// A negotiated PDU of 247 gives 244; the default 23 gives 20.
    /// </summary>
    public int MaxWriteLength => Math.Clamp(_session.MaxPduSize - 3, SmallestMtu, LargestUsefulWrite);

    // Writes sent with no answer to wait for pile up at the adapter; too many outstanding can
    // overflow its queue, so no more than this many go at once.
    public int MostWritesInFlight => 8;

    public event Action<byte[]>? Notified;
    public event Action<string>? Disconnected;

    public Task WriteAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken) =>
        WriteAsync(chunk, GattWriteOption.WriteWithResponse, cancellationToken);

    public Task WriteUnacknowledgedAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken) =>
        WriteAsync(chunk, GattWriteOption.WriteWithoutResponse, cancellationToken);

    private async Task WriteAsync(ReadOnlyMemory<byte> chunk, GattWriteOption option, CancellationToken cancellationToken)
    {
        var writer = new global::Windows.Storage.Streams.DataWriter();
        // Copied into an array because the WinRT writer takes a byte array.
        writer.WriteBytes(chunk.ToArray());
        var result = await _rx.WriteValueWithResultAsync(writer.DetachBuffer(), option)
            .AsTask(cancellationToken).ConfigureAwait(false);
        // A bad status comes back as a result rather than an exception, so it is turned into one
        // here for the transport to fail on.
        if (result.Status != GattCommunicationStatus.Success)
            throw new IOException($"A Bluetooth write failed: {WinRtErrorText.Explain(result.Status, result.ProtocolError)}");
    }

    private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        var data = global::Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
        // Sized to everything in the buffer, so the whole notification is read in one call.
        var bytes = new byte[data.UnconsumedBufferLength];
        data.ReadBytes(bytes);
        Notified?.Invoke(bytes);
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            Fail("The Bridge disconnected");
    }

    private void Fail(string reason)
    {
        // Runs at most once; after DisposeAsync it does nothing.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        Disconnected?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Marked closed first so a disconnect during teardown raises no event.
        Interlocked.Exchange(ref _closed, 1);
        _tx.ValueChanged -= OnValueChanged;
        _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
        _fastLink?.Dispose();

        // Lets Windows drop the link once these objects are disposed.
        _session.MaintainConnection = false;
        // Turns notifications off while the link is still up, giving it only a short time to be answered.
        if (_device.ConnectionStatus == BluetoothConnectionStatus.Connected)
        {
            try
            {
                await _tx.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.None)
                    .AsTask().WaitAsync(CleanupTimeout).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The radio may already be gone; closing below ends all of this.
            }
        }
        // Disposed from service to device, in the reverse order of how they depend on each other.
        _service.Dispose();
        _session.Dispose();
        _device.Dispose();
    }
}
