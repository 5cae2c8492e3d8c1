/*
 * Two kinds of MIDI address: a note or a control.
 */
namespace NortaRio.Midi;

public enum MidiAddressKind
{
    Note,
    Control,
}
