using System.Collections.Generic;
using NortaRio.Bridge.Exceptions;
using Tmds.DBus.Protocol;

namespace NortaRio.Bridge.Transports.Ble.Linux;

/// <summary>
/// The link to one Bridge, as BlueZ draws it.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="MaxWriteLength"/> is read once, at connect time, rather
/// than on every write.
/// </para>
/// <para>
/// Notifications are armed with <c>StartNotify</c> and arrive as
/// <c>PropertiesChanged</c> on the characteristic's <c>Value</c>.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class BluezNusConnection : IBleNusConnection
{
    /// <summary>The smallest write length used.</summary>
    private const int SmallestMtu = 20;

    /// <summary>The largest write length used.</summary>
    private const int LargestUsefulWrite = 244;

    private readonly BluezDbus _bus;
    private readonly string _devicePath;
    private readonly string _rxPath;
    private readonly string _txPath;

    private IDisposable? _valueWatch;
    private IDisposable? _deviceWatch;
    private int _closed;

    public BluezNusConnection(
        BluezDbus bus, string devicePath, string rxPath, string txPath, int maxWriteLength)
    {
        _bus = bus;
        _devicePath = devicePath;
        _rxPath = rxPath;
        _txPath = txPath;
        // Clamped so a reported length below 20 or above 244 never reaches the chunking code; for
        // example 512 becomes 244 and 0 becomes 20.
        MaxWriteLength = Math.Clamp(maxWriteLength, SmallestMtu, LargestUsefulWrite);
    }

    public int MaxWriteLength { get; }

    public event Action<byte[]>? Notified;

    public event Action<string>? Disconnected;

    /// <summary>Starts listening for notifications and device loss.</summary>
    public async Task StartAsync()
    {
        // Both watches are in place before StartNotify, so no notification or disconnect raised as
        // notifying starts is missed.
        _valueWatch = await _bus.WatchPropertiesAsync(_txPath, OnCharacteristicChanged)
            .ConfigureAwait(false);
        _deviceWatch = await _bus.WatchPropertiesAsync(_devicePath, OnDeviceChanged)
            .ConfigureAwait(false);

        // StartNotify arms the notification; BlueZ reports each one
        // through PropertiesChanged.
        await _bus.CallAsync(_txPath, "org.bluez.GattCharacteristic1", "StartNotify")
            .ConfigureAwait(false);
    }

    public Task WriteAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken)
    {
        // Once the link is closed or lost, writes fail as not connected instead of going to a
        // device BlueZ may already have dropped.
        if (_closed != 0)
        {
            throw new BridgeNotConnectedException();
        }

        return _bus.WriteCharacteristicAsync(_rxPath, chunk);
    }

    private void OnCharacteristicChanged(
        string @interface, Dictionary<string, VariantValue> properties)
    {
        if (@interface != "org.bluez.GattCharacteristic1"
            || !properties.TryGetValue("Value", out var value))
        {
            return;
        }

        var bytes = value.GetArray<byte>();
        // Empty or missing values are not passed on, so listeners only ever see at least one byte.
        if (bytes is { Length: > 0 })
        {
            Notified?.Invoke(bytes);
        }
    }

    private void OnDeviceChanged(
        string @interface, Dictionary<string, VariantValue> properties)
    {
        if (@interface != "org.bluez.Device1"
            || !properties.TryGetValue("Connected", out var connected))
        {
            return;
        }

        // Only a change to false counts as loss; other Device1 property changes are ignored.
        if (!connected.GetBool())
        {
            Fail("The Bridge disconnected");
        }
    }

    private void Fail(string reason)
    {
        // The exchange makes Disconnected fire at most once, even if BlueZ reports the loss
        // repeatedly or it races with disposal.
        if (Interlocked.Exchange(ref _closed, 1) == 0)
        {
            Disconnected?.Invoke(reason);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Marked closed first so a Connected=false raised while tearing down does not fire
        // Disconnected.
        Interlocked.Exchange(ref _closed, 1);
        _valueWatch?.Dispose();
        _deviceWatch?.Dispose();

        try
        {
            await _bus.CallAsync(_txPath, "org.bluez.GattCharacteristic1", "StopNotify")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The device may already be gone.
        }

        // Disconnect is best effort too; a device that is already gone makes this call fail with
        // nothing to report.
        try
        {
            await _bus.CallAsync(_devicePath, "org.bluez.Device1", "Disconnect")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
