using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace NortaRio.Midi.Ports;

/// <summary>
/// Linux MIDI backend which talks to the kernel's ALSA raw MIDI devices directly.
/// </summary>
/// <remarks>
/// This doesn't use ALSA sequencer ports, nor ALSA's libraries, at all - only the device files under <c>/dev/snd</c>.
/// </remarks>
internal sealed partial class AlsaRawMidiBackend : IMidiBackend
{
    /// <summary>
    /// Set, NORTARIO_ALSA_ROOT names a folder standing in for "/" (its dev/snd and proc/asound are read instead), as
    /// for a stand-in pad; unset, the real folders are read.
    /// </summary>
    private static string Root => Environment.GetEnvironmentVariable("NORTARIO_ALSA_ROOT") ?? "";
    private static string DeviceFolder => Root + "/dev/snd";

    [GeneratedRegex("^midiC(\\d+)D(\\d+)$")]
    private static partial Regex DeviceFile();

    /// <summary>The "(hw:CARD,DEVICE)" at the end of the names this backend gives its ports.</summary>
    [GeneratedRegex(@"\(hw:(\d+),(\d+)\)$")]
    private static partial Regex HardwareName();

    public IReadOnlyList<string> Inputs() => Devices();
    public IReadOnlyList<string> Outputs() => Devices();

    /// <remarks>
    /// Each raw MIDI device file is both an input and an output, so inputs and outputs are the same list.
    /// </remarks>
    private static List<string> Devices()
    {
        if (!Directory.Exists(DeviceFolder))
            return [];

        var ports = new List<string>();

        // Sorted so the ports are listed in the same order each time, which Look relies on for
        // which matching port is tried first.
        foreach (var file in Directory.GetFiles(DeviceFolder, "midiC*D*").Order())
        {
            var match = DeviceFile().Match(Path.GetFileName(file));

            if (match.Success)
            {
                var (card, device) = (match.Groups[1].Value, match.Groups[2].Value);
                // The "(hw:card,device)" suffix is what PathOf reads back, so it must stay at the
                // end of the name.
                ports.Add($"{DescribedAs(card, device)} (hw:{card},{device})");
            }
        }

        return ports;
    }

    /// <summary>What /proc/asound says the device is - the first line of its entry - or "MIDI" if it doesn't say.</summary>
    private static string DescribedAs(string card, string device)
    {
        try
        {
            var firstLine = File.ReadLines($"{Root}/proc/asound/card{card}/midi{device}").FirstOrDefault()?.Trim();

            if (!string.IsNullOrEmpty(firstLine))
                return firstLine;
        }
        catch (Exception)
        {
            // No way of reading what it's called, so call it "MIDI"
        }

        return "MIDI";
    }

    public IMidiPort Open(string input, string? output)
    {
        var inPath = PathOf(input);
        var outPath = output is null ? null : PathOf(output);

        return new Port(input, inPath, outPath);
    }

    private static string PathOf(string name)
    {
        var match = HardwareName().Match(name);

        // Names not ending in the hardware suffix are refused here, before any file is opened.
        if (!match.Success)
            throw new ArgumentException($"'{name}' isn't one of the ports this lists", nameof(name));

        return $"{DeviceFolder}/midiC{match.Groups[1].Value}D{match.Groups[2].Value}";
    }

    private sealed class Port : IMidiPort
    {
        /// <summary>
        /// How long to wait for something to read before looking to see if the port is being closed.
        /// </summary>
        private const int PollMs = 200;

        private readonly int _read;
        private readonly int _write = -1;
        private readonly object _writeGate = new();
        private readonly Thread _reader;
        private volatile bool _closing;

        public Port(string name, string inPath, string? outPath)
        {
            Name = name;

            // Non-blocking, so a read after poll reports ready can't stall the reader thread; the
            // read then returns EAGAIN instead.
            _read = Native.Open(inPath, Native.ReadOnly | Native.NonBlocking | Native.CloseOnExec);

            if (_read < 0)
                throw Native.Error($"Couldn't open {inPath}");

            if (outPath is not null)
            {
                // The output blocks, so Send waits for the device instead of dropping bytes.
                _write = Native.Open(outPath, Native.WriteOnly | Native.CloseOnExec);

                if (_write < 0)
                {
                    var error = Native.Error($"Couldn't open {outPath}");
                    // The input is closed here as the constructor throws and no Dispose will ever
                    // run for it.
                    Native.Close(_read);

                    throw error;
                }
            }

            // Background, so a controller sitting there never holds the process up at the end
            _reader = new Thread(Read) { IsBackground = true, Name = "MIDI " + name };
            _reader.Start();
        }

