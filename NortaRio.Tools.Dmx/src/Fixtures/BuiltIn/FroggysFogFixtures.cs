/*
 * Builds the built-in profiles for one brand's foggers, upshot machines, ground foggers, hazers,
 * and snow, bubble and flame machines. Every profile is made by FixtureBuilder.Profile from an id,
 * a display name, a third string, a description and its channels in list order. It is then passed
 * through SetManufacturer with that same third string. Most channels split their values into Off
 * at 0–10 and On or Speed from 11 up, so a starting value of 0 leaves a machine idle and 11 is the
 * lowest running value.
 */
using System.Collections.Generic;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.Dmx.Fixtures.BuiltIn;

/// <summary>
/// Holds no state, and Create is its only member. As an expression-bodied method, Create builds new
/// FixtureChannel and FixtureRange objects on each call. Master Dimmer channels start at 255, the
/// top of their Brightness band. Flame Preset Colors cuts 11–250 into twelve 20-value bands (Real
/// Fire 11–30, Red 31–50, and so on to Purple 231–250), and Magenta takes the last five values,
/// 251–255.
/// </summary>
public static class FroggysFogFixtures
{
    /// <summary>
    /// Channels that carry .OnLed must be written as new FixtureChannel(...), because C# allows no
    /// member call on a target-typed new(...); the rest take their type from the parameter. Inner
    /// colour channels are tagged 1 and outer ones 2, in the same order as the names given to
    /// SetLedNames, and the turbo model lists its outer ring first. That model moves Off to 0–9,
    /// counts Idle Fan Speed as Off up to 128, and starts its Safety Channel at 55, which lies
    /// inside the 50–200 Valid Operation band rather than either Invalid band.
    /// </summary>
    public static List<FixtureProfile> Create() =>
    [
        // Fogger
        FixtureBuilder.Profile("froggys-titan-1500", "Titan 1500", "Froggy's Fog", "Titan 1500 DMX Fog Machine",
            new FixtureChannel("Fog", ChannelRole.Fog, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255))).SetManufacturer("Froggy's Fog"),

