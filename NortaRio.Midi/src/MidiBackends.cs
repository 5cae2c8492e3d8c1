using NortaRio.Midi.Ports;

namespace NortaRio.Midi;

public static class MidiBackends
{
    /// <summary>
    /// The backend to talk through on this computer, or null if MIDI hardware isn't reachable at all
    /// (Android, iOS, the browser).
    /// </summary>
    public static IMidiBackend? ForThisComputer() =>
        OperatingSystem.IsLinux() ? new AlsaRawMidiBackend()
        : OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? new DryWetMidiBackend()
        : null;
}
