namespace NortaRio.Bridge.Exceptions;

/// <summary>
/// Why BLE can't be used.
/// </summary>
public enum BleUnavailableReason
{
    /// <summary>
    /// Each value names one distinct reason BLE cannot be used.
    /// </summary>
    NoAdapter,
    BluetoothOff,
    PermissionDenied,
    StackUnavailable,
    Unsupported,
}
