using System.Collections;

namespace NortaRio.Midi.Pads;

/// <summary>
/// A piece of MIDI hardware laid out as a grid of pads, buttons and faders that can be lit and read.
/// </summary>
public abstract class MidiPad
{
    /// <summary>Every pad and control this hardware actually has.</summary>
    public abstract IReadOnlyList<MidiPadControl> Controls { get; }

    /// <summary>
    /// Rows and columns are counted from the highest index used, so they include the scene column
    /// and track and fader rows.
    /// </summary>
    public int Rows => Controls.Max(c => c.Row) + 1;
    public int Columns => Controls.Max(c => c.Column) + 1;

    private Dictionary<MidiAddress, MidiPadControl>? _byAddress;

    /// <summary>The control at the address meant by those few bytes of MIDI traffic, if there is one.</summary>
    public MidiPadControl? Find(MidiAddress address) => (_byAddress ??= Controls.ToDictionary(c => c.Address)).GetValueOrDefault(address);

    public abstract string Name { get; }

    public abstract bool IsPort(string portName);

    /// <summary>Anything the hardware needs doing before it will accept lighting at all.</summary>
    public virtual IEnumerable<byte[]> Greeting() => [];

    public abstract IEnumerable<byte[]> Light(IReadOnlyList<(MidiPadControl Control, PadLight State)> changes);

    /// <summary>
    /// Anything read back off the hardware's input port, in its own terms, turned into something the
    /// rest of the app can act on. Empty for anything that never talks back.
    /// </summary>
    public virtual IEnumerable<MidiMessage> Translate(byte[] sysEx) => [];

    /// <summary>Turns every control off.</summary>
    public IEnumerable<byte[]> Darken()
    {
        // Every control, faders included, is passed; the pad's Light decides which controls can
        // take a light.
        List<(MidiPadControl, PadLight)> dark = [];
        dark.AddRange(Controls.Select(c => (c, PadLight.Off)));
        return Light(dark);
    }
}
