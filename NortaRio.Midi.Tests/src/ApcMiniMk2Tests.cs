using NortaRio.Midi;
using NortaRio.Midi.Pads;

namespace NortaRio.Midi.Tests;

/// <summary>
/// The APC mini mk2 from the programmer's reference. The codes here are its, not assumed ones,
/// and the introduction is its byte for byte.
/// </summary>
public class ApcMiniMk2Tests
{
    /// <summary>
    /// One instance per test, since xUnit builds the class afresh for each fact; Find and Light are
    /// called only on its own controls.
    /// </summary>
    private readonly ApcMiniMk2 _pad = new();

    /// <summary>
    /// Throws rather than returning null so a missing control fails the test with its address
    /// instead of a null dereference later.
    /// </summary>
    private MidiPadControl Control(MidiAddress address) =>
        _pad.Find(address) ?? throw new Exception($"No {address}");

    /// <summary>
    /// Joins messages with " | " so a count mismatch shows in the failure text as well as a byte
    /// mismatch.
    /// </summary>
    private static string Hex(IEnumerable<byte[]> messages) =>
        string.Join(" | ", messages.Select(Convert.ToHexString));

    [Fact]
    public void PadsCountFromTheBottomLeft()
    {
        var bottomLeft = Control(MidiAddress.Note(0));
        var topRight = Control(MidiAddress.Note(63));

        // Row 0 is the top, so note 0, the bottom left pad, is row 7 column 0 and note 63 is row 0
        // column 7.
        Assert.Equal((7, 0), (bottomLeft.Row, bottomLeft.Column));
        Assert.Equal((0, 7), (topRight.Row, topRight.Column));
        Assert.Equal(64, _pad.Controls.Count(c => c.Kind == MidiPadControlKind.Pad));
    }

    [Fact]
    public void TheTopThreeSideButtonsAreTheTransport()
    {
        Assert.Equal(MidiPadAction.Play, Control(MidiAddress.Note(112)).Action);
        Assert.Equal(MidiPadAction.Record, Control(MidiAddress.Note(113)).Action);
        Assert.Equal(MidiPadAction.GoToStart, Control(MidiAddress.Note(114)).Action);
        // The transport buttons sit on row 0, beside the top row of pads.
        Assert.Equal(0, Control(MidiAddress.Note(112)).Row);

        Assert.True(Control(MidiAddress.Note(115)).IsAssignable);     // a fourth side button
    }

    [Fact]
    public void FadersAreControlChanges()
    {
        var faders = _pad.Controls.Where(c => c.Kind == MidiPadControlKind.Fader).ToList();

        Assert.Equal(9, faders.Count);
        Assert.Equal(MidiAddress.Control(48), faders[0].Address);
        // Nine faders run on controls 48 to 56 in order, so the last one is 56.
        Assert.Equal(MidiAddress.Control(56), faders[^1].Address);
    }

    [Theory]
    [InlineData("APC mini mk2", true)]
    [InlineData("APC mini mk2 Control", true)]
    [InlineData("APC mini mk2 (hw:1,0)", true)]
    [InlineData("MIDIIN2 (APC mini mk2)", false)]      // notes
    [InlineData("MIDIOUT2 (APC mini mk2)", false)]     // the lights
    [InlineData("APC mini mk2 Notes", false)]
    [InlineData("APC MINI", false)]                    // the first mini had none of this
    public void OnlyTheFirstPortIsThePad(string name, bool isPad) =>
        Assert.Equal(isPad, _pad.IsPort(name));

    [Fact]
    public void APadIsSentItsColourInOneMessage()
    {
        var colour = new PadLight(0xFF, 96, 0);

        var messages = _pad.Light(
            new[] { (Control(MidiAddress.Note(0)), colour) });

        // One pad takes a single SysEx message with one entry; the colour bytes are seven bit, so
        // 0xFF becomes 7F 01.
        Assert.Equal("F0477F4F2400080000017F001E0000F7", Hex(messages));
    }

    [Fact]
    public void ADarkColourIsShownAtFullStrength()
    {
        // The pads have only eight brightness steps, so a dark colour is brightened rather
        // than shown near off.
        Assert.Equal((255, 0, 0), ApcMiniMk2.LedColour(new PadLight(128, 0, 0)));
    }

    [Fact]
    public void APaleColourIsDeepened()
    {
        // A pale colour would show as near white, so its colour is deepened.
        var (_, g, b) = ApcMiniMk2.LedColour(new PadLight(0xFF, 0xC0, 0xC0));

        // A margin rather than exact values, so the deepening may change without this test
        // breaking while the colour stays plainly red.
        Assert.True(g < 100 && b < 100, $"{g}, {b}");
    }

