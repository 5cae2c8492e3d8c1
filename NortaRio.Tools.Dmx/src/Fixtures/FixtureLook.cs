using System.Collections.Generic;

namespace NortaRio.Tools.Dmx.Fixtures;

// Mixing of a fixture's channel values down to its LEDs, shared by everything that reads or
// writes a fixture's colour and level.
public static class FixtureLook
{
    /// <summary>
    /// Amber and UV lamps are drawn as these colours, not as pure primaries; UV is further scaled
    /// by 0.7 when mixed into a LED.
    /// </summary>
    private static readonly Rgb AmberLight = new(255, 176, 0);
    private static readonly Rgb UvLight = new(130, 40, 255);
    // How many LEDs are lit, read off the channels. Never zero, since a fixture without channels still
    // has the one, and never more than FixtureProfile.MaxLeds.
    public static int LedCount(IReadOnlyList<FixtureChannel> channels)
    {
        // Starts at one so a fixture with no channels, or with only fixture-wide channels, still
        // has a LED to draw.
        int count = 1;
        foreach (FixtureChannel c in channels)
            count = System.Math.Max(count, System.Math.Min(c.EffectiveLed, FixtureProfile.MaxLeds));
        return count;
    }

    // The fixture's preview as one colour: the brightest of each component across its LEDs.
    public static Rgb Preview(IReadOnlyList<FixtureChannel> channels, IReadOnlyList<int> values, Rgb tint)
    {
        // LedCount caps at MaxLeds, so this stack buffer stays small.
        System.Span<Rgb> leds = stackalloc Rgb[LedCount(channels)];
        PreviewLeds(channels, values, tint, leds);
        Rgb preview = leds[0];
        for (int led = 1; led < leds.Length; led++)
        {
            preview = new Rgb(
                System.Math.Max(preview.R, leds[led].R),
                System.Math.Max(preview.G, leds[led].G),
                System.Math.Max(preview.B, leds[led].B));
        }
        return preview;
    }

    /// <summary>
    /// Fills one colour per LED of into, LED one first. An empty span writes nothing. Callers size
    /// it from LedCount so each LED's channels land in range.
    /// </summary>
    public static void PreviewLeds(IReadOnlyList<FixtureChannel> channels, IReadOnlyList<int> values, Rgb tint, System.Span<Rgb> into)
    {
        int ledCount = into.Length;
        if (ledCount == 0)
            return;

        // Red, green and blue per LED, summed from the colour channels driving it, and the level of
        // each LED's own dimmer (-1 where it has none).
        System.Span<double> qty = ledCount <= FixtureProfile.MaxLeds ? stackalloc double[ledCount * 3] : new double[ledCount * 3];
        System.Span<double> colour = ledCount <= FixtureProfile.MaxLeds ? stackalloc double[ledCount] : new double[ledCount];
        colour.Fill(-1);
        qty.Clear();
        // Level of a dimmer that belongs to no LED and so scales the whole fixture; -1 where there is none.
        double blend = -1;
        // Whether any colour channel drives a LED. A fixture without one is drawn as its tint scaled
        // by its primary level.
        bool colourDriven = false;
        // Stops at the shorter of channels and values, so channels with no value contribute
        // nothing.
        for (int i = 0; i < channels.Count && i < values.Count; i++)
        {
            FixtureChannel channel = channels[i];
            // A value of 128 becomes 128 / 255 = 0.502; out-of-range values are clamped first.
            double V = System.Math.Clamp(values[i], 0, 255) / 255.0;
            // -1 where the channel belongs to no LED, which writes nowhere.
            int led = channel.EffectiveLed - 1;

            if (channel.Role == ChannelRole.Intensity)
            {
                // The first dimmer of a LED scales that LED; the first one belonging to no LED
                // scales the fixture whole.
                if (led < 0)
                {
                    if (blend < 0) blend = V;
                }
                else if (led < ledCount && colour[led] < 0)
                {
                    colour[led] = V;
                }
                continue;
            }

            // Colour channels on a LED beyond into's length are skipped, not folded into another
            // LED.
            if (!ChannelRoles.IsColor(channel.Role) || led < 0 || led >= ledCount)
                continue;

            colourDriven = true;

            // These are the colours the lamps really put out; white adds to all three.
            (double red, double green, double blue) = channel.Role switch
            {
                ChannelRole.Red => (255.0, 0, 0),
                ChannelRole.Green => (0, 255.0, 0),
                ChannelRole.Blue => (0, 0, 255.0),
                ChannelRole.White => (255.0, 255.0, 255.0),
                ChannelRole.Amber => (AmberLight.R, AmberLight.G, AmberLight.B),
                _ => (UvLight.R * 0.7, UvLight.G * 0.7, UvLight.B * 0.7),
            };

            // Added to whatever's there, so two channels of the same kind on one LED both count.
            qty[led * 3] += red * V;
            qty[led * 3 + 1] += green * V;
            qty[led * 3 + 2] += blue * V;
        }

        // A fixture with no colour channel keeps its tint: a dimmer with value 128 and tint (200,
        // 100, 0) gives (100, 50, 0).
        if (!colourDriven)
        {
            // No colour channel: the tint takes the fixture's level.
            Rgb solid = tint.Scale(PrimaryLevel(channels, values) / 255.0);
            into.Fill(solid);
            return;
        }

        // The fixture-wide dimmer and the LED's own dimmer both scale its colour.
        for (int led = 0; led < ledCount; led++)
        {
            // Both dimmers multiply: a fixture dimmer of 0.5 and a LED dimmer of 0.5 give 0.25 of
            // the LED's colour.
            double scale = (blend < 0 ? 1 : blend) * (colour[led] < 0 ? 1 : colour[led]);
            // Summed colours are clamped to 0-255 before scaling, so red 255 plus white 255
            // saturates at 255 red.
            into[led] = Rgb.Clamped(qty[led * 3], qty[led * 3 + 1], qty[led * 3 + 2]).Scale(scale);
        }
    }

