/*
 * Fixed switches, both off, that code checks to show features.
 */
namespace NortaRio.Resources;

public static class FeatureFlags
{
    public static bool ShowAbyssBridge { get; } = false;
    public static bool ShowVariations { get; } = false;
}
