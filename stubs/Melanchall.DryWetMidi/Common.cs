// Stand-in for Melanchall.DryWetMidi (the package isn't obtainable here): the number types
// NortaRio.Midi's DryWetMidiBackend uses. Only the members it calls.
namespace Melanchall.DryWetMidi.Common;

public readonly struct FourBitNumber
{
    private readonly byte _value;

    private FourBitNumber(byte value)
    {
        if (value > 15) throw new ArgumentOutOfRangeException(nameof(value), value, "A four-bit number is 0-15.");
        _value = value;
    }

    public static explicit operator FourBitNumber(byte value) => new(value);
    public static implicit operator byte(FourBitNumber number) => number._value;
    public override string ToString() => _value.ToString();
}

public readonly struct SevenBitNumber
{
    private readonly byte _value;

    private SevenBitNumber(byte value)
    {
        if (value > 127) throw new ArgumentOutOfRangeException(nameof(value), value, "A seven-bit number is 0-127.");
        _value = value;
    }

    public static explicit operator SevenBitNumber(byte value) => new(value);
    public static implicit operator byte(SevenBitNumber number) => number._value;
    public override string ToString() => _value.ToString();
}
