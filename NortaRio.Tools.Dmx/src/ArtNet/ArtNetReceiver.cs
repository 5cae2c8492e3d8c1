using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace NortaRio.Tools.Dmx.ArtNet;

/// <summary>
/// Holds the last DMX frame seen per universe. Software outputs re-send their whole
/// universe every frame, hardware ones only send what changed — either way, "the
/// last value that arrived" is the state worth having.
/// </summary>
public sealed class ArtNetReceiver(string shortName, string longName) : IDisposable
{
    private readonly ConcurrentDictionary<int, Universe> _universes = new();
    private readonly string _shortName = shortName;
    private readonly string _longName = longName;
    private UdpClient? _client;
    private CancellationTokenSource? _stop;
    private long _packets;

    public bool IsListening => _client is not null;
    public int AdvertisedUniverse { get; set; }
    public long PacketCount => Interlocked.Read(ref _packets);
    public IPAddress? LastSource { get; private set; }

    /// <summary>Universes that have actually been heard from — not the others, zero-filled.</summary>
    public IReadOnlyCollection<int> UniversesHeard => _universes.Keys.OrderBy(u => u).ToList();

    public void Start()
    {
        // Calling Start again while listening does nothing. The existing socket and state are
        // kept.
        if (_client is not null) return;

        var client = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            // Consoles broadcast to the subnet's directed broadcast address even when told a unicast
            // target, and a bound socket only hears ones aimed at its own address or 255.255.255.255.
            // The replies still come back unicast, so nothing has to change there.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // The bind happens before any state is reset, so a failed bind leaves the previous
            // counters and universes untouched.
            client.Client.Bind(new IPEndPoint(IPAddress.Any, ArtNetProtocol.Port));
            client.EnableBroadcast = true;
        }
        catch
        {
            // Only the half-built client is disposed. _client stays null, so Start can be retried.
            client.Dispose();
            throw;
        }

        _universes.Clear();
        Interlocked.Exchange(ref _packets, 0);
        LastSource = null;
        _client = client;
        _stop = new CancellationTokenSource();
        // The loop gets the client and token as arguments. After Stop nulls the fields, the
        // running loop still ends through its own references.
        _ = Task.Run(() => ReceiveLoop(client, _stop.Token));
    }

    public void Stop()
    {
        _stop?.Cancel();
        _client?.Dispose();
        _client = null;
        _stop = null;
    }

    /// <summary>Copies a universe's last-known values into the buffer; false if nothing has heard it yet.</summary>
    public bool TryRead(int universe, Span<byte> into)
    {
        if (!_universes.TryGetValue(universe, out var state)) return false;
        // The lock pairs with the copy in Handle, so a reader never sees a frame that is half old
        // and half new.
        lock (state)
            state.Values.AsSpan(..Math.Min(into.Length, state.Values.Length)).CopyTo(into);
        return true;
    }

    public TimeSpan? SinceHeard(int universe) =>
        _universes.TryGetValue(universe, out var state)
            ? TimeSpan.FromTicks(Math.Max(0, DateTime.UtcNow.Ticks - Interlocked.Read(ref state.LastTicks)))
            : null;

    private async Task ReceiveLoop(UdpClient client, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try { result = await client.ReceiveAsync(token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }

            try { Handle(client, result); }
            catch (Exception) { /* one malformed packet is not the receiver dying */ }
        }
    }

    private void Handle(UdpClient client, UdpReceiveResult result)
    {
        var packet = result.Buffer.AsSpan();
        if (ArtNetProtocol.TryParseDmx(packet, out var universe, out var data))
        {
            var state = _universes.GetOrAdd(universe, _ => new Universe());
            // A short frame overwrites only its leading slots. Slots after it keep the values from
            // earlier frames.
            lock (state) data.CopyTo(state.Values);
            Interlocked.Exchange(ref state.LastTicks, DateTime.UtcNow.Ticks);
            Interlocked.Increment(ref _packets);
            LastSource = result.RemoteEndPoint.Address;
        }
        else if (ArtNetProtocol.IsPoll(packet))
        {
            var reply = ArtNetProtocol.BuildPollReply(
                LocalAddressFacing(result.RemoteEndPoint.Address), AdvertisedUniverse,
                _shortName, _longName,
                $"#0001 [{PacketCount % 10000:0000}] Listening on {ArtNetProtocol.Describe(AdvertisedUniverse)}");

            // The reply goes to the console's address on port 6454, not to its source port.
            client.Send(reply, reply.Length, new IPEndPoint(result.RemoteEndPoint.Address, ArtNetProtocol.Port));
        }
    }

    /// <summary>The address a console would have reached us at, since we never asked its for one.</summary>
    private static IPAddress LocalAddressFacing(IPAddress remote)
    {
        try
        {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends nothing. It only makes the OS pick the route, which
            // shows the local address facing the console.
            probe.Connect(remote, ArtNetProtocol.Port);
            return (probe.LocalEndPoint as IPEndPoint)?.Address ?? IPAddress.Loopback;
        }
        catch (SocketException) { return IPAddress.Loopback; }
    }

    /// <summary>
    /// Dispose is the same as Stop, so it can be called more than once.
    /// </summary>
    public void Dispose() => Stop();

    private sealed class Universe
    {
        /// <summary>
        /// Always 512 slots, so any valid ArtDmx payload fits without resizing.
        /// </summary>
        public readonly byte[] Values = new byte[512];
        public long LastTicks;
    }
}
