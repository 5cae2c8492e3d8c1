/*
 * Adapts DryWetMidi's devices to raw MIDI bytes. The two listing methods read device names. Open
 * pairs a named input with an optional output. Incoming note, control change and SysEx events are
 * turned into byte arrays and raised through Received. Byte arrays given to Send are rebuilt as
 * events before they go out.
 */
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace NortaRio.Midi.Ports;

/// <summary>
/// Notes, control changes and SysEx, over the platform's own MIDI service.
/// </summary>
internal sealed class DryWetMidiBackend : IMidiBackend
{
    public IReadOnlyList<string> Inputs()
    {
        // GetAll opens a device object for each port, so every one is disposed in the finally
        // block once its name has been copied, even if copying throws.
        var devices = InputDevice.GetAll().ToList();
        try
        {
            List<string> names = [];
            names.AddRange(devices.Select(d => d.Name));
            return names;
        }
        finally
        {
            foreach (var device in devices) device.Dispose();
        }
    }

    public IReadOnlyList<string> Outputs()
    {
        // The devices are disposed after their names are copied, just as in Inputs.
        var devices = OutputDevice.GetAll().ToList();
        try
        {
            List<string> names = [];
            names.AddRange(devices.Select(d => d.Name));
            return names;
        }
        finally
        {
            foreach (var device in devices) device.Dispose();
        }
    }

    public IMidiPort Open(string input, string? output) => new Port(input, output);

    private sealed class Port : IMidiPort
    {
        private readonly InputDevice _input;
        private readonly OutputDevice? _output;

        public Port(string input, string? output)
        {
            // The input is opened first. If any later step throws, the catch disposes whatever was
            // opened before rethrowing.
            _input = InputDevice.GetByName(input);
            try
            {
                // With no output name, Send does nothing, so the port can only be read from.
                _output = output is null ? null : OutputDevice.GetByName(output);
                _output?.PrepareForEventsSending();
                // The handlers are attached before StartEventsListening, so no incoming event
                // arrives before they are in place.
                _input.EventReceived += OnEventReceived;
                _input.ErrorOccurred += OnError;
                _input.StartEventsListening();
            }
            catch
            {
                _output?.Dispose();
                _input.Dispose();
                throw;
            }

            Name = input;
        }

        public string Name { get; }
        public event Action<byte[]>? Received;
        public event Action<Exception>? Failed;

        private void OnEventReceived(object? sender, MidiEventReceivedEventArgs e)
        {
            // ToBytes gives null for event types it doesn't map, and those events never reach
            // Received.
            var bytes = ToBytes(e.Event);
            if (bytes is not null) Received?.Invoke(bytes);
        }

        private void OnError(object? sender, ErrorOccurredEventArgs e) => Failed?.Invoke(e.Exception);

        public void Send(byte[] message)
        {
            if (_output is null) return;
            var evt = ToEvent(message);
            if (evt is not null) _output.SendEvent(evt);
        }

        public void Dispose()
        {
            // Handlers are detached first, and a failure while stopping is ignored, so both
            // devices still get disposed.
            _input.EventReceived -= OnEventReceived;
            _input.ErrorOccurred -= OnError;
            try { _input.StopEventsListening(); } catch { }
            _input.Dispose();
            _output?.Dispose();
        }

        // --- bytes <-> the MidiEvent object model, which DryWetMidi's device API speaks ---

        private static byte[]? ToBytes(MidiEvent midiEvent) => midiEvent switch
        {
            NoteOnEvent on => [(byte)(0x90 | on.Channel), on.NoteNumber, on.Velocity],
            NoteOffEvent off => [(byte)(0x80 | off.Channel), off.NoteNumber, off.Velocity],
            ControlChangeEvent cc => [(byte)(0xB0 | cc.Channel), cc.ControlNumber, cc.ControlValue],
            SysExEvent sysEx when sysEx.Data is { } data => [0xF0, .. data],
            // anything else (program changes, pressure, clock...) is dropped
            _ => null,
        };

        private static MidiEvent? ToEvent(byte[] message)
        {
            if (message.Length == 0) return null;
            // For SysEx, the leading F0 is dropped and the remaining bytes become the event data.
            // ToBytes puts the F0 back on receive.
            if (message[0] == 0xF0) return new NormalSysExEvent(message[1..]);

            // A channel message needs a status byte and two data bytes. The low nibble of the
            // status is the channel, and each data byte is masked to seven bits. For example, 91
            // 40 7F becomes a note-on on channel 1 for note 64 at velocity 127.
            if (message.Length < 3) return null;
            var channel = (FourBitNumber)(byte)(message[0] & 0x0F);
            var d1 = (SevenBitNumber)(byte)(message[1] & 0x7F);
            var d2 = (SevenBitNumber)(byte)(message[2] & 0x7F);
            return (message[0] & 0xF0) switch
            {
                0x90 => new NoteOnEvent(d1, d2) { Channel = channel },
                0x80 => new NoteOffEvent(d1, d2) { Channel = channel },
                0xB0 => new ControlChangeEvent(d1, d2) { Channel = channel },
                _ => null,
            };
        }
    }
}
