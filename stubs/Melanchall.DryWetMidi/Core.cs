// Stand-in for Melanchall.DryWetMidi (the package isn't obtainable here): the MIDI event
// objects NortaRio.Midi's DryWetMidiBackend builds and reads. Only the members it calls.
using Melanchall.DryWetMidi.Common;

namespace Melanchall.DryWetMidi.Core;

public abstract class MidiEvent
{
}

public abstract class ChannelEvent : MidiEvent
{
    public FourBitNumber Channel { get; set; }
}

public sealed class NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; set; } = noteNumber;
    public SevenBitNumber Velocity { get; set; } = velocity;
}

public sealed class NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; set; } = noteNumber;
    public SevenBitNumber Velocity { get; set; } = velocity;
}

public sealed class ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : ChannelEvent
{
    public SevenBitNumber ControlNumber { get; set; } = controlNumber;
    public SevenBitNumber ControlValue { get; set; } = controlValue;
}

/// <summary>A SysEx message; Data holds the bytes after the leading F0, the closing F7 included.</summary>
public abstract class SysExEvent : MidiEvent
{
    public byte[]? Data { get; set; }
}

public sealed class NormalSysExEvent : SysExEvent
{
    public NormalSysExEvent(byte[] data) => Data = data;
}
