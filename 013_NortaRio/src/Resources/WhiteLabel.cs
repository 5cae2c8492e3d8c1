namespace NortaRio.Resources;

/// <summary>
/// Branding values in one place; the extension includes its leading dot.
/// </summary>
public static class WhiteLabel
{
    public static string ProductName { get; } = "NortaRio";
    public static string Company { get; } = "FentaVel";
    public static string FileExtension { get; } = ".abs";
    public static string CompanyWebsite { get; } = "https://fentavel.example";
    public static string DistributionURL { get; } = $"https://software.fentavel.example/nortario/releases";
    /// <summary>
    /// Settable at runtime, unlike most of these values.
    /// </summary>
    public static string PingURL { get; set; } = $"https://software.fentavel.example";
    public static string FirmwareURL { get; } = $"https://firmware.fentavel.example";
    public static string ContactURL { get; set; } = $"https://software.fentavel.example/contact";
    public static string TutorialURL { get; } = $"https://software.fentavel.example/nortario/tutorials";
    public static string HumanSoundsURL { get; } = $"https://software.fentavel.example/nortario/human_sounds.json";
}
