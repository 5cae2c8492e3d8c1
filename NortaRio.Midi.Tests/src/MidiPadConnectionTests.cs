/*
 * Tests MidiPadConnection and MidiPadWatcher against in-memory fakes instead of MIDI hardware.
 * FakePort records each outgoing message as a hex string and lets a test inject incoming bytes or
 * a failure. FakeBackend reports a mutable list of port names and hands out FakePorts. The watcher
 * tests change that list between calls to Look() to simulate plugging and unplugging.
 */
using NortaRio.Midi.Ports;
using NortaRio.Midi.Pads;
using Xunit;

namespace NortaRio.Midi.Tests;

public class MidiPadConnectionTests
{

    /// <summary>
    /// One static pad layout, shared by every test and passed to each connection and lookup.
    /// </summary>
    private static readonly ApcMiniMk2 Apc = new();

    /// <summary>
    /// Sent holds uppercase hex from Convert.ToHexString, so assertions compare plain strings. Say
    /// raises Received as if the device had sent those bytes, and Break raises Failed with an
    /// IOException.
    /// </summary>
    private sealed class FakePort(string name) : IMidiPort
    {
        public List<string> Sent { get; } = new();
        public bool Disposed { get; private set; }
        public string Name { get; } = name;
        public event Action<byte[]>? Received;
        public event Action<Exception>? Failed;
        public void Send(byte[] message) => Sent.Add(Convert.ToHexString(message));
        public void Say(params byte[] bytes) => Received?.Invoke(bytes);
        public void Break() => Failed?.Invoke(new IOException("Unplugged"));
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Inputs and Outputs both copy the same Ports list, so names added or removed before a Look()
    /// show up on that call.
    /// </summary>
    private sealed class FakeBackend : IMidiBackend
    {
        public List<string> Ports { get; } = new();
        public List<FakePort> Opened { get; } = new();
        public IReadOnlyList<string> Inputs() => Ports.ToArray();
        public IReadOnlyList<string> Outputs() => Ports.ToArray();
        /// <summary>
        /// The output name is ignored; the port takes the input name and is kept in Opened so tests
        /// can reach what the watcher opened.
        /// </summary>
        public IMidiPort Open(string input, string output)
        {
            var port = new FakePort(input);
            Opened.Add(port);
            return port;
        }
    }

    [Fact]
    public void EverythingIsSentOnceThenOnlyWhatChanges()
    {
        var port = new FakePort("APC mini mk2");
        using var connection = new MidiPadConnection(Apc, port);
        var first = Apc.Find(MidiAddress.Note(0));

        connection.Show(new Dictionary<MidiPadControl, PadLight> { [first] = new(255, 0, 0, blink: true) });
        // The first SendChanges sends 17 messages, even though only one pad was set.
        connection.SendChanges();
        Assert.Equal(17, port.Sent.Count);

        port.Sent.Clear();
        // Nothing changed since the last send, so nothing goes out.
        connection.SendChanges();
        Assert.Empty(port.Sent);

        // Showing an empty map after one lit pad produces exactly one message.
        connection.Show(new Dictionary<MidiPadControl, PadLight>());
        connection.SendChanges();

        List<string> expectedJustTheOne = ["F0477F4F2400080000000000000000F7"];

        Assert.Equal(expectedJustTheOne, port.Sent);
    }

    [Fact]
    public async Task APadIsSentItsLightAgainAfterItIsPressed()
    {
        var port = new FakePort("APC mini mk2");
        using var connection = new MidiPadConnection(Apc, port);

        connection.SendChanges();
        port.Sent.Clear();
        // Status 0x80 is a MIDI note-off on note 56, standing in for a pad being released.
        port.Say(0x80, 56, 0);

        // The await runs before SendChanges, so the resend is checked only after time has passed
        // since the release.
        await Task.Delay(300);
        connection.SendChanges();

        Assert.Equal(new List<string> { "F0477F4F2400083838000000000000F7" }, port.Sent);
    }

    [Fact]
    public void PressesAndFadersComeThrough()
    {
        var port = new FakePort("APC mini mk2");
        using var connection = new MidiPadConnection(Apc, port);
        var got = new List<MidiMessage>();
        connection.Received += got.Add;

        port.Say(0x90, 5, 127);
        port.Say(0x80, 5, 0);
        port.Say(0xB0, 49, 64);
        port.Say(0xF0, 0x47, 0x7F, 0x4F, 0x61, 0x00, 0x04, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0xF7);

        // The three short messages and the one system-exclusive message together arrive as 12
        // messages.
        Assert.Equal(12, got.Count);
        Assert.Equal(MidiMessageKind.NoteOn, got[0].Kind);
        Assert.Equal(MidiMessageKind.NoteOff, got[1].Kind);
        Assert.Equal(MidiAddress.Control(49), got[2].Address);
    }

    [Fact]
    public void ClosingTurnsTheLightsOff()
    {
        var port = new FakePort("APC mini mk2");
        var connection = new MidiPadConnection(Apc, port);

        connection.Dispose();

        // Dispose sends 17 messages before disposing the port.
        Assert.Equal(17, port.Sent.Count);
        Assert.True(port.Disposed);
    }

    [Fact]
    public void TheWatcherOpensAPadItKnows()
    {
        var backend = new FakeBackend();
        using var watcher = new MidiPadWatcher(backend, MidiPads.All);

        // An unknown device name opens nothing.
        backend.Ports.Add("Some Keyboard");
        watcher.Look();
        Assert.Null(watcher.Connection);

        backend.Ports.Add("MIDIIN2 (APC mini mk2)");
        backend.Ports.Add("APC mini mk2");
        // With two matching-looking names listed, only one port is opened, because Single() would
        // throw otherwise.
        watcher.Look();

        Assert.Equal("APC mini mk2", watcher.Connection?.PortName);
        Assert.Equal("F0477F4F60000400010000F7", backend.Opened.Single().Sent.First());
    }

    [Fact]
    public void TheWatcherLetsGoWhenThePadIsUnplugged()
    {
        var backend = new FakeBackend { Ports = { "APC mini mk2" } };
        using var watcher = new MidiPadWatcher(backend, MidiPads.All);
        MidiPadConnection? lost = null;
        watcher.Disconnected += c => lost = c;
        watcher.Look();
        var connection = watcher.Connection;

        backend.Ports.Clear();
        // Once the name is gone from the list, Look() drops the connection and passes that same
        // instance to Disconnected.
        watcher.Look();

        Assert.Null(watcher.Connection);
        Assert.Same(connection, lost);
    }

    [Fact]
    public void APortThatBreaksIsLetGo()
    {
        var backend = new FakeBackend { Ports = { "APC mini mk2" } };
        using var watcher = new MidiPadWatcher(backend, MidiPads.All);
        watcher.Look();

        // A port failure releases the connection at once, without waiting for Look().
        backend.Opened.Single().Break();

        Assert.Null(watcher.Connection);

        // The name is still listed, so the next Look() opens the pad again.
        watcher.Look();

        Assert.NotNull(watcher.Connection);
    }
}
