namespace NortaRio.Devices.Hardware;

/// <summary>
/// Output Zero operating modes, stored as the drop-down value in the settings file.
/// </summary>
public enum EOMode
{
    DEFAULT = 0,
    START = 1,
    END = 2,
    STARTEND = 3,
    STROBE = 4,
}
