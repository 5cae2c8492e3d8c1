using System.Threading.Channels;
using NortaRio.Bridge.Exceptions;

namespace NortaRio.Bridge.Transports.Ble;

/// <summary>
/// The host's end of the link to a Bridge. Every Bridge speaks the same Nordic UART service.
///
/// A piece meant to be answered goes out on its own and waits for that answer, and only then is the
/// next one written. Pieces that need no answer are started one after another, with several write
/// requests in flight at once, and their results gathered up later. The channel between whoever
/// calls this and what actually writes keeps the order pieces were handed over in, so the Bridge
/// still gets the commands one after another exactly as they were sent.
/// </summary>
internal sealed class BleTransport : IBridgeTransport
{
    /// <summary>
    /// Owned here: disposing this transport disposes the connection too.
    /// </summary>
    private readonly IBleNusConnection _connection;
    private readonly Task _writeLoop;
    /// <summary>
    /// Set to 1 exactly once by Fail or DisposeAsync; nonzero means no new sends are accepted.
    /// </summary>
    private int _closed;

    private sealed class WriteJob(ReadOnlyMemory<byte> data, bool needsAnswer)
    {
        public ReadOnlyMemory<byte> Data { get; } = data;
        public bool NeedsAnswer { get; } = needsAnswer;
        /// <summary>
        /// Continuations run asynchronously so a caller resuming after a send never runs inline on
        /// the write loop and stalls the next write.
        /// </summary>
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Unbounded, so handing over a job never waits; only the single write loop reads it, which is
    /// what keeps the order.
    /// </summary>
    private readonly Channel<WriteJob> _writes = Channel.CreateUnbounded<WriteJob>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Touched only by the write loop, so it needs no lock.
    /// </summary>
    private readonly List<Task> _inFlight = [];

    /// <summary>
    /// Applies to each piece separately, so a large payload may take longer in total.
    /// </summary>
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(5);

    public BleTransport(IBleNusConnection connection, BridgeEndpoint endpoint)
    {
        _connection = connection;
        Endpoint = endpoint;
        _connection.Notified += OnNotified;
        _connection.Disconnected += Fail;
        _writeLoop = Task.Run(WriteLoopAsync);
    }

    public BridgeEndpoint Endpoint { get; }
    public bool IsConnected => _closed == 0;

    /// <summary>
    /// At least 1, so a connection reporting zero or less cannot stall the splitting loops.
    /// </summary>
    public int LargestSingleWrite => Math.Max(1, _connection.MaxWriteLength);

    public event Action<ReadOnlyMemory<byte>>? BytesReceived;
    public event Action<string>? Disconnected;

    public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) =>
        SendAsync(data, true, cancellationToken);

