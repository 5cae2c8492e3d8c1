namespace NortaRio.Contracts.Devices;

/// <summary>
/// Names the keys device-owned text is stored under in a device's resource strings.
/// </summary>
public static class KnownResourceStrings
{
    /// <summary>
    /// These are keys into IAbyssDevice.ResourceStrings and are read through Resource, so a device
    /// without them falls back.
    /// </summary>
    public const string SdCardExport = "sd_card_export";
    public const string AbyssBusExport = "abyss_bus_export";
}
