/*
 * Builds general-purpose profiles for common devices, with the third Profile argument placing each
 * in Basic, Lights, Effects or Moving Heads. Most channels come from FixtureBuilder helpers such
 * as Dimmer, Red or Strobe. The rest are built directly with a name, a role and, where given, a
 * starting value and value bands. As an expression body, Create makes new FixtureChannel and
 * FixtureRange objects on each call.
 */
using System;
using System.Collections.Generic;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.Dmx.Fixtures.BuiltIn;

/// <summary>
/// Simple built-in fixtures covering common lights, effects and moving heads.
/// </summary>
public static class GenericFixtures
{
    /// <summary>
    /// Explicit starting values are UV at 255, and Flash Rate, the hazer Fan, Pan and Tilt at 128,
    /// halfway through 0–255. Fog and Haze count 0–9 as Off and 10–255 as output. Each switched
    /// channel (On / Off Device, the bubble Run channel and the four relays) starts at 0 and passes
    /// the same FixtureBuilder.OnOffRanges member, so they share one definition of their on and off
    /// bands. The dimmer pack reuses FixtureBuilder.Dimmer with one name per outlet.
    /// </summary>
    public static List<FixtureProfile> Create() =>
    [
        FixtureBuilder.Profile("generic-dimmer", "Dimmer", "Basic",
            "A single brightness channel. Also suits dimmer packs, one fixture per channel.",
            FixtureBuilder.Dimmer()),

        FixtureBuilder.Profile("generic-channel", "Single Channel", "Basic",
            "One channel with no particular meaning, for anything not listed here.",
            new FixtureChannel("Level")),

        FixtureBuilder.Profile("generic-switch", "On / Off Device", "Basic",
            "Something that is either on or off, like a DMX relay. Most switch at half way.",
            new FixtureChannel("Power", ChannelRole.Switch, 0, FixtureBuilder.OnOffRanges)),

        // Lights
        FixtureBuilder.Profile("generic-rgb", "RGB Light (3ch)", "Lights",
            "Red, green and blue. The most common layout for small LED lights.",
            FixtureBuilder.Red(), FixtureBuilder.Green(), FixtureBuilder.Blue()),

        FixtureBuilder.Profile("generic-rgbw", "RGBW Light (4ch)", "Lights",
            "Red, green, blue and white.",
            FixtureBuilder.Red(), FixtureBuilder.Green(), FixtureBuilder.Blue(), FixtureBuilder.White()),

        FixtureBuilder.Profile("generic-rgba", "RGBA Light (4ch)", "Lights",
            "Red, green, blue and amber.",
            FixtureBuilder.Red(), FixtureBuilder.Green(), FixtureBuilder.Blue(), FixtureBuilder.Amber()),

        FixtureBuilder.Profile("generic-drgb", "Dimmer + RGB (4ch)", "Lights",
            "A master dimmer followed by red, green and blue.",
            FixtureBuilder.Dimmer(), FixtureBuilder.Red(), FixtureBuilder.Green(), FixtureBuilder.Blue()),

        FixtureBuilder.Profile("generic-drgbs", "Dimmer + RGB + Strobe (5ch)", "Lights",
            "A master dimmer, red, green, blue and a strobe.",
            FixtureBuilder.Dimmer(), FixtureBuilder.Red(), FixtureBuilder.Green(), FixtureBuilder.Blue(), FixtureBuilder.Strobe()),

        FixtureBuilder.Profile("generic-par7", "LED Par (7ch)", "Lights",
            "The layout most budget LED pars use in 7 channel mode. Leave Mode at 0 to control the colour here; check the manual for its other programs.",
            FixtureBuilder.Dimmer(), FixtureBuilder.Red(), FixtureBuilder.Green(), FixtureBuilder.Blue(),
            FixtureBuilder.Strobe(),
            new("Mode", ChannelRole.Mode),
            new("Program Speed", ChannelRole.Speed)),

        FixtureBuilder.Profile("generic-rgbwauv", "RGBWA+UV Light (6ch)", "Lights",
            "Red, green, blue, white, amber and UV.",
            FixtureBuilder.Red(), FixtureBuilder.Green(), FixtureBuilder.Blue(),
            FixtureBuilder.White(), FixtureBuilder.Amber(), FixtureBuilder.UV()),

        FixtureBuilder.Profile("generic-uv", "UV / Blacklight", "Lights",
            "A single UV brightness channel.",
            new FixtureChannel("UV", ChannelRole.UV, 255)),

        FixtureBuilder.Profile("generic-strobe", "Strobe Light (2ch)", "Lights",
            "Brightness and flash rate.",
            FixtureBuilder.Dimmer(),
            new FixtureChannel("Flash Rate", ChannelRole.Speed, 128)),

        // Effects
        FixtureBuilder.Profile("generic-fog", "Fog Machine (1ch)", "Effects",
            "Most DMX fog machines fire when their channel is turned up. Some need it past half way.",
            new FixtureChannel("Fog", ChannelRole.Fog, 0,
                new FixtureRange("Off", 0, 9),
                new FixtureRange("Fog", 10, 255))),

        FixtureBuilder.Profile("generic-hazer", "Hazer (2ch)", "Effects",
            "Haze output and fan speed.",
            new FixtureChannel("Haze", ChannelRole.Fog, 0,
                new FixtureRange("Off", 0, 9),
                new FixtureRange("Haze", 10, 255)),
            new("Fan", ChannelRole.Fan, 128)),

        FixtureBuilder.Profile("generic-bubble", "Bubble / Snow Machine (1ch)", "Effects",
            "A machine that runs while its channel is on.",
            new FixtureChannel("Run", ChannelRole.Switch, 0, FixtureBuilder.OnOffRanges)),

        FixtureBuilder.Profile("generic-relay4", "Relay Pack (4ch)", "Effects",
            "Four switched outlets for props, pumps or lights that can only turn on and off.",
            new FixtureChannel("Relay 1", ChannelRole.Switch, 0, FixtureBuilder.OnOffRanges),
            new("Relay 2", ChannelRole.Switch, 0, FixtureBuilder.OnOffRanges),
            new("Relay 3", ChannelRole.Switch, 0, FixtureBuilder.OnOffRanges),
            new("Relay 4", ChannelRole.Switch, 0, FixtureBuilder.OnOffRanges)),

        FixtureBuilder.Profile("generic-dimmer4", "Dimmer Pack (4ch)", "Effects",
            "Four dimmed outlets for bulbs and other lamps.",
            FixtureBuilder.Dimmer("Dimmer 1"), FixtureBuilder.Dimmer("Dimmer 2"),
            FixtureBuilder.Dimmer("Dimmer 3"), FixtureBuilder.Dimmer("Dimmer 4")),

        FixtureBuilder.Profile("generic-movinghead9", "Moving Head (9ch)", "Moving Heads",
            "A common small moving head layout. Colour wheels and gobos differ between models, so check the manual for their values.",
            new("Pan", ChannelRole.Pan, 128),
            new("Pan Fine", ChannelRole.PanFine),
            new("Tilt", ChannelRole.Tilt, 128),
            new("Tilt Fine", ChannelRole.TiltFine),
            new("Movement Speed", ChannelRole.Speed),
            FixtureBuilder.Dimmer(),
            FixtureBuilder.Strobe(),
            new("Color Wheel", ChannelRole.ColorWheel),
            new("Gobo", ChannelRole.Gobo)),
    ];
}
