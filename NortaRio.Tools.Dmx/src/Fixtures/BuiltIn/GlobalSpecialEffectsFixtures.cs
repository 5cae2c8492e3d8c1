/*
 * Builds the built-in profiles for one special-effects brand: a snow machine, a cold spark machine
 * and an upshot fog machine with LEDs. The snow machine is written as a FixtureProfile object
 * initializer that sets Manufacturer and Category to the same string. The other two use
 * FixtureBuilder.Profile followed by SetManufacturer.
 */
using System.Collections.Generic;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.Dmx.Fixtures.BuiltIn;

public static class GlobalSpecialEffectsFixtures
{
    /// <summary>
    /// Snow Mode splits 0–255 into four 64-value bands, so 64 starts the 5-Min Cycle, 128 the
    /// 15-Min Cycle and 192 Always On. Sparks stays Off up to 177 and fires from 178. The fog
    /// machine's Master Switch starts at 255, while its other channels start at 0.
    /// </summary>
    public static List<FixtureProfile> Create() =>
    [
        new FixtureProfile
        {
            Id = "gse-snow-machine",
            Name = "Snow Machines",
            Manufacturer = "Global Special Effects",
            Category = "Global Special Effects",
            Description = "All Global Special Effects snow machines with DMX",
            Channels =
            [
                new("Mode", ChannelRole.Mode, 0,
                    new FixtureRange("Off", 0, 63),
                    new FixtureRange("5-Min Cycle", 64, 127),
                    new FixtureRange("15-Min Cycle", 128, 191),
                    new FixtureRange("Always On", 192, 255)),
                new("Cycle Length", ChannelRole.Speed, 128),
                new("On Time", ChannelRole.Speed, 64),
                new("Flake Size", ChannelRole.Generic, 128),
            ],
        },
        FixtureBuilder.Profile("gse-cold-spark", "Cold Sparks Machine", "Global Special Effects", "A machine that produces safe sparks",
            new FixtureChannel("Sparks", ChannelRole.Generic, 0,
                new FixtureRange("Off", 0, 177),
                new FixtureRange("On", 178, 255)))
            .SetManufacturer("Global Special Effects"),

        FixtureBuilder.Profile("gse-f1500-fog-machine", "F-1500 LED Fog Machine", "Global Special Effects", "Upshot fog machine with LEDs",
            new FixtureChannel("Fog", ChannelRole.Fog, 0,
                new FixtureRange("Off", 0, 9),
                new FixtureRange("On", 10, 255)),
            new FixtureChannel("Green", ChannelRole.Green, 0,
                new FixtureRange("Off", 0, 9),
                new FixtureRange("On", 10, 255)),
            new FixtureChannel("Blue", ChannelRole.Blue, 0,
                new FixtureRange("Off", 0, 9),
                new FixtureRange("On", 10, 255)),
            new FixtureChannel("Red", ChannelRole.Red, 0,
                new FixtureRange("Off", 0, 9),
                new FixtureRange("On", 10, 255)),
            new FixtureChannel("Green/Blue/Red All On", ChannelRole.Generic, 0),
            new FixtureChannel("Seven Color Auto and Speed", ChannelRole.Generic, 0),
            new FixtureChannel("Seven Color Strobe and Speed", ChannelRole.Generic, 0),
            new FixtureChannel("Master Switch", ChannelRole.Generic, 255))
            .SetManufacturer("Global Special Effects"),
    ];
}
