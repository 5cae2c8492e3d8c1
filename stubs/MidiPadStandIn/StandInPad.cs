// Stand-in for an Akai APC mini mk2 MIDI pad, as there is no MIDI hardware here. It is a device
// file the way the kernel's ALSA raw MIDI driver makes one: a pseudo-terminal whose far end is
// linked as <root>/dev/snd/midiC<card>D0 and named "APC mini mk2" in <root>/proc/asound. Pointed
// at <root> (NORTARIO_ALSA_ROOT), the program finds it, greets it and lights it; the stand-in
// answers the greeting with its fader positions as the pad does, and sends presses, releases and
// fader moves as the pad's note and control messages.
using System.Runtime.InteropServices;

namespace MidiPadStandIn;

public sealed class StandInPad : IDisposable
{
    public const int FirstFader = 48;
    static readonly byte[] Header = [0xF0, 0x47, 0x7F, 0x4F];

    readonly string _link, _description;
    readonly int _master, _slave;
    readonly Thread _reader;
    readonly object _gate = new();
    volatile bool _closing;

    /// <summary>Where each fader stands, 0-127, sent in the greeting's reply.</summary>
    public byte[] Faders { get; } = new byte[9];

    /// <summary>How often the program has greeted the pad.</summary>
    public int Greetings { get; private set; }

    /// <summary>Each pad's colour as last sent (note → #RRGGBB).</summary>
    public Dictionary<int, string> PadColours { get; } = [];

    /// <summary>Each button's light as last sent (note → 0 off, 1 on, 2 blinking).</summary>
    public Dictionary<int, int> ButtonLights { get; } = [];

    /// <summary>Raised on the reader thread with a line saying what the program sent.</summary>
    public event Action<string>? Heard;

    public StandInPad(string root, int card = 1)
    {
        var devices = Directory.CreateDirectory(Path.Combine(root, "dev", "snd")).FullName;
        var asound = Directory.CreateDirectory(Path.Combine(root, "proc", "asound", $"card{card}")).FullName;

        _master = Native.posix_openpt(Native.ReadWrite | Native.NoCtty);
        if (_master < 0 || Native.grantpt(_master) != 0 || Native.unlockpt(_master) != 0)
            throw new IOException("Couldn't make a pseudo-terminal");
        var name = new byte[128];
        Native.ptsname_r(_master, name, name.Length);
        var slavePath = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

        // The far end is held open and made raw, so bytes pass untouched (no echo, no line
        // editing, no CR/LF changes) whoever opens it.
        _slave = Native.open(slavePath, Native.ReadWrite | Native.NoCtty);
        var termios = new byte[256];
        Native.tcgetattr(_slave, termios);
        Native.cfmakeraw(termios);
        Native.tcsetattr(_slave, 0, termios);

        _description = Path.Combine(asound, "midi0");
        File.WriteAllText(_description, "APC mini mk2\n\nOutput 0\n");
        _link = Path.Combine(devices, $"midiC{card}D0");
        File.Delete(_link);
        File.CreateSymbolicLink(_link, slavePath);

        _reader = new Thread(Read) { IsBackground = true, Name = "stand-in pad" };
        _reader.Start();
    }

    public void Press(int note) => Send(0x90, note, 0x7F);

    public void Release(int note) => Send(0x80, note, 0x7F);

    /// <summary>Moves fader 0-8 (8 is the master) to 0-127.</summary>
    public void MoveFader(int fader, int value)
    {
        Faders[fader] = (byte)value;
        Send(0xB0, FirstFader + fader, value);
    }

    void Send(int status, int number, int value) => Write([(byte)status, (byte)(number & 0x7F), (byte)(value & 0x7F)]);

    unsafe void Write(byte[] bytes)
    {
        lock (_gate)
            fixed (byte* at = bytes)
                Native.write(_master, at, bytes.Length);
    }

