/*
 * Reads the controller's program files over the Abyss bus and rebuilds each one byte by byte.
 * ReadEverythingAsync subscribes a Transfer to incoming packets and sends PullBegin. Transfer then
 * creates an Incoming for each announced file, places data packets at their offsets, and checks
 * each CRC run it is sent. After PullDone, each file's uncovered ranges are requested again for up
 * to four rounds. Transfer.Expect must precede every such request, so that the wait ends on that
 * file's PullFileEnd and the data lands in that file.
 */
using System.Buffers.Binary;
using System.Text;

using NortaRio.Bridge.Events;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;

namespace NortaRio.Bridge.AbyssBus;

/// <summary>
/// One file the controller sent back.
/// </summary>
public sealed record AbyssProgramFile(string Path, byte[] Contents);

public sealed record AbyssReadProgress(long BytesRead, long TotalBytes, string What)
{
    /// <summary>
    /// Clamped to 1 and 0 while the total is unknown; for example, 300 read of 200 gives 1.
    /// </summary>
    public double Fraction => TotalBytes > 0 ? Math.Min(1, (double)BytesRead / TotalBytes) : 0;
}

/// <summary>
/// Pulls the program's files back off the controller, repairing any stretch that
/// went missing or arrived with the wrong CRC.
/// </summary>
public sealed class AbyssProgramReader
{
    /// <summary>
    /// ReadyTimeout is the silence allowed before the first answer to PullBegin. QuietTimeout
    /// covers every later gap, the first answer to a repair request, and the PullEnd ack.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan QuietTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Flag byte sent as the whole PullBegin payload when sounds are wanted.
    /// </summary>
    private const byte WantSounds = 0x01;

    /// <summary>
    /// PullData layout: a 4-byte little-endian offset, a flags byte, a count byte, then count
    /// bytes. Since count is one byte, a packet carries at most 255 payload bytes.
    /// </summary>
    private const int DataOffsetAt = 0;
    private const int DataFlagsAt = 4;
    private const int DataCountAt = 5;
    private const int DataBytesAt = 6;

    /// <summary>
    /// When set, the payload is a series of (length, value) byte pairs.
    /// </summary>
    private const byte FlagRle = 0x01;

    /// <summary>
    /// Rounds of hole requests per file before giving up.
    /// </summary>
    private const int RepairAttempts = 4;

    private readonly IAbyssBridgeService _service;
    private readonly ulong _targetId;

    public AbyssProgramReader(IAbyssBridgeService service, ulong targetId)
    {
        _service = service;
        _targetId = targetId;
    }

    public async Task<IReadOnlyList<AbyssProgramFile>> ReadEverythingAsync(
        bool includeSounds,
        IProgress<AbyssReadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Subscribed before PullBegin goes out, so that no early packet is missed.
        var transfer = new Transfer(_targetId, progress);
        _service.AbyssPacketReceived += transfer.OnPacket;

        try
        {
            await _service.SendAbyssPacketAsync(AbyssPacketType.PullBegin,
                new[] { includeSounds ? WantSounds : (byte)0x00 },
                _targetId, cancellationToken).ConfigureAwait(false);

            // _oneFileOnly is still false here, so only PullDone or a silence timeout ends this
            // wait.
            await transfer.WaitAsync(ReadyTimeout, cancellationToken).ConfigureAwait(false);

            // Files are repaired one at a time in announcement order; each request resets the
            // finish signal through Expect.
            foreach (var file in transfer.Files)
            {
                await RepairAsync(transfer, file, cancellationToken).ConfigureAwait(false);
            }

            // Each returned record holds the same Contents array that Incoming filled.
            return transfer.Finished();
        }
        finally
        {
            _service.AbyssPacketReceived -= transfer.OnPacket;
        }
    }

