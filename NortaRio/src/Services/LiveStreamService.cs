using System.Collections.Concurrent;
using NortaRio.Bridge;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Logging;

namespace NortaRio.Services;

/// <summary>
/// Keeps lit devices in step with whatever their project has open, on the same
/// connection they're flashed over.
/// </summary>
public static class LiveStreamService
{
    /// <summary>
    /// A frame carrying DMX is sent no sooner than this after the device last had DMX, even when
    /// its outputs change faster.
    /// </summary>
    private static readonly TimeSpan BetweenDmxFrames = TimeSpan.FromMilliseconds(22);
    private static readonly TimeSpan BetweenFrames = TimeSpan.FromMilliseconds(16);      // 60 Hz
    // A device with a change waiting gets its next frame at this quicker rate.
    private static readonly TimeSpan BetweenUrgentFrames = TimeSpan.FromMilliseconds(6);
    /// <summary>
    /// A device with nothing new waiting has its last frame sent again at this interval, which
    /// keeps it well inside LiveTimeout.
    /// </summary>
    private static readonly TimeSpan Heartbeat = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// A device that has gone this long without a frame is dropped and put through the handshake
    /// again by the send loop.
    /// </summary>
    private static readonly TimeSpan LiveTimeout = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// LiveControlEnter is repeated this often for a device that is already live.
    /// </summary>
    private static readonly TimeSpan Reassert = TimeSpan.FromSeconds(2);

    // Frames wait per device, in order, until the send loop takes them.
    private const int MostQueuedFrames = 4;
    /// <summary>
    /// Each entry is one frame as its packets; guarded by _queueGate rather than being concurrent,
    /// because count-check-then-add must be atomic.
    /// </summary>
    private static readonly Dictionary<ulong, List<byte[][]>> _queued = new();
    private static readonly object _queueGate = new();
    // What each device was last sent, so a frame that changes nothing isn't
    // queued again.
    private static readonly ConcurrentDictionary<ulong, byte[]> _lastOutputs = new();
    private static readonly ConcurrentDictionary<ulong, byte[]> _lastSentDmx = new();

    /// <summary>
    /// FirstSlot is the 1-based DMX slot of Values[0]; Values spans min to max slot, with gaps left
    /// at zero.
    /// </summary>
    private sealed record DmxRun(ushort FirstSlot, byte[] Values);
    /// <summary>
    /// The last frame dequeued for each device, resent at the heartbeat when nothing newer is
    /// waiting.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, byte[][]> _held = new();
    // When each device last had a frame sent to it. A device with none yet is
    // sent its first frame straight away.
    private static readonly ConcurrentDictionary<ulong, DateTime> _lastSent = new();
    // When each device was last given anything with DMX in it — that's what
    // the 22 ms floor is judged from.
    private static readonly ConcurrentDictionary<ulong, DateTime> _lastDmx = new();
    // The frame each device was last asked to show.
    private static readonly ConcurrentDictionary<ulong, int> _lastFrame = new();
    /// <summary>
    /// Devices with a handshake in flight; TryAdd here is what stops a second TakeOver starting for
    /// the same device.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, byte> _entering = new();
    // Devices with a change waiting, which are sent at the quicker rate.
    private static readonly ConcurrentDictionary<ulong, byte> _urgent = new();
    // Each device is told again every couple of seconds that it's under live
    // control, so one that lost power and came back is taken over again.
    private static readonly ConcurrentDictionary<ulong, DateTime> _lastEnter = new();
    // Devices that can't be driven live, and why — so a reason printed once
    // doesn't repeat at every frame, and one that's been fixed is forgotten
    // rather than hiding the next problem that looks the same.
    private static readonly ConcurrentDictionary<string, string> _rejections = new();

