using NortaRio.Midi.Pads;

namespace NortaRio.Midi.Tests;

/// <summary>
/// The messages the routes carry and the reading of MIDI byte streams: none of it device
/// specific, and none of it needing a port.
/// </summary>
public class MidiMessageTests
{
    [Theory]
    [InlineData("note:56", MidiAddressKind.Note, 56)]
    [InlineData("cc:48", MidiAddressKind.Control, 48)]
    [InlineData(" NOTE:0 ", MidiAddressKind.Note, 0)]
    public void AddressesReadBack(string text, MidiAddressKind kind, int number)
    {
        // Parsing trims and ignores case, and ToString gives the lowercase form back, so text
        // round trips.
        Assert.True(MidiAddress.TryParse(text, out var address));
        Assert.Equal(new MidiAddress(kind, number), address);
        Assert.Equal(text.Trim().ToLowerInvariant(), address.ToString());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("A")]
    [InlineData("note:128")]
    [InlineData("note:-1")]
    [InlineData("pitch:3")]
    public void NonsenseIsNoAddress(string text) =>
        Assert.False(MidiAddress.TryParse(text, out _));

    [Fact]
    public void ANoteOnWithNoVelocityLetsGo()
    {
        // Velocity 0 is a note off.
        Assert.True(MidiMessage.TryRead([0x90, 16, 0], out var message));
        Assert.Equal(MidiMessageKind.NoteOff, message.Kind);
        Assert.Equal(MidiAddress.Note(16), message.Address);
    }

    [Fact]
    public void AControlChangeIsAFader()
    {
        Assert.True(MidiMessage.TryRead([0xB0, 48, 64], out var message));
        Assert.Equal(MidiMessageKind.ControlChange, message.Kind);
        Assert.Equal(MidiAddress.Control(48), message.Address);
        Assert.Equal(64, message.Value);
    }

    [Fact]
    public void OtherMessagesAreIgnored()
    {
        // Pitch bend: three bytes, but neither a note nor a fader and not our business.
        Assert.False(MidiMessage.TryRead([0xE0, 0, 64], out _));
    }

    [Fact]
    public void TheParserFollowsRunningStatus()
    {
        // Notes in a row may send the status byte once; the parser must not lose step on
        // them.
        var messages = Parse([0x90, 1, 127, 2, 127, 1, 0]);

        Assert.Equal(["90017F", "90027F", "900100"], messages);
    }

    [Fact]
    public void TheClockCanLandInsideAnything()
    {
        // A clock may lie inside a running status or inside a SysEx; passed over, the SysEx
        // arrives complete, and running status survives the clock.
        var messages = Parse([0x90, 1, 0xF8, 127, 0xF0, 0x47, 0xF8, 0x61, 0xF7]);

        Assert.Equal(["F8", "90017F", "F8", "F04761F7"], messages);
    }

    [Fact]
    public void MessagesCanBeSplitAcrossReads()
    {
        // USB delivers what it likes and the port hands what it finds; a message may straddle
        // any number of reads.
        var parser = new MidiStreamParser();
        var messages = new List<string>();

        // The parser keeps the partial B0 30 between calls and emits only once the third byte
        // arrives.
        parser.Feed([0xB0, 48], m => messages.Add(Convert.ToHexString(m)));
        parser.Feed([64], m => messages.Add(Convert.ToHexString(m)));

        Assert.Equal(["B03040"], messages);
    }

    [Fact]
    public void AnUnfinishedSysExIsDropped()
    {
        // It was interrupted by a fresh status, so it is lost, and the message after it is
        // not.
        var messages = Parse([0xF0, 0x47, 0x7F, 0x90, 5, 127]);

        Assert.Equal(["90057F"], messages);
    }

    private static List<string> Parse(byte[] bytes)
    {
        var messages = new List<string>();
        new MidiStreamParser().Feed(bytes, m => messages.Add(Convert.ToHexString(m)));
        return messages;
    }

    [Fact]
    public void AnOutputThatIsOnIsLitInItsColour()
    {
        Assert.Equal(new PadLight(0xFF, 96, 0), PadLight.ForOutput("#FF6000", 255));
    }

    [Fact]
    public void AnAnalogOutputThatIsOnAtAllIsLit()
    {
        // It must not fade into the dark, however low it is.
        Assert.True(PadLight.ForOutput("#FF6000", 1).IsOn);
    }

    [Fact]
    public void AnOutputThatIsOffIsDark()
    {
        Assert.Equal(PadLight.Off, PadLight.ForOutput("#FF6000", 0));
    }

    [Fact]
    public void AColourThatWontReadIsWhite()
    {
        // An unreadable colour falls back to plain on, so the output still shows as lit.
        Assert.Equal(PadLight.On, PadLight.ForOutput("not a colour", 255));
    }

    [Fact]
    public void ColoursWithAlphaStillRead()
    {
        // The eight digit form has alpha first, so it is skipped and the last six digits give red,
        // green and blue.
        Assert.True(PadLight.TryParseColor("#80112233", out var r, out var g, out var b));
        Assert.Equal((0x11, 0x22, 0x33), (r, g, b));
    }
}
