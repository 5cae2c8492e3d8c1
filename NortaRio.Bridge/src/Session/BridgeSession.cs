using System.Buffers;
using System.Buffers.Binary;
using System.Threading.Channels;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Bridge.Events;
using NortaRio.Bridge.Exceptions;
using NortaRio.Bridge.Protocol;
using NortaRio.Bridge.Transports;

namespace NortaRio.Bridge.Session
{
    /// <summary>
    /// The single owner of one connected bridge: the transport, the wrapper-layer decoder, and every
    /// in-flight operation. Everything above talks to it; nothing reaches under it.
    /// </summary>
    /// <remarks>
    /// Two things are shared by every operation and must be decided in exactly one place.
    ///
    /// The first is request/reply. Only one request is ever in flight, and a reply is attributed by
    /// the type it carries.
    ///
    /// The second is unsolicited traffic, which must never fail an operation.
    /// <see cref="JunkReceived"/> and <see cref="AbyssPacketReceived"/> are therefore published
    /// on a channel drained by one dedicated task, independently of the request path: an event handler
    /// that does real work cannot occupy the reply thread.
    /// </remarks>
    internal sealed class BridgeSession : IAsyncDisposable
    {
        /// <summary>What the dispatch loop - and only it - hands out.</summary>
        private readonly record struct Incoming(IncomingKind Kind, WrapperFrame? Frame, BridgeJunkSource Source, byte[]? Bytes);

        private enum IncomingKind
        {
            Frame,   // a named wrapper frame that parsed and whose CRC matched
            Junk     // unnamed bytes to attribute to a source
        }

        private readonly IBridgeTransport transport;
        private readonly AbyssBridgeServiceOptions options;
        private readonly CobsStreamDecoder decoder;
        private readonly Channel<Incoming> incoming;
        private readonly Timer staleTimer;
        private readonly Task dispatchLoop;

        private readonly SemaphoreSlim requestLock = new(1, 1);
        private readonly object gate = new();
        private readonly List<PacketWaiter> waiters = [];
        private PendingRequest? pending;

        private long framesSent, framesReceived, crcErrors, busCrcErrors, junkFrames, timeouts;
        private int closed;