        // Upshot
        FixtureBuilder.Profile("froggys-hyperion", "Hyperion D4/D6/SJ8", "Froggy's Fog", "Basic Hyperion Upshot Machines",
            new FixtureChannel("Fog", ChannelRole.Fog, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)),
            new FixtureChannel("Inner Red",   ChannelRole.Red,   0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(1),
            new FixtureChannel("Inner Green", ChannelRole.Green, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(1),
            new FixtureChannel("Inner Blue",  ChannelRole.Blue,  0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(1),
            new FixtureChannel("Inner Amber", ChannelRole.Amber, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(1),
            new FixtureChannel("Inner White", ChannelRole.White, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(1),
            new FixtureChannel("Inner UV",    ChannelRole.UV,    0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(1),
            new FixtureChannel("Outer Red",   ChannelRole.Red,   0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(2),
            new FixtureChannel("Outer Green", ChannelRole.Green, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(2),
            new FixtureChannel("Outer Blue",  ChannelRole.Blue,  0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(2),
            new FixtureChannel("Outer Amber", ChannelRole.Amber, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(2),
            new FixtureChannel("Outer White", ChannelRole.White, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(2),
            new FixtureChannel("Outer UV",    ChannelRole.UV,    0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)).OnLed(2),
            new("Color Mixing", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 10), new FixtureRange("Color Mixing", 11, 255)),
            new("Auto Color",   ChannelRole.Generic, 0, new FixtureRange("Off", 0, 10), new FixtureRange("Color 1-19 Rotating, speed slow to fast", 11, 255)),
            new("Strobe",       ChannelRole.Strobe,  0, new FixtureRange("Off", 0, 10), new FixtureRange("Speed", 11, 255)),
            new("Master Dimmer", ChannelRole.Intensity, 255, new FixtureRange("Off", 0, 10), new FixtureRange("Brightness", 11, 255)))
        .SetManufacturer("Froggy's Fog").SetLedNames("Inner", "Outer"),

        FixtureBuilder.Profile("froggys-hyperion-tj10", "Hyperion TJ10", "Froggy's Fog", "Turbo Jet Hyperion Upshot Machine",
            new FixtureChannel("Fog", ChannelRole.Fog, 0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)),
            new("Idle Fan Speed", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 128), new FixtureRange("Speed", 129, 255)),
            new FixtureChannel("Outer Red",   ChannelRole.Red,   0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)).OnLed(2),
            new FixtureChannel("Outer Green", ChannelRole.Green, 0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)).OnLed(2),
            new FixtureChannel("Outer Blue",  ChannelRole.Blue,  0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)).OnLed(2),
            new FixtureChannel("Outer Amber", ChannelRole.Amber, 0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)).OnLed(2),
            new FixtureChannel("Inner Red",   ChannelRole.Red,   0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)).OnLed(1),
            new FixtureChannel("Inner Green", ChannelRole.Green, 0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)).OnLed(1),
            new FixtureChannel("Inner Blue",  ChannelRole.Blue,  0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)).OnLed(1),
            new FixtureChannel("Inner Amber", ChannelRole.Amber, 0, new FixtureRange("Off", 0, 9), new FixtureRange("On", 10, 255)).OnLed(1),
            new("Color Mixing", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 9), new FixtureRange("Color Mixing", 10, 255)),
            new("Color Mixing", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 9), new FixtureRange("Color Mixing", 10, 255)),
            new("Auto Color", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 9), new FixtureRange("Color 1-19 Rotating, speed slow to fast", 10, 255)),
            new("Strobe", ChannelRole.Strobe, 0, new FixtureRange("Off", 0, 9), new FixtureRange("Speed", 10, 255)),
            new("Master Dimmer", ChannelRole.Intensity, 255, new FixtureRange("Off", 0, 9), new FixtureRange("Brightness", 10, 255)),
            new("Safety Channel", ChannelRole.Generic, 55, new FixtureRange("Invalid Operation", 0, 49), new FixtureRange("Valid Operation", 50, 200), new FixtureRange("Invalid Operation", 201, 255)))
        .SetManufacturer("Froggy's Fog").SetLedNames("Inner", "Outer"),

        // Ground fogger
        FixtureBuilder.Profile("froggys-poseidon-a2", "Poseidon Aqua 2", "Froggy's Fog", "Ultrasonic Ground Fogger",
            new FixtureChannel("Fog", ChannelRole.Fog, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)),
            new("Fan", ChannelRole.Fan, 11, new FixtureRange("Off", 0, 10), new FixtureRange("Speed", 11, 255)),
            new("Humidity", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 10), new FixtureRange("50% Humidity", 11, 127), new FixtureRange("100% Humidity", 128, 255)))
        .SetManufacturer("Froggy's Fog"),

        FixtureBuilder.Profile("froggys-poseidon-a6", "Poseidon Aqua 6", "Froggy's Fog", "220V Ultrasonic Ground Fogger",
            new FixtureChannel("Fog", ChannelRole.Fog, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)),
            new("Fan", ChannelRole.Fan, 11, new FixtureRange("Off", 0, 10), new FixtureRange("Speed", 11, 255)),
            new("Humidity", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 10), new FixtureRange("25% Humidity", 11, 62), new FixtureRange("50% Humidity", 63, 122), new FixtureRange("75% Humidity", 123, 183), new FixtureRange("100% Humidity", 184, 255)))
        .SetManufacturer("Froggy's Fog"),

        FixtureBuilder.Profile("froggys-titan-ground-fogger", "Titan Ice Ground Fog Machine", "Froggy's Fog", "Ice Based Ground Fogger",
            new FixtureChannel("Fog", ChannelRole.Fog, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)),
            new("Fan", ChannelRole.Fan, 11, new FixtureRange("Off", 0, 10), new FixtureRange("Speed", 11, 255)))
        .SetManufacturer("Froggy's Fog"),

        // Hazers
        FixtureBuilder.Profile("froggys-hazer-h4", "Titan Hazer H4", "Froggy's Fog", "Haze Machine",
            new("Fan", ChannelRole.Fan, 6, new FixtureRange("Off", 0, 5), new FixtureRange("Speed", 6, 255)),
            new("Haze", ChannelRole.Fog, 0, new FixtureRange("Off", 0, 5), new FixtureRange("On", 6, 255)))
        .SetManufacturer("Froggy's Fog"),

        FixtureBuilder.Profile("froggys-boreas-s4", "Boreas S4 Snow Machine", "Froggy's Fog", "Snow Machine",
            new FixtureChannel("Fluid", ChannelRole.Fog, 11, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)))
        .SetManufacturer("Froggy's Fog"),

        FixtureBuilder.Profile("froggys-fobbles-f8", "Fobbles F8 Pro", "Froggy's Fog", "Fog filled bubbles",
            new("Bubble Output", ChannelRole.Generic, 11, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)),
            new("Fog", ChannelRole.Fog, 11, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)),
            new("Fan", ChannelRole.Fan, 11, new FixtureRange("Off", 0, 10), new FixtureRange("Speed", 11, 255)),
            new("Bubble Cleaning Mode", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 10), new FixtureRange("Cleaning Mode", 11, 255)))
        .SetManufacturer("Froggy's Fog"),

        FixtureBuilder.Profile("froggys-venus-eb4", "Venus EB4 Bubbles", "Froggy's Fog", "Bubble Machine",
            new FixtureChannel("Fan", ChannelRole.Fan, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)))
        .SetManufacturer("Froggy's Fog"),

        FixtureBuilder.Profile("froggys-aquaflame6", "Poseidon Aqua Flame Multicolored", "Froggy's Fog", "Ultrasonic simulated flame machine",
            new("Flame Height", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 10), new FixtureRange("On", 11, 255)),
            new("Flame Volume", ChannelRole.Generic, 0, new FixtureRange("Off", 0, 10), new FixtureRange("Low", 11, 128), new FixtureRange("High", 129, 255)),
            new("Flame Booster Fan", ChannelRole.Fan, 0, new FixtureRange("Off", 0, 10), new FixtureRange("Speed", 11, 255)),
            new("Flame Preset Colors", ChannelRole.Generic, 0,
                new FixtureRange("Off", 0, 10),
                new FixtureRange("Real Fire", 11, 30), new FixtureRange("Red", 31, 50), new FixtureRange("Green", 51, 70),
                new FixtureRange("Blue", 71, 90), new FixtureRange("Yellow", 91, 110), new FixtureRange("Warm White", 111, 130),
                new FixtureRange("Cool White", 131, 150), new FixtureRange("Light Blue", 151, 170), new FixtureRange("Dark Blue", 171, 190),
                new FixtureRange("Aqua", 191, 210), new FixtureRange("Pink", 211, 230), new FixtureRange("Purple", 231, 250),
                new FixtureRange("Magenta", 251, 255)),
            new("Flame Brightness", ChannelRole.Intensity, 0, new FixtureRange("Off", 0, 10), new FixtureRange("Brightness", 11, 255)))
        .SetManufacturer("Froggy's Fog"),
    ];
}