    // Index of the channel that carries a fixture's brightness: the intensity, fog or switch channel
    // when it has one, the first channel otherwise.
    public static int PrimaryIndex(IReadOnlyList<FixtureChannel> channels)
    {
        // Only the first matching channel counts. The list copy lets FindIndex run over any
        // IReadOnlyList.
        int primary = System.Linq.Enumerable.ToList(channels).FindIndex(static c =>
            c.Role is ChannelRole.Intensity or ChannelRole.Fog or ChannelRole.Switch);
        return primary < 0 ? 0 : primary;
    }

    // Level of the primary channel, clamped to 0-255; 0 when there are no channels or no values.
    public static int PrimaryLevel(IReadOnlyList<FixtureChannel> channels, IReadOnlyList<int> values)
    {
        if (channels.Count == 0 || values.Count == 0)
            return 0;
        // Falls back to the last value when there are fewer values than the primary index.
        int primary = System.Math.Min(PrimaryIndex(channels), values.Count - 1);
        return System.Math.Clamp(values[primary], 0, 255);
    }

    // Write a color into the color channels: the amount common to red, green and blue goes to
    // White when the LED has one -- the colors keep the rest. Where there's no white channel the
    // amount stays in the colors.
    //
    // led 0 writes every LED of the fixture; any other value writes only that LED.
    public static void SetColor(IReadOnlyList<FixtureChannel> channels, IList<int> values, Rgb color, int led = 0)
    {
        // led values above LedCount match no target and write nothing.
        for (int target = 1; target <= LedCount(channels); target++)
        {
            if (led != 0 && target != led)
                continue;

            bool hasWhite = System.Linq.Enumerable.Any(channels, c => c.Role == ChannelRole.White && c.EffectiveLed == target);
            // With a white channel, (200, 150, 100) writes white 100 and red 100, green 50, blue
            // 0.
            int white = hasWhite ? System.Math.Min(color.R, System.Math.Min(color.G, color.B)) : 0;
            for (int i = 0; i < channels.Count && i < values.Count; i++)
            {
                // Channels driving no LED (EffectiveLed 0) are never written, so dimmers and
                // strobes keep their values.
                if (channels[i].EffectiveLed != target) continue;

                switch (channels[i].Role)
                {
                    case ChannelRole.Red: values[i] = color.R - white; break;
                    case ChannelRole.Green: values[i] = color.G - white; break;
                    case ChannelRole.Blue: values[i] = color.B - white; break;
                    case ChannelRole.White: values[i] = white; break;
                }
            }
        }
    }

    // Read the current color back from a fixture's channel values: red + white, green + white,
    // blue + white clamped to 0-255.
    //
    // led picks which LED the color is read from; only channels driving that LED count.
    public static Rgb GetColor(IReadOnlyList<FixtureChannel> channels, IReadOnlyList<int> values, int led = 1)
    {
        double r = 0, g = 0, b = 0;
        for (int i = 0; i < channels.Count && i < values.Count; i++)
        {
            // Only the one LED is read; led 0 reads the fixture-wide channels, which carry no
            // colour role.
            if (channels[i].EffectiveLed != led) continue;
            double v = System.Math.Clamp(values[i], 0, 255);
            switch (channels[i].Role)
            {
                case ChannelRole.Red: r += v; break;
                case ChannelRole.Green: g += v; break;
                case ChannelRole.Blue: b += v; break;
                case ChannelRole.White: r += v; g += v; b += v; break;
            }
        }
        // Red 200 plus white 100 sums to 300 and is clamped to 255.
        return Rgb.Clamped(r, g, b);
    }

    // Scale a look by a dimmer level, the way a fixture behaves: intensity channels take the level and
    // the colors keep their value. When the fixture has no intensity channel the colors take it
    // instead, and a white, fog or switch channel dims too.
    public static void ScaleLook(IReadOnlyList<FixtureChannel> channels, IReadOnlyList<int> look, int level, IList<int> into)
    {
        double mul = System.Math.Clamp(level, 0, 255) / 255.0;
        bool hasIntensity = System.Linq.Enumerable.Any(channels, static c => c.Role == ChannelRole.Intensity);
        for (int i = 0; i < channels.Count && i < look.Count && i < into.Count; i++)
        {
            ChannelRole role = channels[i].Role;
            // With an intensity channel only it dims, so colours stay as mixed; without one every
            // colour, white, fog and switch channel scales.
            bool dims = role == ChannelRole.Intensity
                        || !hasIntensity && (ChannelRoles.IsColor(role) || role is ChannelRole.White or ChannelRole.Fog or ChannelRole.Switch);
            // Level 128 on a value of 200 gives round(200 * 0.502) = 100. Channels that don't dim
            // are copied unchanged.
            into[i] = dims ? (int)System.Math.Round(look[i] * mul) : look[i];
        }
    }
}