        public BridgeSession(IBridgeTransport transport, AbyssBridgeServiceOptions options)
        {
            this.transport = transport;
            this.options = options;

            // The decoder is shared between the receive callback and the stale timer, so every
            // call into it below is taken under lock (decoder).
            decoder = new CobsStreamDecoder(maxFrameBytes: 1024);

            // SingleReader matches the one DispatchAsync loop that drains the channel. Unbounded
            // means a slow event handler grows the queue rather than blocking the receive path.
            incoming = Channel.CreateUnbounded<Incoming>(new UnboundedChannelOptions { SingleReader = true });

            transport.BytesReceived += OnBytesReceived;
            transport.Disconnected += OnTransportLost;

            // The dispatch loop starts before the timer, so stale bytes the timer classifies
            // always have a reader. The timer first fires after 250 ms and then every 250 ms.
            dispatchLoop = Task.Run(DispatchAsync);
            staleTimer = new Timer(_ => ReportStaleBytes(), null,
                TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
        }

        /// <summary>A bus packet whose CRC matched.</summary>
        public event Action<AbyssPacket>? AbyssPacketReceived;

        /// <summary>Bytes that are not a wrapper frame, attributed to where they came from.</summary>
        public event Action<BridgeJunkSource, byte[]>? JunkReceived;
        /// <summary>The transport is gone. Terminal.</summary>
        public event Action<string>? Closed;

        /// <summary>What one write can carry.</summary>
        public int LargestSingleWrite => transport.LargestSingleWrite;

        /// <summary>
        /// Each counter is read atomically, but not all together, so a snapshot can mix values from
        /// slightly different moments.
        /// </summary>
        public BridgeLinkCounters Counters => new(
            Interlocked.Read(ref framesSent),
            Interlocked.Read(ref framesReceived),
            Interlocked.Read(ref crcErrors),
            Interlocked.Read(ref busCrcErrors),
            Interlocked.Read(ref junkFrames),
            Interlocked.Read(ref timeouts));

        /// <summary>Sends a single zero byte, closing any partial frame on the other side.</summary>
        public ValueTask FlushAsync(CancellationToken cancellationToken = default)
            => transport.SendAsync(new byte[1], cancellationToken);

        /// <summary>
        /// Sends a wrapper frame that takes no reply, so there is nothing to wait for and nothing to match.
        /// </summary>
        public async Task SendQuietlyAsync(WrapperType type, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
        {
            if (!transport.IsConnected)
            {
                throw new BridgeNotConnectedException();
            }

            byte[] wire = Cobs.Frame(WrapperFrame.Build(type, payload.Span));
            await transport.SendUnacknowledgedAsync(wire, cancellationToken).ConfigureAwait(false);
            Interlocked.Increment(ref framesSent);
        }

        /// <summary>
        /// Sends a wrapper frame and waits for its reply.
        /// </summary>
        /// <remarks>
        /// The frame is a <see cref="WrapperType"/>, never a bus packet type: the transport carries
        /// every <see cref="AbyssPacketType"/> inside <see cref="WrapperType.Abyss"/> frames.
        /// </remarks>
        public async Task<WrapperFrame> SendRequestAsync(WrapperType type, ReadOnlyMemory<byte> payload,
            TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            if (!transport.IsConnected)
            {
                throw new BridgeNotConnectedException();
            }

            // Encoding happens before taking requestLock, so a queued request does no framing work
            // while it holds the lock.
            byte[] wire = Cobs.Frame(WrapperFrame.Build(type, payload.Span));

            await requestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The pending slot is set before the send, so a reply that arrives immediately
                // after the write still finds its request.
                var attempt = new PendingRequest(type);
                lock (gate)
                {
                    pending = attempt;
                }

                await transport.SendAsync(wire, cancellationToken).ConfigureAwait(false);
                Interlocked.Increment(ref framesSent);

                // WaitAsync raises TimeoutException on timeout and OperationCanceledException on
                // cancel. The attempt itself is never completed in either case; it is simply
                // abandoned.
                WrapperFrame reply = await attempt.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);

                // A reply with no status byte counts as success. Otherwise the first payload byte
                // is the status and anything after it is detail, so a one-byte payload gives null
                // detail.
                if (reply.Status is { } status && status != WrapperStatus.Ok)
                {
                    throw new BridgeProtocolException(type, status,
                        reply.Payload.Length > 1 ? reply.Payload[1..] : null);
                }

                return reply;
            }
            catch (TimeoutException)
            {
                Interlocked.Increment(ref timeouts);
                // This runs while requestLock is still held, so the next request cannot start
                // until the grace period has passed.
                await SettleAfterLostReplyAsync().ConfigureAwait(false);
                throw new BridgeTimeoutException(type.ToString(), timeout);
            }
            catch (OperationCanceledException)
            {
                await SettleAfterLostReplyAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                lock (gate)
                {
                    // Clearing here covers success too, so a duplicate reply to a finished request
                    // finds no handler.
                    pending = null;
                }
                requestLock.Release();
            }
        }

        /// <summary>
        /// Registers interest in the next matching bus packet. The returned object unregisters on
        /// dispose, so a caller that gives up - or throws - does not leave a receiver behind.
        /// </summary>
        public PacketWaiter Watch(Func<AbyssPacket, bool> predicate, int wanted = 1)
        {
            // The waiter is registered before being returned. Disposing it after it already
            // completed is harmless, because List.Remove of an absent item does nothing.
            var waiter = new PacketWaiter(predicate, Forget, wanted);
            lock (gate)
            {
                waiters.Add(waiter);
            }
            return waiter;
        }

