namespace NortaRio.Bridge.Transports.Ble;

/// <summary>
/// The Nordic UART radio service: the plain, two-way channel a Bridge carries AbyssDMV over.
/// Receiving is what the Bridge sends; sending is what it is told.
/// </summary>
public static class NordicUart
{
    /// <summary>
    /// Rx and Tx share this base and differ only in the second group (0002 and 0003).
    /// </summary>
    public static readonly Guid Service = Guid.Parse("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");

    /// <summary>What the Bridge is told.</summary>
    public static readonly Guid Rx = Guid.Parse("6E400002-B5A3-F393-E0A9-E50E24DCCA9E");

    /// <summary>What the Bridge sends, received as notifications rather than read for.</summary>
    public static readonly Guid Tx = Guid.Parse("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");

    /// <summary>The name every Bridge is built with.</summary>
    public const string DeviceName = "Abyss Bridge";

    /// <summary>A mark in the name that identifies a Bridge, whatever else the name says.</summary>
    public const string Mark = "(AB)";

    /// <summary>Whether a name, as advertised, identifies a Bridge.</summary>
    public static bool IsBridgeName(string? name) =>
        !string.IsNullOrEmpty(name) && (name.Contains(Mark, StringComparison.OrdinalIgnoreCase) ||
                                        name.Replace(" ", string.Empty).Equals(DeviceName.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
}