    /// <summary>
    /// Devices whose LiveControlEnter was acknowledged; guarded by _gate together with _sending.
    /// </summary>
    private static readonly HashSet<ulong> _live = new();
    private static readonly object _gate = new();
    /// <summary>
    /// How long PauseAsync waits for handshakes in flight before handing every device back.
    /// </summary>
    private static readonly TimeSpan TakeOverSettle = TimeSpan.FromSeconds(4);
    private static CancellationTokenSource? _sending;
    /// <summary>
    /// A count, not a flag, so overlapping pauses stay paused until each returned scope is
    /// disposed.
    /// </summary>
    private static int _paused;
    // Numbers each frame per device, so a device can drop a stale one that
    // arrives after a newer one.
    private static readonly ConcurrentDictionary<ulong, int> _sequences = new();
    /// <summary>
    /// Packet header layout: bytes 0-1 sequence (little-endian), 2-3 unused here and left zero, 4
    /// output count, 5-6 first DMX slot (little-endian), 7 DMX value count.
    /// </summary>
    private const int SequenceAt = 0;
    private const int OutputCountAt = 4;
    private const int DmxSlotAt = 5;
    private const int DmxCountAt = 7;
    private const int HeaderSize = 8;
    // A frame with more DMX than fits in one packet leaves as several.
    private const int MaxValuesPerPacket = 192;

    /// <summary>
    /// True once any device has acknowledged live mode, not merely been asked.
    /// </summary>
    public static bool IsStreaming { get { lock (_gate) return _live.Count > 0; } }

    /// <summary>Streams one frame, if that device is being driven and ready for it.</summary>
    public static void SendFrame(IDeviceProgram device, Recording recording, int frame)
    {
        // Checked before anything is queued, so a paused service never starts a handshake or fills
        // a queue.
        if (IsPaused || !CanDrive(device, out var id) || recording == null) return;
        // The frame is still queued while the handshake runs, and goes out once the device joins
        // _live.
        if (!IsLive(id)) TakeOver(id);
        // A frame the device was already sent isn't queued again, unless its DMX was held back
        // and still differs from what was last sent.
        if (_lastFrame.TryGetValue(id, out var was) && was == frame
            && Same(_lastSentDmx.GetValueOrDefault(id), BuildDmxRun(recording, frame)?.Values)) return;
        // Recorded before Queue so Resend can repeat it, even when Queue returns early for an
        // unchanged frame.
        _lastFrame[id] = frame;
        Queue(id, device, recording, frame);
    }

    /// <summary>
    /// Says again what a device was last told to show, for when it has come out of a
    /// mode of its own.
    /// </summary>
    public static void Resend(IDeviceProgram device, Recording recording)
    {
        if (IsPaused || !CanDrive(device, out var id)) return;
        // Nothing is resent until a frame has been asked for since the last stop, which clears
        // _lastFrame.
        if (!_lastFrame.TryGetValue(id, out var frame) || frame < 0) return;
        // alwaysDmx forces the full DMX run into the frame even if it matches what was last sent,
        // since the device may have lost it.
        Queue(id, device, recording, frame, alwaysDmx: true);
    }

    /// <summary>Streams one frame straight away, at the quicker rate.</summary>
    public static void SendNow(IDeviceProgram device, Recording recording, int frame)
    {
        if (IsPaused || !CanDrive(device, out var id)) return;
        if (!IsLive(id)) TakeOver(id);
        _lastFrame[id] = frame;
        Queue(id, device, recording, frame, urgent: true);
    }

