/*
 * Three MIDI message kinds: note on, note off and control change.
 */
namespace NortaRio.Midi;

public enum MidiMessageKind
{
    NoteOn,
    NoteOff,
    ControlChange,
}
