namespace NortaRio.Resources;

/// <summary>
/// Branding values in one place; the extension includes its leading dot.
/// </summary>
public static class WhiteLabel
{
    /// <summary>
    /// NORTARIO_SERVICES_URL, when set, puts every web address below under that one base, such as the
    /// local stand-in in stubs/MakerServices; unset, the maker's own addresses are used.
    /// </summary>
    private static readonly string? ServicesBase = Environment.GetEnvironmentVariable("NORTARIO_SERVICES_URL")?.TrimEnd('/');
    private static string At(string path, string address) => string.IsNullOrEmpty(ServicesBase) ? address : ServicesBase + path;

    public static string ProductName { get; } = "NortaRio";
    public static string Company { get; } = "FentaVel";
    public static string FileExtension { get; } = ".abs";
    public static string CompanyWebsite { get; } = At("/", "https://fentavel.example");
    public static string DistributionURL { get; } = At("/nortario/releases", $"https://software.fentavel.example/nortario/releases");
    /// <summary>
    /// Settable at runtime, unlike most of these values.
    /// </summary>
    public static string PingURL { get; set; } = At("/", $"https://software.fentavel.example");
    public static string FirmwareURL { get; } = At("/firmware", $"https://firmware.fentavel.example");
    public static string ContactURL { get; set; } = At("/contact", $"https://software.fentavel.example/contact");
    public static string TutorialURL { get; } = At("/nortario/tutorials", $"https://software.fentavel.example/nortario/tutorials");
    public static string HumanSoundsURL { get; } = At("/nortario/human_sounds.json", $"https://software.fentavel.example/nortario/human_sounds.json");
}