        private void Forget(PacketWaiter waiter)
        {
            lock (gate)
            {
                waiters.Remove(waiter);
            }
        }

        private async Task SettleAfterLostReplyAsync()
        {
            // Whatever came back afterwards belongs to nobody.
            lock (gate)
            {
                // With pending null, Handle drops any late reply instead of completing a request.
                pending = null;
            }

            // Flush, then give a late reply one grace period to land before the next request runs.
            try
            {
                // The zero byte ends whatever partial frame the device may be holding, so the next
                // request starts on a clean frame boundary.
                await FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                options.Logger.Debug(ex, "Couldn't flush the Bridge decoder after a lost reply");
            }

            // This delay takes no token, so a cancelled request still waits out the full grace
            // period before releasing the lock.
            await Task.Delay(options.LateReplyGrace).ConfigureAwait(false);
        }

        // ---------- input side ----------

        private void OnBytesReceived(ReadOnlyMemory<byte> bytes)
        {
            List<byte[]> frames;
            lock (decoder)
            {
                frames = decoder.Push(bytes.Span);
            }

            foreach (var encoded in frames)
            {
                Classify(encoded);
            }
        }

        /// <summary>
        /// Turns one <c>0x00</c>-bounded chunk into either a checked frame or an event.
        /// </summary>
        private void Classify(ReadOnlySpan<byte> encoded)
        {
            FrameReadResult result = FrameReader.Read(encoded, out WrapperFrame? frame, out byte[]? skipped);

            // Skipped bytes are queued before the frame that followed them, so handlers see the
            // two in wire order.
            if (skipped is { Length: > 0 })
            {
                Interlocked.Increment(ref junkFrames);
                Publish(new Incoming(IncomingKind.Junk, null, BridgeJunkSource.Stream, skipped));
            }

            switch (result)
            {
                case FrameReadResult.Frame:
                    Interlocked.Increment(ref framesReceived);
                    // Replies are matched here on the receive path, so no event handler can delay them.
                    if (frame!.IsReply)
                    {
                        Handle(frame);
                        break;
                    }
                    // Source has no meaning for a Frame item; only Junk items read it.
                    Publish(new Incoming(IncomingKind.Frame, frame, BridgeJunkSource.Bus, null));
                    break;
                // A NotAFrame result needs nothing here, because the whole chunk was already
                // published and counted as junk above.
                case FrameReadResult.BadCrc:
                    Interlocked.Increment(ref crcErrors);
                    options.Logger.Debug("Dropped a wrapper frame whose CRC didn't match");
                    break;
            }
        }

        private void Publish(Incoming incoming)
        {
            // Unbounded and SingleReader, so this cannot block the thread that owns the serial port.
            this.incoming.Writer.TryWrite(incoming);
        }

        /// <summary>
        /// Flushes a partial frame that has sat unfinished for longer than the configured age.
        /// </summary>
        private void ReportStaleBytes()
        {
            byte[]? stale;
            lock (decoder)
            {
                stale = decoder.TakeStale(options.StaleBytesAge);
            }

            if (stale is not null)
            {
                Classify(stale);
            }
        }

        /// <summary>
        /// Drains the unbounded queue onto the event surface, on its own task. This is the whole reason
        /// for the channel: user code in an event handler can take as long as it likes without ever
        /// holding up the reply of an unrelated in-flight operation.
        /// </summary>
        private async Task DispatchAsync()
        {
            // This loop ends only once the writer is completed and every queued item has been
            // handed out.
            await foreach (Incoming item in incoming.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    if (item.Kind == IncomingKind.Junk)
                    {
                        JunkReceived?.Invoke(item.Source, item.Bytes!);
                        continue;
                    }

                    // This try/catch isolates handler exceptions, so one failing handler never
                    // stops later items from being dispatched.
                    Handle(item.Frame!);
                }
                catch (Exception ex)
                {
                    options.Logger.Error(ex, "An Abyss Bridge event handler threw");
                }
            }
        }