        public string Name { get; }
        public event Action<byte[]>? Received;
        public event Action<Exception>? Failed;

        /// <remarks>
        /// Runs on its own thread until the port is closed or fails.
        /// </remarks>
        private unsafe void Read()
        {
            var parser = new MidiStreamParser();
            var buffer = new byte[256];

            var poll = new Native.PollFd { Fd = _read, Events = Native.PollIn };

            try
            {
                while (!_closing)
                {
                    // Polling rather than waiting on read directly, only so leaving can be noticed in less than forever
                    var ready = Native.Poll(&poll, 1, PollMs);

                    if (ready < 0)
                    {
                        // A signal cut the wait short; it's tried again rather than treated as a
                        // failure.
                        if (Marshal.GetLastPInvokeError() == Native.Interrupted)
                            continue;

                        throw Native.Error("Waiting on the controller failed");
                    }

                    if (ready == 0)
                        continue;

                    // Checked before reading, as an unplugged device reports these rather than
                    // data.
                    if ((poll.ReturnedEvents & (Native.PollError | Native.PollHangUp | Native.PollInvalid)) != 0)
                        throw new IOException($"{Name} went away");

                    int count;

                    fixed (byte* cursor = buffer)
                        count = (int)Native.ReadBytes(_read, cursor, buffer.Length);

                    if (count < 0)
                    {
                        var value = Marshal.GetLastPInvokeError();
                        if (value is Native.Interrupted or Native.TryAgain)
                            continue; // Broken out of the read's sleep, nothing having come through, say

                        throw Native.Error("Reading the controller failed");
                    }

                    // A zero-byte read after poll said ready means end of file, the device gone.
                    if (count == 0)
                        throw new IOException($"{Name} went away");

                    parser.Feed(buffer.AsSpan(0, count), message => Received?.Invoke(message));
                }
            }
            catch (Exception ex)
            {
                // Once closing, the port going away is expected, and nothing is reported.
                if (!_closing)
                    Failed?.Invoke(ex);
            }
        }

        public unsafe void Send(byte[] message)
        {
            if (_write < 0)
                return; // No output to send to

            // Locked so messages from different threads aren't interleaved byte by byte.
            lock (_writeGate)
            fixed (byte* cursor = message)
            {
                var at = 0;

                // A write may take only part of the message, so the rest is written after it.
                while (at < message.Length)
                {
                    var count = Native.WriteBytes(_write, cursor + at, message.Length - at);

                    if (count < 0)
                    {
                        if (Marshal.GetLastPInvokeError() == Native.Interrupted)
                            continue;

                        throw Native.Error("Sending to the controller failed");
                    }

                    at += (int)count;
                }
            }
        }

        public void Dispose()
        {
            _closing = true;

            // Poll's timeout is the most this is ever waited on for - which doesn't have to be long
            _reader.Join(PollMs * 3);

            Native.Close(_read);

            if (_write >= 0)
                Native.Close(_write);
        }
    }

    private static class Native
    {
        /// <summary>
        /// Linux open flag values, O_NONBLOCK being 0x800 and O_CLOEXEC 0x80000 there.
        /// </summary>
        public const int ReadOnly = 0, WriteOnly = 1, NonBlocking = 0x800, CloseOnExec = 0x80000;
        public const short PollIn = 0x001, PollError = 0x008, PollHangUp = 0x010, PollInvalid = 0x020;
        public const int Interrupted = 4; // EINTR
        public const int TryAgain = 11; // EAGAIN

        [DllImport("libc", EntryPoint = "open", SetLastError = true)]
        public static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

        [DllImport("libc", EntryPoint = "close", SetLastError = true)]
        public static extern int Close(int fd);

        [DllImport("libc", EntryPoint = "read", SetLastError = true)]
        public static extern unsafe nint ReadBytes(int fd, byte* buffer, nint count);

        [DllImport("libc", EntryPoint = "write", SetLastError = true)]
        public static extern unsafe nint WriteBytes(int fd, byte* buffer, nint count);

        [DllImport("libc", EntryPoint = "poll", SetLastError = true)]
        public static unsafe extern int Poll(PollFd* fds, nuint count, int timeoutMs);

        public static IOException Error(string what) =>
            new($"{what}: {Marshal.GetLastPInvokeErrorMessage()} ({Marshal.GetLastPInvokeError()})");

        /// <summary>
        /// The pollfd structure which <see cref="Poll"/> takes.
        /// </summary>
        public struct PollFd
        {
            /// <summary>
            /// Laid out as the C pollfd: an int then two shorts, in that order, with no reordering.
            /// </summary>
            public int Fd;
            public short Events;
            public short ReturnedEvents;
        }
    }
}