    [Fact]
    public void TooDarkToHaveAColourIsWhite()
    {
        // Below some threshold there is no hue left to show, so the pad is lit white rather than
        // left looking off.
        Assert.Equal((255, 255, 255), ApcMiniMk2.LedColour(new PadLight(5, 5, 5)));
    }

    [Fact]
    public void PureColoursAreSentAsTheyAre()
    {
        Assert.Equal((0, 0, 255), ApcMiniMk2.LedColour(new PadLight(0, 0, 255)));
        Assert.Equal((255, 255, 0), ApcMiniMk2.LedColour(new PadLight(255, 255, 0)));
    }

    [Fact]
    public void NeighbouringPadsOfOneColourShareAnEntry()
    {
        // An entry per pad would take five entries for these five pads. Each run of one
        // colour is coalesced into one entry.
        var red = new PadLight(0xFF, 0, 0);
        var blue = new PadLight(0, 0, 0xFF);

        // Given out of order on purpose: notes 0, 1 and 2 form one run only after sorting, and
        // notes 3 and 5 are not neighbours, so each is its own entry; three entries in one
        // message.
        var messages = _pad.Light(new (MidiPadControl, PadLight)[]
        {
            (Control(MidiAddress.Note(2)), red),
            (Control(MidiAddress.Note(0)), red),
            (Control(MidiAddress.Note(1)), red),
            (Control(MidiAddress.Note(3)), blue),
            (Control(MidiAddress.Note(5)), blue),
        }).ToList();

        var message = Assert.Single(messages);
        Assert.Equal("F0477F4F2400180002017F00000000030300000000017F050500000000017FF7",
                     Convert.ToHexString(message));
    }

    [Fact]
    public void OffIsDark()
    {
        Assert.Equal((0, 0, 0), ApcMiniMk2.LedColour(PadLight.Off));
    }

    [Fact]
    public void ButtonsAreOnOffOrBlinking()
    {
        // Buttons take a note on whose velocity is the state, 0 off, 1 on, 2 blinking, rather than
        // a colour.
        var side = Control(MidiAddress.Note(113));    // record, on 1, blinking 2

        Assert.Equal("907101", Hex(_pad.Light(new[] { (side, PadLight.On) })));
        Assert.Equal("907102", Hex(_pad.Light(new[] { (side, PadLight.Blinking) })));
        Assert.Equal("907100", Hex(_pad.Light(new[] { (side, PadLight.Off) })));
    }

    [Fact]
    public void FadersHaveNoLights()
    {
        var fader = Control(MidiAddress.Control(48));

        // A fader has no light, so lighting it sends nothing rather than a message to a control
        // that cannot show it.
        Assert.Empty(_pad.Light(new[] { (fader, PadLight.On) }));
    }

    [Fact]
    public void TheGreetingIsTheIntroduction()
    {
        // The introduction message, byte for byte from the reference.
        Assert.Equal("F0477F4F60000400010000F7", Hex(_pad.Greeting()));
    }

    [Fact]
    public void TheIntroductionReplyIsWhereTheFadersAre()
    {
        // 61, the length, then the position of each of the nine faders.
        var reply = new byte[] { 0xF0, 0x47, 0x7F, 0x4F, 0x61, 0, 4, 1, 2, 3, 4, 5, 6, 7, 8, 0x7F, 0xF7 };

        var messages = _pad.Translate(reply).ToList();

        Assert.Equal(9, messages.Count);
        Assert.All(messages, m => Assert.Equal(MidiMessageKind.ControlChange, m.Kind));
        Assert.Equal((48, 1), (messages[0].Number, messages[0].Value));
        Assert.Equal((56, 127), (messages[8].Number, messages[8].Value));
    }

    [Fact]
    public void OtherSysExMeansNothing()
    {
        // A universal SysEx, and anything else, is not the pad's.
        Assert.Empty(_pad.Translate(new byte[] { 0xF0, 0x7E, 0x00, 0x06, 0x02, 0xF7 }));
    }

    [Fact]
    public void DarkeningTurnsEverythingOff()
    {
        // 17 messages on the mini mk2: one darkening every pad, then the buttons.
        var messages = _pad.Darken().Select(Convert.ToHexString).ToList();

        Assert.Equal("F0477F4F240008003F000000000000F7", messages[0]);
        Assert.Equal(17, messages.Count);
        // The button messages end in velocity 00, which is off.
        Assert.All(messages.Skip(1), m => Assert.EndsWith("00", m));
    }
}