    /// <summary>
    /// A negative frame reads as all zeros and always queues, with DMX, regardless of change.
    /// </summary>
    private static void Queue(ulong id, IDeviceProgram device, Recording recording, int frame, bool alwaysDmx = false, bool urgent = false)
    {
        // With no output frames the recording has nothing to send, so DMX alone is not queued
        // either.
        if (recording.Frames.Count == 0) return;
        var outputs = ReadOutputs(device, recording, frame);
        var run = BuildDmxRun(recording, frame);
        // Changed DMX goes out no more often than the DMX floor allows.
        var dmxOutOfSync = run != null && !Same(_lastSentDmx.GetValueOrDefault(id), run.Values)
            && IncludeDmx(id);
        // Any change goes out at the quicker rate.
        var changed = dmxOutOfSync || !Same(_lastOutputs.GetValueOrDefault(id), outputs);
        // Both caches are updated only past this point, so a skipped frame leaves them describing
        // what was actually queued.
        if (!changed && !alwaysDmx && frame >= 0) return;
        _lastOutputs[id] = outputs;
        // Changed DMX held back by the 22 ms floor is left out, and _lastSentDmx keeps its old
        // value so the change is retried next frame.
        var withDmx = run != null && (dmxOutOfSync || alwaysDmx || frame < 0);
        if (withDmx) _lastSentDmx[id] = run!.Values;
        // The sequence is taken per frame, not per packet, so all packets of one frame share it.
        Enqueue(id, BuildChunks(outputs, run, withDmx, NextSequence(id)));
        // Marks the device for the 6 ms rate until its queue drains in the send loop.
        if (urgent || changed) _urgent[id] = 0;
    }

    /// <summary>
    /// Fire-and-forget: the hand-back runs on the thread pool and its result is not observed.
    /// </summary>
    public static void Stop() => _ = StopAsync();

    /// <summary>
    /// Releases the devices' side of the mode for as long as the connection is wanted
    /// elsewhere — opening something, reading its status, installing — and keeps it
    /// released until the returned scope is disposed.
    /// </summary>
    public static async Task<IDisposable> PauseAsync()
    {
        // Incremented first so SendFrame and TakeOver stop adding work while the wait below runs.
        Interlocked.Increment(ref _paused);
        // Devices still being taken over are given a while to finish before
        // every device is handed back.
        var settleBy = DateTime.UtcNow + TakeOverSettle;
        // Polls every 20 ms; after 4 s it stops regardless, and a handshake finishing later hands
        // itself back because IsPaused is then true.
        while (!_entering.IsEmpty && DateTime.UtcNow < settleBy)
            await Task.Delay(20).ConfigureAwait(false);
        await StopAsync().ConfigureAwait(false);
        return new Resume();
    }

    private static bool IsPaused => Volatile.Read(ref _paused) > 0;

