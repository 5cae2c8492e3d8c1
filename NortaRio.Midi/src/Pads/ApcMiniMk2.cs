using System.Text.RegularExpressions;

namespace NortaRio.Midi.Pads;

public sealed partial class ApcMiniMk2 : MidiPad
{
    const int PadCount = 64;
    const int FirstTrackButton = 100;
    const int FirstSceneButton = 112;
    const int FirstFader = 48;

    static readonly byte[] Header = [0xF0, 0x47, 0x7F, 0x4F];
    const byte SetPadColours = 0x24;
    const byte Introduction = 0x60;
    const byte IntroductionReply = 0x61;

    const double Deepen = 0.5;
    const double Gamma = 2.2;

    public override string Name => "Akai APC mini mk2";

    public override IReadOnlyList<MidiPadControl> Controls { get; } = Build();

    static List<MidiPadControl> Build()
    {
        List<MidiPadControl> list = [];

        // Row 0 is the top, so pad 0 sits at row 7, column 0 and pad 63 at row 0, column 7.
        for (int pad = 0; pad < PadCount; pad++)
            list.Add(new($"Pad {pad + 1}", MidiAddress.Note(pad), MidiPadControlKind.Pad, (7 - (pad / 8)), pad % 8));

        // The eight buttons down the right-hand side. The first three carry fixed transport
        // actions; the remaining five stay usable as ordinary buttons.
        MidiPadAction[] sceneActions =
        [
            MidiPadAction.Play,
            MidiPadAction.Record,
            MidiPadAction.GoToStart,
        ];
        string[] sceneNames = ["Play", "Record", "Go to Start"];

        for (int scene = 0; scene < 8; scene++)
        {
            bool known = scene < sceneActions.Length;
            // The scene buttons fill column 8, one per row, beside the grid.
            list.Add(new(known ? sceneNames[scene] : $"Scene {scene + 1}", MidiAddress.Note(FirstSceneButton + scene), MidiPadControlKind.Button, scene, 8, known ? sceneActions[scene] : MidiPadAction.None));
        }

        for (int track = 0; track < 8; track++)
            list.Add(new($"Track {track + 1}", MidiAddress.Note(FirstTrackButton + track), MidiPadControlKind.Button, 8, track));

        for (int fader = 0; fader < 9; fader++)
            list.Add(new(fader == 8 ? "Master Fader" : $"Fader {fader + 1}", MidiAddress.Control(FirstFader + fader), MidiPadControlKind.Fader, 9, fader));

        return list;
    }

    [GeneratedRegex(@"MIDI(IN|OUT)\d|Notes", RegexOptions.IgnoreCase)]
    private static partial Regex SecondPort();

    public override bool IsPort(string portName)
        => portName.Contains("APC mini mk2", StringComparison.OrdinalIgnoreCase) && !SecondPort().IsMatch(portName);

    /// <summary>
    /// The introduction message, <c>F0 47 7F 4F 60 00 04 00 01 00 00 F7</c>.
    /// </summary>
    public override IEnumerable<byte[]> Greeting()
    {
        yield return [.. Header, Introduction, 0x00, 0x04, 0x00, 0x01, 0x00, 0x00, 0xF7];
    }

    public override IEnumerable<byte[]> Light(IReadOnlyList<(MidiPadControl Control, PadLight State)> changes)
    {
        // Pads take their RGB colour through the 0x24 SysEx message, addressed by note number.
        List<(int Address, (byte, byte, byte) Colour)> pads = changes
            .Where(c => c.Control.Kind == MidiPadControlKind.Pad)
            .OrderBy(c => c.Control.Address.Number)
            .Select(c => (c.Control.Address.Number, LedColour(c.State)))
            .ToList();

        if (pads.Count > 0) yield return PadColours(pads);

        // Buttons only take a note-on: 0 is off, 1 is on, 2 blinks. Faders have no light.
        foreach (var (control, state) in changes)
        {
            if (control.Kind != MidiPadControlKind.Button) continue;
            int colour = state.Blink ? 2 : state.IsOn ? 1 : 0;
            yield return MidiMessage.NoteOn(0, control.Address.Number, colour);
        }
    }

