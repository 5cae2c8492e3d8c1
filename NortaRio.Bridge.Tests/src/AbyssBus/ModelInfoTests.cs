using NortaRio.Bridge.AbyssBus;

namespace NortaRio.Bridge.Tests.AbyssBus;

/// <summary>
/// What <c>GetModelSettings</c> brings back from the controller.
/// </summary>
public sealed class ModelInfoTests
{
    [Fact]
    public void ParsesWhatThePc800Sends()
    {
        // The capture: type 1, model 800, firmware 4, eight outputs,
        // sixty frames a second, a 512-channel DMX input, an SD card
        // and sound.
        var bytes = new byte[] { 0x00, 0x01, 0x20, 0x03, 0x04, 0x08, 2, 60, 1, 0, 2, 1, 1 };

        // The bytes put 0x20 before 0x03, so the model number 800 (0x0320) is read little-endian
        // from offsets 2 and 3.
        var model = ModelInfo.Parse(bytes)!;

        Assert.NotNull(model);
        Assert.Equal(1, model.DeviceType);
        Assert.Equal((ushort)800, model.ModelNumber);
        Assert.Equal(4, model.FirmwareVersion);
        Assert.Equal(8, model.Outputs);
        Assert.Equal(60, model.Fps);
        Assert.True(model.HasDmx);
        Assert.Equal((ushort)512, model.DmxChannels);
        Assert.True(model.HasSdCard);
        Assert.True(model.HasSound);
    }

    [Fact]
    public void RoundTripsThroughToData()
    {
        var model = new ModelInfo(1, 1, 800, 5, 8, 2, 60, true, 512, true, false);

        Assert.Equal(model, ModelInfo.Parse(model.ToData()));
    }

    /// <summary>
    /// Eight bytes fall short of the thirteen the capture carries, so Parse returns null rather
    /// than a partly filled model.
    /// </summary>
    [Fact]
    public void ShortDataIsRejected()
        => Assert.Null(ModelInfo.Parse(new byte[8]));

    /// <summary>One 200-byte settings packet: the header up to 0x3A, then
    /// the controller's name — a length at 0x3A and however many characters
    /// that length says, where the buffer ends.</summary>
    private static byte[] Packet(byte nameLength, byte[] name, byte leftover = 0)
    {
        var p = Enumerable.Repeat(leftover, 200).ToArray();
        // Only the header is zeroed; from 0x3A on, the buffer keeps the leftover byte, so a name
        // read past its length would show it.
        Array.Clear(p, 0, 0x3A);

        p[3] = 3;    // the model number, little-endian
        p[2] = 0x20;
        p[0x3A] = nameLength;
        name.CopyTo(p, 0x3B);
        return p;
    }

    [Fact]
    public void TheNameRoundTripsThroughToData()
    {
        var model = new ModelInfo(1, 1, 800, 5, 8, 2, 60, true, 20, true, false) { Name = "Gorilla Cage" };

        Assert.Equal("Gorilla Cage", ModelInfo.Parse(model.ToData()).Name);
    }

    [Fact]
    public void FirmwareFromBeforeNamesHasNone()
        => Assert.Equal("", ModelInfo.Parse(Packet(0, [])).Name);

    [Fact]
    public void OnlyTheNamedLengthIsRead()
    {
        // The bytes past it are left over.
        var name = "Kicker"u8.ToArray();

        Assert.Equal("Kicker", ModelInfo.Parse(Packet((byte)name.Length, name, leftover: 0x58)).Name);
    }

    [Fact]
    public void ANameCutPartWayThroughACharacterLosesJustThatCharacter()
    {
        // Dropping the last byte leaves "Caf" plus the first half of the two-byte é, which the
        // parser must discard rather than turn into a replacement character.
        var name = "Café"u8.ToArray()[..^1];

        Assert.Equal("Caf", ModelInfo.Parse(Packet((byte)name.Length, name, 0)).Name);
    }

    [Fact]
    public void ALengthLongerThanThePacketDoesNotReadPastIt()
    {
        // A length the packet cannot supply reads as far as the buffer goes.
        var p = new byte[0x3E];
        // 0xFF asks for 255 name bytes, but only three exist after 0x3B in this 0x3E-byte buffer.
        p[0x3A] = 0xFF;
        "Hey"u8.CopyTo(p.AsSpan(0x3B));

        Assert.Equal("Hey", ModelInfo.Parse(p).Name);
    }

    [Fact]
    public void HowManyVariationsItPlaysSurvivesTheTripAndOlderFirmwareSaysNone()
    {
        var model = new ModelInfo(1, 1, 800, 6, 8, 2, 60, true, 512, true, true)
        {
            MaxVariations = 1000,
        };

        Assert.Equal((ushort)1000, ModelInfo.Parse(model.ToData()).MaxVariations);

        // Firmware from before the count carries nothing in that place.
        var unset = new byte[0x3B];
        Assert.Equal((ushort)0, ModelInfo.Parse(unset).MaxVariations);
    }

    [Fact]
    public void ATriggerOnlyNamesAVariationWhenAskedTo()
    {
        // The whole media by default; a chosen one is two more bytes.
        Assert.Equal(5, AbyssPacketData.Trigger(1, 0).Length);

        var chosen = AbyssPacketData.Trigger(1, 0, 300);

        Assert.Equal(7, chosen.Length);
        // The chosen variation sits little-endian after the five bytes of the plain trigger, at
        // offset 5.
        Assert.Equal(300, BitConverter.ToUInt16(chosen, 5));
    }
}
