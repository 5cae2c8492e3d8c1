/*
 * Pad actions: none, go to start, play and record.
 */
namespace NortaRio.Midi.Pads;

public enum MidiPadAction
{
    None,
    GoToStart,
    Play,
    Record,
}