    /// <summary>
    /// Packs the pads into one 0x24 message, joining pads with consecutive addresses and the same
    /// colour into a single run.
    /// </summary>
    private static byte[] PadColours(List<(int Address, (byte Red, byte Green, byte Blue) Colour)> pads)
    {
        List<byte> body = [];

        int run = 0;
        while (run < pads.Count)
        {
            var (address, colour) = pads[run];

            int end = run;
            // A run grows only while addresses go up by one and the colour is unchanged, e.g. pads
            // 3, 4, 5 all red become one entry 3 to 5.
            while (end + 1 < pads.Count && pads[end + 1].Address == pads[end].Address + 1
                && pads[end + 1].Colour == pads[end].Colour) end++;

            body.Add((byte)address);
            body.Add((byte)pads[end].Address);
            AddEightBits(body, colour.Red);
            AddEightBits(body, colour.Green);
            AddEightBits(body, colour.Blue);
            run = end + 1;
        }

        // The body length goes in two seven-bit bytes, high first, as SysEx data can't carry bit
        // 7; 130 bytes becomes 01 02.
        List<byte> message = [.. Header, SetPadColours, (byte)((body.Count >> 7) & 0x7F), (byte)(body.Count & 0x7F), .. body, 0xF7];
        return [.. message];
    }

    /// <summary>
    /// The colour a pad's LED is sent: the brightest channel at full, the colour deepened, then
    /// gamma-corrected.
    /// </summary>
    internal static (byte Red, byte Green, byte Blue) LedColour(PadLight light)
    {
        if (light.IsOff) return (0, 0, 0);

        double red = light.R;
        double green = light.G;
        double blue = light.B;

        double strongest = Math.Max(red, Math.Max(green, blue));

        // Below 16 the hue is too uncertain, so the colour is treated as full white.
        if (strongest < 16) // too dark to tell a hue: show white
            strongest = red = green = blue = 255;

        red /= strongest;
        green /= strongest;
        blue /= strongest;

        double weakest = Math.Min(red, Math.Min(green, blue));
        // With the weakest channel already at 1 the colour is white and deepening would divide by
        // zero.
        if (weakest < 1)
        {
            // pull every channel down by half the weakest one and stretch back to [0,1],
            // deepening the colour.
            double floor = weakest * Deepen;
            red = (red - floor) / (1 - floor);
            green = (green - floor) / (1 - floor);
            blue = (blue - floor) / (1 - floor);
        }

        return (ToByte(Math.Pow(red, Gamma)), ToByte(Math.Pow(green, Gamma)), ToByte(Math.Pow(blue, Gamma)));
    }

    private static byte ToByte(double amount) => (byte)Math.Round(Math.Clamp(amount, 0, 1) * 255);

    /// <summary>The upper bit and the lower seven bits of an 8-bit value.</summary>
    private static void AddEightBits(List<byte> into, byte value)
    {
        // Every component fits in eight bits, so the upper part is always 0 or 1.
        into.Add((byte)(value >> 7));
        into.Add((byte)(value & 0x7F));
    }

    public override IEnumerable<MidiMessage> Translate(byte[] sysEx)
    {
        // The introduction reply, F0 47 7F 4F 61, two more bytes, then up to nine fader positions
        // before F7: each becomes a control change for its fader.
        if (sysEx.Length <= 7 || !sysEx.AsSpan(0, Header.Length).SequenceEqual(Header) || sysEx[4] != IntroductionReply) yield break;

        // Stops at F7 or after nine faders, whichever comes first, so a short reply gives fewer
        // control changes.
        for (int fader = 0; fader < 9 && (7 + fader) < sysEx.Length && sysEx[7 + fader] != 0xF7; fader++)
            yield return MidiMessage.ControlChange(0, FirstFader + fader, sysEx[7 + fader]);
    }
}
