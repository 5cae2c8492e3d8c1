/*
 * Decodes three-byte MIDI channel messages into a kind, channel, number and value, and encodes
 * note-on messages back to bytes. Address maps a control change to a "cc:" slot and any other kind
 * to a "note:" slot, matching the text form MidiAddress parses.
 */
namespace NortaRio.Midi;

public readonly record struct MidiMessage(MidiMessageKind Kind, int Channel, int Number, int Value)
{
    public MidiAddress Address => Kind == MidiMessageKind.ControlChange ? MidiAddress.Control(Number) : MidiAddress.Note(Number);

    public static MidiMessage ControlChange(int channel, int number, int value) => new(MidiMessageKind.ControlChange, channel, number, value);

    public static bool TryRead(ReadOnlySpan<byte> bytes, out MidiMessage message)
    {
        message = default;
        if (bytes.Length < 3)
        {
            return false;
        }
        var channel = bytes[0] & 0x0F;
        var number = bytes[1] & 0x7F;
        var value = bytes[2] & 0x7F;
        switch (bytes[0] & 0xF0)
        {
            // A note-on with velocity 0 falls through to the next case and is reported as NoteOff,
            // so bytes 0x90 0x3C 0x00 read as NoteOff on channel 0, note 60.
            case 0x90 when value > 0:
                message = new MidiMessage(MidiMessageKind.NoteOn, channel, number, value);
                return true;
            case 0x90:
            case 0x80:
                message = new MidiMessage(MidiMessageKind.NoteOff, channel, number, value);
                return true;
            case 0xB0:
                message = new MidiMessage(MidiMessageKind.ControlChange, channel, number, value);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Inputs are masked rather than checked, so channel 17 becomes channel 1.
    /// </summary>
    public static byte[] NoteOn(int channel, int note, int velocity) => [(byte)(0x90 | (channel & 0x0F)), (byte)(note & 0x7F), (byte)(velocity & 0x7F)];
}