    /// <summary>
    /// Tells the controller the read is over and waits for its ack.
    /// </summary>
    public Task EndAsync(CancellationToken cancellationToken = default)
        => _service.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.PullEnd,
            ReadOnlyMemory<byte>.Empty, _targetId, QuietTimeout, cancellationToken);

    /// <summary>
    /// Each round requests every hole and then judges the deferred CRC runs. A file with no holes
    /// still goes through one round, because a failed deferred run uncovers bytes that the next
    /// round asks for.
    /// </summary>
    private async Task RepairAsync(Transfer transfer, Incoming file, CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= RepairAttempts; attempt++)
        {
            // Copied to a list because Holes reads _covered lazily, and incoming packets change it
            // during the awaits below.
            var missing = new List<(int From, int Length)>(file.Holes());

            foreach (var (from, length) in missing)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var path = Encoding.UTF8.GetBytes(file.Path);
                // Request layout: offset and length as uint32 little-endian, then the UTF-8 path.
                // For example, from 100, length 20 and path "a" make 9 bytes.
                var request = new byte[8 + path.Length];
                BinaryPrimitives.WriteUInt32LittleEndian(request, (uint)from);
                BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(4), (uint)length);
                path.CopyTo(request, 8);

                // Called before sending, so a fast PullFileEnd completes the new signal rather
                // than the old one.
                transfer.Expect(file);
                await _service.SendAbyssPacketAsync(AbyssPacketType.PullReadFile, request,
                    _targetId, cancellationToken).ConfigureAwait(false);
                // A request the controller never answers throws BridgeTimeoutException out of the
                // whole read.
                await transfer.WaitAsync(QuietTimeout, cancellationToken).ConfigureAwait(false);
            }

            transfer.CountBadRuns(file.JudgeDeferred());

            if (file.IsWhole)
            {
                return;
            }
        }

        if (!file.IsWhole)
        {
            // BadRuns is cumulative across every file and every pass, so the count may include
            // runs from other files.
            var reason = transfer.BadRuns > 0
                ? $"{transfer.BadRuns} stretches arrived but didn't match the controller's CRC"
                : "the controller wouldn't send the rest";

            throw new BridgeException(file.Path + " came up short and " + reason, null);
        }
    }

    /// <summary>One file taking shape. Last arrival wins, so a repair patches it in place.</summary>
    private sealed class Incoming
    {
        /// <summary>
        /// One flag per byte, set when that byte has arrived; unarrived bytes in Contents stay
        /// zero.
        /// </summary>
        private readonly bool[] _covered;
        /// <summary>
        /// CRC runs whose verdict waits until more data lands.
        /// </summary>
        private readonly List<(int From, int Length, uint Crc)> _unjudged = [];

        public Incoming(string path, int size)
        {
            Path = path;
            Contents = new byte[size];
            _covered = new bool[size];
        }

        public string Path { get; }
        public byte[] Contents { get; }

        public bool IsWhole
        {
            get
            {
                // A zero-size file counts as whole at once.
                foreach (var covered in _covered)
                {
                    if (!covered)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// Returns how many bytes here hadn't arrived before this.
        public int Take(ReadOnlySpan<byte> bytes, int at)
        {
            // Offsets outside the file are ignored, and data is clipped at the end. For example,
            // with size 10, 5 bytes at offset 8 copy 2. Covered bytes are overwritten too, but
            // only newly covered ones are counted.
            if (at < 0 || at >= Contents.Length)
            {
                return 0;
            }

            var count = Math.Min(bytes.Length, Contents.Length - at);
            var freshly = 0;

            bytes[..count].CopyTo(Contents.AsSpan(at));
            for (var i = 0; i < count; i++)
            {
                if (!_covered[at + i])
                {
                    _covered[at + i] = true;
                    freshly++;
                }
            }

            return freshly;
        }

        /// A CRC match means this is exactly what the controller had.
        /// A mismatch with a stretch still not fully arrived may just be lag, so hold the verdict.
        /// If every byte has arrived and it still doesn't match, uncover the stretch so it gets sent again.
        public RunCheck Check(int from, int length, uint expected)
        {
            // An out-of-range run is reported Wrong without touching coverage.
            if (from < 0 || length <= 0 || from + length > Contents.Length)
            {
                return RunCheck.Wrong;
            }

            if (BridgeCrc.Compute(Contents.AsSpan(from, length)) == expected)
            {
                return RunCheck.Good;
            }

            // For example, a run over bytes 0–99 that fails while byte 50 is still missing returns
            // Incomplete and is deferred.
            for (var i = from; i < from + length; i++)
            {
                if (!_covered[i])
                {
                    return RunCheck.Incomplete;
                }
            }

            // Uncovering makes Holes report this range, so the next repair round requests it.
            for (var i = from; i < from + length; i++)
            {
                _covered[i] = false;
            }

            return RunCheck.Wrong;
        }

        public void Defer(int from, int length, uint crc) => _unjudged.Add((from, length, crc));

        /// After the later bundles have landed (which can only help fix lag), count what still doesn't match.
        public int JudgeDeferred()
        {
            // A run still Incomplete here is neither counted nor kept; its missing bytes remain
            // holes anyway.
            var runs = _unjudged.ToArray();
            _unjudged.Clear();

            var wrong = 0;
            foreach (var (from, length, crc) in runs)
            {
                if (Check(from, length, crc) == RunCheck.Wrong)
                {
                    wrong++;
                }
            }
            return wrong;
        }

        /// Contiguous ranges not yet covered.
        public IEnumerable<(int From, int Length)> Holes()
        {
            // For example, coverage T F F T F yields (1,2) and then (4,1).
            var i = 0;
            while (i < _covered.Length)
            {
                if (_covered[i])
                {
                    i++;
                    continue;
                }

                var from = i;
                while (i < _covered.Length && !_covered[i])
                {
                    i++;
                }

                yield return (from, i - from);
            }
        }
    }

    private sealed class Transfer
    {
        private ulong _targetId;
        private IProgress<AbyssReadProgress>? _progress;
        private readonly List<Incoming> _files;
        /// <summary>
        /// The file that PullData and PullFileEnd apply to; it is null after a rejected
        /// announcement, so that file's packets are dropped.
        /// </summary>
        private Incoming? _current;
        private long _bytesRead;
        private long _totalBytes;
        private bool _heardSomething;
        /// <summary>
        /// Set by Expect and never cleared, so after the first repair each PullFileEnd ends the
        /// wait.
        /// </summary>
        private bool _oneFileOnly;
        /// <summary>
        /// Replaced on each Expect. RunContinuationsAsynchronously keeps the waiting loop off the
        /// packet event thread.
        /// </summary>
        private TaskCompletionSource _finished;
        private DateTime _lastHeard;

        public Transfer(ulong targetId, IProgress<AbyssReadProgress>? progress)
        {
            _targetId = targetId;
            _progress = progress;
            _files = [];
            _finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _lastHeard = DateTime.UtcNow;
        }

        public IEnumerable<Incoming> Files => _files;

        /// <summary>Points the transfer at one file being repaired and waits afresh.</summary>
        public void Expect(Incoming file)
        {
            _current = file;
            _oneFileOnly = true;
            _finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public void OnPacket(object? sender, AbyssPacketReceivedEventArgs e)
        {
            // Packets from other senders are ignored and do not count as activity for the silence
            // check.
            if (e.Packet.SenderId != _targetId)
            {
                return;
            }

            _lastHeard = DateTime.UtcNow;
            _heardSomething = true;

            var data = e.Packet.Data.Span;

            switch (e.Packet.Type)
            {
                case AbyssPacketType.PullReady:
                    if (data.Length >= 6)
                    {
                        // The total starts at byte 2 of the payload. It feeds progress and caps
                        // the announced file sizes.
                        _totalBytes = BinaryPrimitives.ReadUInt32LittleEndian(data[2..]);
                    }
                    break;

                case AbyssPacketType.PullFile:
                    if (data.Length < 4)
                    {
                        _current = null;
                        break;
                    }
                    var announced = BinaryPrimitives.ReadUInt32LittleEndian(data);
                    // A size too large for an int or over the known total is rejected.
                    if (announced > int.MaxValue || (_totalBytes > 0 && announced > _totalBytes))
                    {
                        _current = null;
                        break;
                    }
                    // Each announcement adds a new Incoming, even for a path already seen.
                    _current = new Incoming(ReadPath(data[4..]), (int)announced);
                    _files.Add(_current);
                    break;

                case AbyssPacketType.PullData:
                    Place(data);
                    break;

                // During the initial pull this only checks the run; the wait continues until
                // PullDone.
                case AbyssPacketType.PullFileEnd:
                    CheckRun(data);
                    if (_oneFileOnly)
                    {
                        _finished.TrySetResult();
                    }
                    break;

                case AbyssPacketType.PullDone:
                    _finished.TrySetResult();
                    break;
            }
        }

        private void CheckRun(ReadOnlySpan<byte> data)
        {
            // The payload carries from, length and CRC, each as uint32 little-endian.
            if (_current is null || data.Length < 12)
            {
                return;
            }

            var from = (int)BinaryPrimitives.ReadUInt32LittleEndian(data);
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
            var crc = BinaryPrimitives.ReadUInt32LittleEndian(data[8..]);

            // Good needs nothing; Wrong has already uncovered the run inside Check.
            switch (_current.Check(from, length, crc))
            {
                case RunCheck.Incomplete:
                    _current.Defer(from, length, crc);
                    break;
                case RunCheck.Wrong:
                    BadRuns++;
                    break;
            }
        }

        public int BadRuns { get; private set; }

        public void CountBadRuns(int wrong)
        {
            BadRuns += wrong;
        }

        private void Place(ReadOnlySpan<byte> data)
        {
            if (_current is null || data.Length < DataBytesAt)
            {
                return;
            }

            var from = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[DataOffsetAt..]);
            var flags = data[DataFlagsAt];
            var count = data[DataCountAt];

            // A zero count, or a count beyond the packet, drops the packet.
            if (count == 0 || count > data.Length - DataBytesAt)
            {
                return;
            }

            var payload = data.Slice(DataBytesAt, count);
            var freshly = 0;

            if ((flags & FlagRle) == 0)
            {
                freshly = _current.Take(payload, from);
            }
            else
            {
                // Each pair's length fits the 255-byte buffer, and a trailing odd byte is ignored.
                // For example, pairs (3,0xAA) and (2,0x00) at offset 10 fill bytes 10–14.
                Span<byte> run = stackalloc byte[255];
                for (var i = 0; i + 1 < payload.Length; i += 2)
                {
                    var length = payload[i];
                    run[..length].Fill(payload[i + 1]);
                    freshly += _current.Take(run[..length], from);
                    from += length;
                }
            }

            // Only freshly covered bytes advance progress, so resent stretches are not counted
            // twice.
            if (freshly <= 0)
            {
                return;
            }

            _bytesRead += freshly;
            _progress?.Report(new AbyssReadProgress(_bytesRead, _totalBytes, _current.Path));
        }

        public async Task WaitAsync(TimeSpan firstAnswer, CancellationToken cancellationToken)
        {
            // Timing restarts at each wait, and until a packet arrives the longer first-answer
            // limit applies.
            _lastHeard = DateTime.UtcNow;
            _heardSomething = false;

            while (true)
            {
                // Polls every 200 ms. A cancelled delay completes the WhenAny, and the next line
                // then throws.
                if (await Task.WhenAny(_finished.Task, Task.Delay(200, cancellationToken)).ConfigureAwait(false) == _finished.Task)
                {
                    return;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // For example, the initial wait fails after 15 s with nothing heard, but once
                // anything arrives, a 5 s gap is enough to fail.
                var silence = _heardSomething ? QuietTimeout : firstAnswer;
                if (DateTime.UtcNow - _lastHeard >= silence)
                {
                    throw new BridgeTimeoutException("The controller stopped sending its program", silence);
                }
            }
        }

        public IReadOnlyList<AbyssProgramFile> Finished()
            => [.. _files.ConvertAll(file => new AbyssProgramFile(file.Path, file.Contents))];

        private static string ReadPath(ReadOnlySpan<byte> data)
        {
            // The path ends at the first NUL or newline and is trimmed.
            var end = data.IndexOfAny((byte)0x00, (byte)'\n');
            return Encoding.UTF8.GetString(end < 0 ? data : data[..end]).Trim();
        }
    }
}