        private void Handle(WrapperFrame frame)
        {
            if (frame.IsReply)
            {
                PendingRequest? handler;
                lock (gate)
                {
                    // A reply is matched by type alone. Two requests of the same type are told
                    // apart only by the rule that one request is in flight at a time.
                    handler = pending?.Type == frame.RequestType ? pending : null;
                }

                if (handler is null)
                {
                    // A late reply for something that already timed out, or a reply the device sent
                    // unprompted. Dropping it is correct - it must not be handed to the next request.
                    options.Logger.Debug("Ignored an unexpected {Type} reply", frame.RequestType);
                    return;
                }

                // Continuations run asynchronously, so the awaiting request resumes elsewhere and
                // the caller moves straight on.
                handler.Complete(frame);
                return;
            }

            switch (frame.RequestType)
            {
                case WrapperType.BusJunk:
                    JunkReceived?.Invoke(BridgeJunkSource.Bus, frame.Payload);
                    return;
                case WrapperType.HostJunk:
                    JunkReceived?.Invoke(BridgeJunkSource.Host, frame.Payload);
                    return;
                // A payload that fails to parse as a bus packet, or any other non-reply type, is
                // dropped without a count or a log.
                case WrapperType.Abyss when AbyssPacket.TryParse(frame.Payload, out AbyssPacket? packet):
                    DeliverBusPacket(packet);
                    return;
            }
        }

        private void DeliverBusPacket(AbyssPacket packet)
        {
            if (!packet.IsCrcValid)
            {
                Interlocked.Increment(ref busCrcErrors);
                options.Logger.Debug("Dropped a {Type} bus packet whose CRC didn't match", packet.Type);
                return;
            }

            List<PacketWaiter> hits;
            lock (gate)
            {
                // Predicates run under gate, so they must be quick and must not call Watch or
                // dispose a waiter. Take runs outside the lock.
                hits = waiters.FindAll(w => w.Matches(packet));
            }

            foreach (PacketWaiter waiter in hits)
            {
                // With wanted = 3, the first two matches only count and the third completes the
                // waiter and removes it.
                if (waiter.Take(packet))
                {
                    lock (gate)
                    {
                        waiters.Remove(waiter);
                    }
                }
            }

            // The event fires for every valid packet, whether or not any waiter took it.
            AbyssPacketReceived?.Invoke(packet);
        }

        // ---------- lifetime ----------

        private void OnTransportLost(string reason)
        {
            // Only the first of a disconnect or DisposeAsync does the teardown; a later
            // Disconnected event returns here.
            if (Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }

            // Everything waiting has lost its only way to be answered. Fail it rather than leaving it
            // to time out later.
            FailEverything(new BridgeNotConnectedException());
            // Completing the writer lets DispatchAsync finish after delivering what was already
            // queued.
            incoming.Writer.TryComplete();
            Closed?.Invoke(reason);
        }