    private sealed class Resume : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op, so the count can never drop twice for one
            // scope.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref _paused);
        }
    }

    private static Task StopAsync()
    {
        ulong[] live;
        // _sending is cancelled under _gate so StartSending cannot start a loop between the
        // snapshot and the cancel.
        lock (_gate)
        {
            live = _live.ToArray();
            _live.Clear();
            _sending?.Cancel();
            _sending = null;
        }
        // Per-device caches are cleared so the next frame after a restart is treated as new and
        // carries full DMX; _sequences is kept, so numbering continues.
        lock (_queueGate) _queued.Clear();
        _held.Clear();
        _lastFrame.Clear();
        _urgent.Clear();
        _lastOutputs.Clear();
        _lastSentDmx.Clear();
        // Without a connection the devices cannot be told, so they are only forgotten here.
        if (live.Length == 0 || !BridgeServiceHost.IsConnected) return Task.CompletedTask;
        return Task.Run(() => HandBackAsync(live));
    }

    private static async Task HandBackAsync(IEnumerable<ulong> ids)
    {
        foreach (var id in ids)
        {
            // Devices are released one at a time, each waiting for its acknowledgement; a failure
            // is logged and the rest still go.
            try { await BridgeServiceHost.Instance.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.LiveExit, ReadOnlyMemory<byte>.Empty, id).ConfigureAwait(false); }
            catch (Exception e) { LoggingService.GetLogger().Debug(e, "Couldn't tell {Id} that live control finished", id); }
        }
    }

    private static bool IsLive(ulong id) { lock (_gate) return _live.Contains(id); }

    /// <summary>
    /// The counter is an int that wraps to ushort on the wire: 65536 becomes 0 and 65537 becomes 1.
    /// </summary>
    private static ushort NextSequence(ulong id) => (ushort)_sequences.AddOrUpdate(id, 1, (_, previous) => previous + 1);

    /// <summary>
    /// Moves a device into the mode — the one handshake the mode is made of —
    /// and from then on hands it what this host wants it to be showing.
    /// </summary>
    private static void TakeOver(ulong id)
    {
        // _entering is added last, so a device is only marked in flight when a handshake will
        // actually start.
        if (IsPaused || !BridgeServiceHost.IsConnected || !_entering.TryAdd(id, 0)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await BridgeServiceHost.Instance.SendAbyssPacketAndWaitForAckAsync(AbyssPacketType.EnterRemoteFullControl, ReadOnlyMemory<byte>.Empty, id);
                // A pause that began during the handshake wins: the device is released at once
                // instead of being marked live.
                if (IsPaused) { await HandBackAsync([id]).ConfigureAwait(false); return; }
                _lastEnter[id] = DateTime.UtcNow;
                bool wasNew;
                lock (_gate) wasNew = _live.Add(id);
                if (wasNew) LoggingService.GetLogger().Information("{Id} is now under live control", id);
                StartSending();
            }
            catch (Exception e)
            {
                // On failure the device is left out of _live, so the next SendFrame tries the
                // handshake again.
                lock (_gate) _live.Remove(id);
                LoggingService.GetLogger().Warning(e, "{Id} wouldn't go into live mode", id);
            }
            finally { _entering.TryRemove(id, out _); }
        });
    }

    private static void StartSending()
    {
        CancellationToken token;
        lock (_gate)
        {
            // Only one send loop runs at a time; a cancelled loop's source was already nulled by
            // StopAsync.
            if (_sending != null) return;
            _sending = new CancellationTokenSource();
            token = _sending.Token;
        }
        _ = Task.Run(() => SendLoopAsync(token));
    }

    // Whether enough time has passed since the device last had DMX; if so,
    // the next wait starts from now.
    private static bool IncludeDmx(ulong id)
    {
        var now = DateTime.UtcNow;
        // Only a true result moves the timestamp, so the 22 ms window runs from the last DMX
        // actually allowed.
        if (_lastDmx.TryGetValue(id, out var was) && now - was < BetweenDmxFrames) return false;
        _lastDmx[id] = now;
        return true;
    }

    private static byte[] ReadOutputs(IDeviceProgram device, Recording recording, int frame)
    {
        // Outputs beyond what the hardware has are dropped, and missing ones aren't padded.
        var n = Math.Min(recording.Frames.Count, device.Hardware.Outputs);
        var values = new byte[n];
        for (int i = 0; i < n; i++) values[i] = (byte)Value(recording.Frames[i], frame);
        return values;
    }

    private static bool Same(byte[]? was, byte[]? now)
    {
        // Two nulls count as equal; null against an empty array does not.
        if (was == null || now == null) return was == null && now == null;
        return was.AsSpan().SequenceEqual(now);
    }

    private static void Enqueue(ulong id, byte[][] chunks)
    {
        lock (_queueGate)
        {
            if (!_queued.TryGetValue(id, out var pending)) _queued[id] = pending = [];
            // When four are already waiting the newest simply takes the newest's
            // place.
            if (pending.Count >= MostQueuedFrames) { pending[^1] = chunks; return; }
            pending.Add(chunks);
        }
    }

    private static byte[][]? Dequeue(ulong id)
    {
        lock (_queueGate)
        {
            if (!_queued.TryGetValue(id, out var pending) || pending.Count == 0) return null;
            var next = pending[0];
            pending.RemoveAt(0);
            return next;
        }
    }

    private static bool HasQueued(ulong id) { lock (_queueGate) return _queued.TryGetValue(id, out var p) && p.Count > 0; }

    // A frame, as the packets it leaves in. The run goes into them only once:
    // each one carries how much of the run it holds and where it comes back
    // out, and only the first carries the outputs — which are only a few
    // bytes, so there's nothing to split, and every one of them being
    // numbered is what lets a device tell the frame is whole.
    private static byte[][] BuildChunks(byte[] outputs, DmxRun? run, bool includeDmx, ushort sequence)
    {
        // Even with no DMX the loop below runs once, so every frame leaves as at least one packet
        // holding the outputs.
        var dmx = includeDmx ? run : null;
        var dmxAll = dmx?.Values.Length ?? 0;
        var chunks = new List<byte[]>();
        var offset = 0;
        do
        {
            var withOutputs = chunks.Count == 0 ? outputs.Length : 0;
            // Outputs share the 192-value budget of the first packet only; with 10 outputs and 400
            // DMX values, packets carry 182, 192 and 26.
            var room = MaxValuesPerPacket - withOutputs;
            var n = Math.Min(room, dmxAll - offset);
            var packet = new byte[HeaderSize + withOutputs + n];
            packet[SequenceAt] = (byte)(sequence & 0xFF);
            packet[SequenceAt + 1] = (byte)(sequence >> 8);
            // The count is one byte, so more than 255 outputs would not be described correctly.
            packet[OutputCountAt] = (byte)withOutputs;
            if (withOutputs > 0) outputs.CopyTo(packet, HeaderSize);
            if (n > 0)
            {
                // Each later packet says where its values start; FirstSlot 10 with 182 values sent
                // puts the next at slot 192.
                var slot = (ushort)(dmx!.FirstSlot + offset);
                packet[DmxSlotAt] = (byte)(slot & 0xFF);
                packet[DmxSlotAt + 1] = (byte)(slot >> 8);
                packet[DmxCountAt] = (byte)n;
                Array.Copy(dmx.Values, offset, packet, HeaderSize + withOutputs, n);
            }
            chunks.Add(packet);
            offset += n;
        }
        while (offset < dmxAll);
        return chunks.ToArray();
    }

    // The channels the recording knows, that the document says are DMX,
    // starting where the channels being sent actually are: a device that
    // lined its channels up with where this one lines up now is only in sync
    // if these arrive where the document puts them.
    private static DmxRun? BuildDmxRun(Recording recording, int frame)
    {
        if (recording.DynamicOutputInfo.Count == 0) return null;
        // Only slots 1-512 take part; anything else is ignored both for the span and the values.
        var in_run = recording.DynamicOutputInfo.Select(o => o.Slot)
            .Where(s => s is >= 1 and <= 512).ToList();
        if (in_run.Count == 0) return null;
        var first = in_run.Min();
        var values = new byte[in_run.Max() - first + 1];
        // Stops at whichever list is shorter, so info entries without frames leave their slots at
        // zero.
        for (int i = 0; i < recording.DynamicOutputInfo.Count && i < recording.DynamicFrames.Count; i++)
        {
            var slot = recording.DynamicOutputInfo[i].Slot;
            if (slot is < 1 or > 512) continue;
            values[slot - first] = (byte)Value(recording.DynamicFrames[i], frame);
        }
        return new DmxRun((ushort)first, values);
    }

    private static int Value(IList<int> frames, int frame)
        => frame < 0 || frame >= frames.Count ? 0 : Math.Clamp(frames[frame], 0, 255);

    private static async Task SendLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A lost connection ends streaming entirely rather than waiting for it to come back.
            if (!BridgeServiceHost.IsConnected) { Stop(); return; }
            bool sentSomething = false;
            foreach (var id in Live())
            {
                // A device that hasn't been sent anything for a while goes
                // through the handshake again rather than just being sent frames.
                if (TimedOut(id)) { lock (_gate) _live.Remove(id); _lastSent.TryRemove(id, out _); TakeOver(id); continue; }
                // Runs alongside sending; TakeOver ignores the call while a handshake for this
                // device is already in flight.
                if (!_lastEnter.TryGetValue(id, out var entered) || DateTime.UtcNow - entered >= Reassert) TakeOver(id);
                var idle = _lastSent.TryGetValue(id, out var sent) ? DateTime.UtcNow - sent : TimeSpan.MaxValue;
                // A waiting frame goes once its slot opens; otherwise what was
                // last sent is sent again at the heartbeat.
                var due = _urgent.ContainsKey(id) ? BetweenUrgentFrames : BetweenFrames;
                byte[][]? chunks;
                // Dequeue runs only once the device's slot is open, so queued frames wait and are
                // not dropped early.
                if (idle >= due && (chunks = Dequeue(id)) != null)
                {
                    // The quicker rate lasts only while frames are still queued.
                    if (!HasQueued(id)) _urgent.TryRemove(id, out _);
                    _held[id] = chunks!;
                }
                else if (!(idle >= Heartbeat && _held.TryGetValue(id, out chunks))) continue;
                sentSomething = true;
                // Only a cancellation ends the loop here.
                if (!await SendChunksAsync(id, chunks!, cancellationToken).ConfigureAwait(false)) return;
                _lastSent[id] = DateTime.UtcNow;
            }
            // Sleeps only when a whole pass sent nothing, so the loop doesn't spin at full speed
            // while idle.
            if (!sentSomething) await Task.Delay(5, cancellationToken).ConfigureAwait(false);
        }
    }

    private static ulong[] Live() { lock (_gate) return _live.ToArray(); }

    private static bool TimedOut(ulong id)
        => _lastSent.TryGetValue(id, out var last) && DateTime.UtcNow - last >= LiveTimeout;

    // Frames go out without waiting for an acknowledgement.
    private static async Task<bool> SendChunksAsync(ulong id, byte[][] chunks, CancellationToken cancellationToken)
    {
        foreach (var payload in chunks)
        {
            try
            {
                // Each packet is addressed to the device with this host's sender id.
                var packet = AbyssPacket.CreateCompact(AbyssPacketType.LiveFrame, payload, BridgeServiceHost.Instance.SenderId, id);
                await BridgeServiceHost.Instance.SendAbyssPacketQuietlyAsync(packet, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception e)
            {
                // The frame still counts as sent, and a later frame or heartbeat carries the
                // device on.
                LoggingService.GetLogger().Debug(e, "A live frame didn't make it to {Id}", id);
                // The rest of the frame isn't sent after a failure.
                return true;
            }
        }
        return true;
    }

    /// <summary>
    /// Whether this device can be driven live right now, explaining itself
    /// when it can't — because "nothing happened" is unanswerable on its own.
    /// </summary>
    private static bool CanDrive(IDeviceProgram device, out ulong id)
    {
        id = 0;
        if (device.Hardware is not IAbyssBusDevice bus || !bus.SupportsLiveControl) return false;
        var busId = device.Hardware.DeviceId;
        // The project's hardware carries its device's id only after it has been
        // flashed or brought in from one — a fixture that's never been
        // programmed has a blank one.
        if (!ulong.TryParse(busId, out id) || id == 0) return Reject(busId, "it isn't bound to anything on the bus yet");
        // Presence is checked by the string id, before any firmware is compared.
        if (!BusPresenceService.IsPresent(busId)) return Reject(busId, "it hasn't been heard from on the bus");
        // What the device reports on the bus goes before what the project knows.
        int firmware = BusPresenceService.FirmwareVersion(busId) ?? ((IAbyssDevice)bus).CurrentFirmwareVersion;
        if (firmware < bus.MinimumLiveControlFirmware)
            return Reject(busId, $"it is on firmware {firmware} and live control needs {bus.MinimumLiveControlFirmware}");
        // Clearing on success means the same reason is logged again if the device later stops
        // qualifying.
        _rejections.TryRemove(busId, out _);
        return true;
    }

    private static bool Reject(string deviceId, string reason)
    {
        var id = deviceId ?? string.Empty;
        // Logs only when a device's reason changes, so a fixture that stays unusable is reported
        // once, not every frame.
        if (_rejections.TryGetValue(id, out var last) && last == reason) return false;
        _rejections[id] = reason;
        LoggingService.GetLogger().Information("Not driving {Id} live because {Reason}", id, reason);
        return false;
    }
}
