using System;

namespace NortaRio.Tools.Dmx.Fixtures;

/// <summary>A colour written out per channel—used to draw the LED row without dragging a UI colour type into the model.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>
    /// Rounds before clamping, so 254.6 becomes 255 and anything outside 0-255 sits at the nearest
    /// edge.
    /// </summary>
    public static Rgb Clamped(double r, double g, double b) => new(
        (byte)Math.Clamp(Math.Round(r), 0, 255),
        (byte)Math.Clamp(Math.Round(g), 0, 255),
        (byte)Math.Clamp(Math.Round(b), 0, 255));

    /// <summary>Parses `#RRGGBB` or `#AARRGGBB`; any other length falls back to orange.</summary>
    public static Rgb FromHex(string hex)
    {
        // With eight digits the first two are alpha and dropped, so "#80FF0000" reads as pure red.
        hex = hex.TrimStart('#');
        if (hex.Length == 8) hex = hex[2..];
        // Matches the default lane colour in ChannelRoles.LaneColor.
        if (hex.Length != 6) return new Rgb(0xFF, 0x60, 0x00);
        return new Rgb(
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex[2..4], 16),
            Convert.ToByte(hex[4..], 16));
    }

    /// <summary>
    /// Amounts above 1 brighten but stop at 255 per channel, so the hue can shift.
    /// </summary>
    public Rgb Scale(double amount) => Clamped(R * amount, G * amount, B * amount);

    public static readonly Rgb Black = new(0, 0, 0);

    /// <summary>0-1, how bright this colour reads.</summary>
    public double Luminance => (0.2126 * R + 0.7152 * G + 0.0722 * B) / 255.0;

    /// <summary>A colour from hue (0-360), saturation and value (0-1).</summary>
    public static Rgb FromHsv(double hue, double saturation, double value)
    {
        // Wraps any hue, negative included, into 0-360; e.g. -30 becomes 330.
        hue = (hue % 360 + 360) % 360;
        double c = value * saturation;
        double x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        double m = value - c;
        // The 60-degree sector picks which channel gets the chroma; hue 360 wraps to 0 first, so
        // only sectors 0-5 occur.
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return Clamped((r + m) * 255, (g + m) * 255, (b + m) * 255);
    }
}
