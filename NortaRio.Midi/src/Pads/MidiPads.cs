namespace NortaRio.Midi.Pads;

public static class MidiPads
{
    /// <summary>Every MIDI hardware pad this app knows how to talk to, in no particular order.</summary>
    public static readonly IReadOnlyList<MidiPad> All = [new ApcMiniMk2()];
}
