/*
 * Gathers the built-in fixture profiles into one list by concatenating three fixture sets in a
 * fixed order. FixtureBuilder supplies the shared channel, value-range and profile helpers those
 * sets are built from.
 */
using System.Collections.Generic;

namespace NortaRio.Tools.Dmx.Fixtures.BuiltIn;

// Built-in fixture profiles, all written directly in C#:
//   - Global Special Effects fixtures
//   - FroggysFog fixtures
//   - Generic fixtures
public static class BuiltInFixtures
{
    /// <summary>
    /// Builds a new list on each call, with the profiles in the order the three sets are added.
    /// </summary>
    public static List<FixtureProfile> Create()
    {
        var result = new List<FixtureProfile>();
        result.AddRange(GlobalSpecialEffectsFixtures.Create());
        result.AddRange(FroggysFogFixtures.Create());
        result.AddRange(GenericFixtures.Create());
        return result;
    }
}

internal static class FixtureBuilder
{
    /// <summary>
    /// Each read builds fresh range objects, so no two channels share one. A value of 50 falls in
    /// Slow (10-100).
    /// </summary>
    public static FixtureRange[] StrobeRanges =>
    [
        new("Off", 0, 9),
        new("Slow", 10, 100),
        new("Medium", 101, 180),
        new("Fast", 181, 255),
    ];

    public static FixtureRange[] OnOffRanges =>
    [
        new("Off", 0, 127),
        new("On", 128, 255),
    ];

    /// <summary>
    /// Defaults to 255, so a dimmer starts at full level, while the colour channels below start at
    /// 0.
    /// </summary>
    public static FixtureChannel Dimmer(string name = "Dimmer") =>
        new(name, ChannelRole.Intensity, 255);

    public static FixtureChannel Red() => new("Red", ChannelRole.Red);
    public static FixtureChannel Green() => new("Green", ChannelRole.Green);
    public static FixtureChannel Blue() => new("Blue", ChannelRole.Blue);
    public static FixtureChannel White() => new("White", ChannelRole.White);
    public static FixtureChannel Amber() => new("Amber", ChannelRole.Amber);
    public static FixtureChannel UV() => new("UV", ChannelRole.UV);
    public static FixtureChannel Strobe() => new("Strobe", ChannelRole.Strobe, 0, StrobeRanges);

    /// <summary>
    /// The channels are copied into a new list, and Manufacturer keeps the profile's default.
    /// </summary>
    public static FixtureProfile Profile(string id, string name, string category, string description, params FixtureChannel[] channels) =>
        new()
        {
            Id = id,
            Name = name,
            Category = category,
            Description = description,
            Channels = System.Linq.Enumerable.ToList(channels),
        };
}