    // Written without asking the Bridge to answer each piece.
    public ValueTask SendUnacknowledgedAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) =>
        SendAsync(data, false, cancellationToken);

    private ValueTask SendAsync(ReadOnlyMemory<byte> data, bool needsAnswer, CancellationToken cancellationToken)
    {
        // Checked first so a closed link fails at once; the TryWrite check below still catches a
        // close that lands between the two.
        if (_closed != 0) throw new BridgeNotConnectedException();
        var job = new WriteJob(data, needsAnswer);
        if (!_writes.Writer.TryWrite(job)) throw new BridgeNotConnectedException();
        // Cancelling stops only this wait; a job already queued is still written.
        return new ValueTask(job.Done.Task.WaitAsync(cancellationToken));
    }

    // The only place writes happen, in the order they were handed over.
    private async Task WriteLoopAsync()
    {
        await foreach (var job in _writes.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                if (job.NeedsAnswer)
                {
                    // Wait for the ones started alone already, so this one goes out where it belongs.
                    await FinishInFlightAsync(0).ConfigureAwait(false);
                    await SendInPiecesAsync(job.Data).ConfigureAwait(false);
                }
                else
                {
                    await StartInPiecesAsync(job.Data).ConfigureAwait(false);
                }
                // A failed job's remaining pieces are not written, but later jobs in the queue are
                // still tried until the channel drains.
                job.Done.TrySetResult();
            }
            catch (Exception e)
            {
                // Any failed write ends the link; Fail completes the channel so nothing further is
                // accepted. It runs before the sender is released, so whoever sees the failure
                // already finds the link down.
                Fail($"A Bluetooth write failed: {e.Message}");
                if (job.Done.TrySetException(e))
                    // Nobody here looks at it until they are watching; that must not turn into an
                    // unobserved exception for the runtime to report.
                    _ = job.Done.Task.Exception;
            }
        }

        // Reached once the channel is completed and drained; unacknowledged pieces still
        // outstanding are awaited before the loop ends.
        try { await FinishInFlightAsync(0).ConfigureAwait(false); }
        catch (Exception) { /* whatever it was is already with whoever wrote; this ends with the link anyway */ }
    }

    private async Task SendInPiecesAsync(ReadOnlyMemory<byte> data)
    {
        var limit = Math.Max(1, _connection.MaxWriteLength);
        // An empty payload writes nothing and completes at once. With a limit of 244 a 500-byte
        // payload goes as 244, 244 and 12.
        for (var offset = 0; offset < data.Length; offset += limit)
            await WritePieceAsync(data.Slice(offset, Math.Min(limit, data.Length - offset)), true).ConfigureAwait(false);
    }

    // Starts the pieces without waiting for each, keeping no more outstanding than the connection allows.
    private async Task StartInPiecesAsync(ReadOnlyMemory<byte> data)
    {
        var limit = Math.Max(1, _connection.MaxWriteLength);
        // An unacknowledged job is marked done once its last piece has been started, not finished;
        // a later failure surfaces on a subsequent job or is dropped at the end.
        var limitInFlight = Math.Max(1, _connection.MostWritesInFlight);
        for (var offset = 0; offset < data.Length; offset += limit)
        {
            // Must clear at least one before putting up another write request,
            // otherwise it could be left without room.
            await FinishInFlightAsync(limitInFlight - 1).ConfigureAwait(false);
            var piece = data.Slice(offset, Math.Min(limit, data.Length - offset));
            // Added without awaiting; its result is gathered by FinishInFlightAsync.
            _inFlight.Add(WritePieceAsync(piece, false));
        }
    }

    // Waits until no more than this many are still waiting, so that the writes queue cannot overflow.
    private async Task FinishInFlightAsync(int stillGoingAllowed)
    {
        while (_inFlight.Count > stillGoingAllowed)
        {
            // Awaiting the finished task below rethrows its failure, leaving the others still in
            // the list.
            var finished = await Task.WhenAny(_inFlight).ConfigureAwait(false);
            _inFlight.Remove(finished);
            await finished.ConfigureAwait(false);
        }
    }

    private async Task WritePieceAsync(ReadOnlyMemory<byte> piece, bool needsAnswer)
    {
        // Each piece gets its own five-second limit, disposed once the write ends.
        using var timeout = new CancellationTokenSource(WriteTimeout);
        await (needsAnswer ? _connection.WriteAsync(piece, timeout.Token) : _connection.WriteUnacknowledgedAsync(piece, timeout.Token))
            .ConfigureAwait(false);
    }

    private void OnNotified(byte[] bytes) => BytesReceived?.Invoke(bytes);

    /// <summary>
    /// Runs at most once, whether from a failed write or the connection dropping; the Disconnected
    /// event fires only the first time.
    /// </summary>
    private void Fail(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _writes.Writer.TryComplete();
        Disconnected?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first means a drop during shutdown does not raise Disconnected.
        Interlocked.Exchange(ref _closed, 1);
        _connection.Notified -= OnNotified;
        _connection.Disconnected -= Fail;
        _writes.Writer.TryComplete();
        // The write loop finishes what is queued and in flight before the connection is disposed
        // beneath it.
        await _writeLoop.ConfigureAwait(false);
        await _connection.DisposeAsync().ConfigureAwait(false);
    }
}
