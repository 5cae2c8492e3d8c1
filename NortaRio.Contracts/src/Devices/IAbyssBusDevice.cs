namespace NortaRio.Contracts.Devices;

/// <summary>
/// A device that can be driven over a live bus. The host reads these from the device rather than
/// hardcoding them.
/// </summary>
public interface IAbyssBusDevice : IAbyssDevice
{
    /// <summary>
    /// Whether this device can be driven over a live bus at all.
    /// </summary>
    bool SupportsLiveControl { get; }

    /// <summary>
    /// The oldest firmware this device supports for live control; the host compares against it.
    /// </summary>
    int MinimumLiveControlFirmware { get; }
}
