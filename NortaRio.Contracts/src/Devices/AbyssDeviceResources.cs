namespace NortaRio.Contracts.Devices;

/// <summary>
/// Resolves one of an <see cref="IAbyssDevice"/>'s own text from its catalog, with a fallback.
/// </summary>
public static class AbyssDeviceResources
{
    /// <summary>
    /// A key that is missing, or whose text is empty or only whitespace, gives the fallback, so a
    /// blank catalog entry never hides the default.
    /// </summary>
    public static string Resource(this IAbyssDevice device, string key, string fallback)
        => device.ResourceStrings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
}