        private void FailEverything(Exception error)
        {
            PendingRequest? request;
            List<PacketWaiter> stragglers;
            lock (gate)
            {
                request = pending;
                pending = null;
                stragglers = new List<PacketWaiter>(waiters);
                waiters.Clear();
            }

            // Failing happens outside gate, so no continuation or Forget call can run while the
            // lock is held.
            request?.Fail(error);

            foreach (PacketWaiter waiter in stragglers)
            {
                waiter.Fail(error);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Setting closed first makes a Disconnected event that races this dispose return
            // early.
            Interlocked.Exchange(ref closed, 1);

            transport.BytesReceived -= OnBytesReceived;
            transport.Disconnected -= OnTransportLost;

            // Awaiting the timer's disposal waits for any callback in progress, so no stale chunk
            // is classified after this point.
            await staleTimer.DisposeAsync().ConfigureAwait(false);
            FailEverything(new BridgeNotConnectedException());

            incoming.Writer.TryComplete();
            // Waiting here lets queued events reach handlers before the transport is disposed.
            await dispatchLoop.ConfigureAwait(false);

            await transport.DisposeAsync().ConfigureAwait(false);
        }

        /// The caller's own await is the normal observer of a failure. Touching <c>Exception</c> stops
        /// it being logged as unobserved when a failure happens while nothing is waiting.
        private static void FailQuietly<T>(TaskCompletionSource<T> completion, Exception error)
        {
            if (completion.TrySetException(error))
            {
                _ = completion.Task.Exception;
            }
        }

        // ---------- the two things that wait ----------

        private sealed class PendingRequest(WrapperType type)
        {
            private readonly TaskCompletionSource<WrapperFrame> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public WrapperType Type { get; } = type;
            public Task<WrapperFrame> Task => completion.Task;

            public void Complete(WrapperFrame frame) => completion.TrySetResult(frame);
            public void Fail(Exception error) => FailQuietly(completion, error);
        }

        /// <summary>
        /// A watch on bus traffic. Disposing it unregisters it.
        /// </summary>
        internal sealed class PacketWaiter(Func<AbyssPacket, bool> predicate, Action<PacketWaiter> forget, int wanted = 1) : IDisposable
        {
            private readonly TaskCompletionSource<AbyssPacket> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            private int seen;

            public Task<AbyssPacket> Task => completion.Task;
            public int Seen => Volatile.Read(ref seen);

            public bool Matches(AbyssPacket packet) => predicate(packet);

            /// <summary>Counts the match and reports whether this waiter is now finished.</summary>
            public bool Take(AbyssPacket packet)
            {
                // Seen keeps counting after completion. TrySetResult makes any completion after
                // the first one a no-op.
                if (Interlocked.Increment(ref seen) < wanted)
                {
                    return false;
                }

                completion.TrySetResult(packet);
                return true;
            }

            public void Fail(Exception error) => FailQuietly(completion, error);

            public void Dispose() => forget(this);
        }
    }

    /// <summary>
    /// Takes one wrapper frame off a byte range, trimming any bytes in front of a valid frame and
    /// reporting what was trimmed away.
    /// </summary>
    internal static class FrameReader
    {
        /// <summary>
        /// Returns the first frame whose CRC matches, or, failing that, a frame that decoded with a bad CRC.
        /// </summary>
        public static FrameReadResult Read(ReadOnlySpan<byte> encoded, out WrapperFrame? frame, out byte[]? skipped)
        {
            frame = null;
            skipped = null;

            // Trying the whole chunk first handles the common case with a single decode.
            bool crcOkEarly = false;
            if (TryDecode(encoded, out frame, out crcOkEarly) && crcOkEarly)
            {
                return FrameReadResult.Frame;
            }

            // This keeps a frame that decoded but failed its CRC, to report as BadCrc if no later
            // offset yields a good frame.
            var firstHit = frame;

            // Every later start offset is tried, and the bytes before the first good frame are
            // reported as skipped. For a chunk of n bytes this means up to n decodes.
            for (int i = 1; i < encoded.Length; i++)
            {
                if (TryDecode(encoded[i..], out WrapperFrame? tail, out bool crcOk) && crcOk)
                {
                    frame = tail;
                    skipped = encoded[..i].ToArray();
                    return FrameReadResult.Frame;
                }
            }

            if (firstHit is not null)
            {
                frame = firstHit;
                return FrameReadResult.BadCrc;
            }

            // Nothing decoded at any offset, so the whole chunk becomes junk.
            skipped = encoded.ToArray();
            return FrameReadResult.NotAFrame;
        }

        private static bool TryDecode(ReadOnlySpan<byte> encoded, out WrapperFrame? frame, out bool crcOk)
        {
            frame = null;
            crcOk = false;

            byte[]? raw = Cobs.Decode(encoded);
            return raw is not null && WrapperFrame.TryParse(raw, out frame, out crcOk);
        }
    }
}
