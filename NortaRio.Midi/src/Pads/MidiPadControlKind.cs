/*
 * Kinds of controller element: pads, buttons and faders.
 */
namespace NortaRio.Midi.Pads;

public enum MidiPadControlKind
{
    Pad,
    Button,
    Fader,
}