    unsafe void Read()
    {
        var buffer = new byte[1024];
        var message = new List<byte>();
        byte running = 0;
        var poll = new Native.PollFd { Fd = _master, Events = 1 };
        while (!_closing)
        {
            if (Native.poll(&poll, 1, 100) <= 0)
                continue;
            nint count;
            fixed (byte* at = buffer)
                count = Native.read(_master, at, buffer.Length);
            if (count <= 0)
            {
                Thread.Sleep(50);
                continue;
            }
            for (int i = 0; i < count; i++)
            {
                var b = buffer[i];
                // A status byte starts a message; within system exclusive only F7 ends it.
                if ((b & 0x80) != 0 && (running != 0xF0 || b == 0xF0))
                {
                    message.Clear();
                    running = b;
                }
                else if (running == 0)
                    continue;
                message.Add(b);
                if (running == 0xF0 ? b == 0xF7 : message.Count == 3)
                {
                    if (Take(message.ToArray()) is { } said)
                        Heard?.Invoke(said);
                    message.Clear();
                    // Running status: further data bytes repeat the last status.
                    if (running == 0xF0)
                        running = 0;
                    else
                        message.Add(running);
                }
            }
        }
    }

    /// <summary>Keeps what a message from the program says, answering the greeting; says what changed, or null.</summary>
    string? Take(byte[] m)
    {
        if (m[0] == 0xF0 && m.Length > 4 && m.AsSpan(0, 4).SequenceEqual(Header) && m[4] == 0x60)
        {
            Greetings++;
            Write([.. Header, 0x61, 0x00, 0x09, .. Faders, 0xF7]);
            return "greeted; answered with the fader positions";
        }
        if (m[0] == 0xF0 && m.Length > 7 && m[4] == 0x24)
        {
            var said = new List<string>();
            var changed = false;
            // Runs of first note, last note, then red, green and blue as two 7-bit bytes each.
            for (int at = 7; at + 8 <= m.Length - 1; at += 8)
            {
                var colour = $"#{m[at + 2] << 7 | m[at + 3]:X2}{m[at + 4] << 7 | m[at + 5]:X2}{m[at + 6] << 7 | m[at + 7]:X2}";
                lock (PadColours)
                    for (int pad = m[at]; pad <= m[at + 1]; pad++)
                    {
                        changed |= PadColours.GetValueOrDefault(pad) != colour;
                        PadColours[pad] = colour;
                    }
                said.Add(m[at] == m[at + 1] ? $"pad {m[at]} {colour}" : $"pads {m[at]}-{m[at + 1]} {colour}");
            }
            return changed ? "lit " + string.Join(", ", said) : null;
        }
        if ((m[0] & 0xF0) == 0x90 && m.Length == 3)
        {
            lock (ButtonLights)
            {
                if (ButtonLights.TryGetValue(m[1], out var was) && was == m[2])
                    return null;
                ButtonLights[m[1]] = m[2];
            }
            return $"button {m[1]} {(m[2] == 0 ? "off" : m[2] == 1 ? "on" : "blinking")}";
        }
        return "got " + Convert.ToHexString(m);
    }

    /// <summary>Pulls the pad out: its device file and description go and the line is hung up.</summary>
    public void Dispose()
    {
        if (_closing)
            return;
        _closing = true;
        File.Delete(_link);
        File.Delete(_description);
        _reader.Join(500);
        Native.close(_master);
        Native.close(_slave);
    }

    static class Native
    {
        public const int ReadWrite = 2, NoCtty = 0x100;

        [DllImport("libc", SetLastError = true)] public static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] public static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int ptsname_r(int fd, byte[] buffer, nint size);
        [DllImport("libc", SetLastError = true)] public static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);
        [DllImport("libc", SetLastError = true)] public static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] public static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] public static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] public static extern unsafe nint read(int fd, byte* buffer, nint count);
        [DllImport("libc", SetLastError = true)] public static extern unsafe nint write(int fd, byte* buffer, nint count);
        [DllImport("libc", SetLastError = true)] public static extern unsafe int poll(PollFd* fds, nuint count, int timeoutMs);

        public struct PollFd
        {
            public int Fd;
            public short Events;
            public short ReturnedEvents;
        }
    }
}
