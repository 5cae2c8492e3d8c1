// Stand-in for Melanchall.DryWetMidi (the package isn't obtainable here): the device API
// NortaRio.Midi's DryWetMidiBackend calls. The real package talks to the Windows and macOS MIDI
// services; this one has no MIDI service behind it, so it finds no devices and naming one fails.
// (NortaRio only picks DryWetMidiBackend on Windows and macOS.)
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

public sealed class MidiEventReceivedEventArgs(MidiEvent midiEvent) : EventArgs
{
    public MidiEvent Event { get; } = midiEvent;
}

public sealed class ErrorOccurredEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}

public sealed class InputDevice : IDisposable
{
    private InputDevice(string name) => Name = name;

    public string Name { get; }
    public event EventHandler<MidiEventReceivedEventArgs>? EventReceived;
    public event EventHandler<ErrorOccurredEventArgs>? ErrorOccurred;

    /// <summary>No MIDI service here, so there are no input devices.</summary>
    public static ICollection<InputDevice> GetAll() => [];

    public static InputDevice GetByName(string name) =>
        GetAll().FirstOrDefault(d => d.Name == name)
        ?? throw new ArgumentException($"There is no MIDI input device named '{name}'.", nameof(name));

    public void StartEventsListening() { }
    public void StopEventsListening() { }
    public void Dispose() { }
}

public sealed class OutputDevice : IDisposable
{
    private OutputDevice(string name) => Name = name;

    public string Name { get; }

    /// <summary>No MIDI service here, so there are no output devices.</summary>
    public static ICollection<OutputDevice> GetAll() => [];

    public static OutputDevice GetByName(string name) =>
        GetAll().FirstOrDefault(d => d.Name == name)
        ?? throw new ArgumentException($"There is no MIDI output device named '{name}'.", nameof(name));

    public void PrepareForEventsSending() { }
    public void SendEvent(MidiEvent midiEvent) { }
    public void Dispose() { }
}
