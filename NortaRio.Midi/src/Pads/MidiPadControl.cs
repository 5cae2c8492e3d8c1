namespace NortaRio.Midi.Pads;

/// <summary>
/// Something on a MIDI hardware pad that can be assigned to a plugin parameter: a button (lit), a pad
/// (lit), or a fader. <paramref name="Action"/> is set where the hardware has its own control that
/// already does something generally useful, and so cannot be handed out like any other.
/// </summary>
public sealed record MidiPadControl(string Name, MidiAddress Address, MidiPadControlKind Kind, int Row, int Column, MidiPadAction Action = MidiPadAction.None)
{
    /// <summary>Whether anything may be assigned onto this control at all; see <see cref="MidiPadAction"/> for why not every control can.</summary>
    public bool IsAssignable => Action == MidiPadAction.None;
}
