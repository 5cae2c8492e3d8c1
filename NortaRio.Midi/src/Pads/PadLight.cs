/*
 * A pad light is an RGB colour plus on and blink flags. ForOutput turns a value of zero or less
 * into Off. It falls back to white On when the colour won't parse, and otherwise lights the parsed
 * colour steadily.
 */
using System.Globalization;

namespace NortaRio.Midi.Pads;

public readonly record struct PadLight
{
    public PadLight(byte r, byte g, byte b, bool isOn = true, bool blink = false)
    {
        R = r;
        G = g;
        B = b;
        IsOn = isOn;
        Blink = blink;
    }

    public byte R { get; init; }
    public byte G { get; init; }
    public byte B { get; init; }
    public bool IsOn { get; init; }
    public bool Blink { get; init; }

    public static readonly PadLight Off = new(0, 0, 0, false);
    public static readonly PadLight On = new(255, 255, 255, true);
    public static readonly PadLight Blinking = new(255, 255, 255, true, true);

    /// <summary>
    /// A blinking light never counts as off, even when IsOn is false.
    /// </summary>
    public bool IsOff => !IsOn && !Blink;

    public static PadLight ForOutput(string color, int value)
    {
        if (value <= 0)
            return Off;

        if (!TryParseColor(color, out var r, out var g, out var b))
            return On;

        return new PadLight(r, g, b, true);
    }

    public static bool TryParseColor(string color, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        var trimmed = color?.Trim().TrimStart('#');
        // Null fails here; so does anything but six or eight hex digits left after trimming spaces
        // and leading '#'. With eight digits the top byte is ignored: "FF112233" gives r=0x11,
        // g=0x22, b=0x33.
        if (trimmed is not { Length: 6 or 8 } || !uint.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return false;

        r = (byte)(value >> 16);
        g = (byte)(value >> 8);
        b = (byte)value;
        return true;
    }
}
