using NortaRio.Midi.Pads;
using NortaRio.Midi.Ports;
using Serilog;

namespace NortaRio.Midi;

/// <summary>
/// Talks to one <see cref="MidiPad"/> over one <see cref="IMidiPort"/>, once <see cref="Start"/> is called.
/// </summary>
/// <remarks>
/// Lights are sent as they change, and all of them again every so often.
/// </remarks>
public sealed class MidiPadConnection : IDisposable
{
    /// <summary>
    /// How long to wait after a pad is pressed to send its light <i>again</i>.
    /// </summary>
    /// <remarks>
    /// Pressing a pad can make the controller change its light by itself, so the light it ought to have is sent again shortly after.
    /// </remarks>
    private static readonly TimeSpan AfterPress = TimeSpan.FromMilliseconds(60);

    /// <summary>
    /// How often to light every control again, whether changed or not.
    /// </summary>
    /// <remarks>
    /// Anything else sharing the port can overwrite the lights, and lights are otherwise only sent when they change,
    /// so everything is sent again this often to win them back.
    /// </remarks>
    private static readonly TimeSpan Refresh = TimeSpan.FromSeconds(2);

    private readonly IMidiPort _port;
    private readonly ILogger? _logger;
    private readonly object _gate = new();

    /// <summary>What the lights ought to be, as of the last <see cref="Show"/>.</summary>
    private Dictionary<MidiPadControl, PadLight> _wanted = [];

    /// <summary>What the controller was last told to show.</summary>
    private readonly Dictionary<MidiPadControl, PadLight> _shown = [];

    /// <summary>
    /// The controls whose lights may no longer be what was last sent, so are sent again.
    /// </summary>
    private readonly HashSet<MidiPadControl> _unsure = [];

    /// <summary>Set when every light should be sent again.</summary>
    private bool _unsureOfAll;

    /// <summary>Wakes the sender, so a change goes out without waiting for the next beat of the timer.</summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>
    /// Cancelled only by Dispose; it ends the send loop and drops any press re-send still waiting
    /// on its delay.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task? _sender;
    private int _disposed;

    public MidiPadConnection(MidiPad pad, IMidiPort port, ILogger? logger = null)
    {
        Pad = pad;
        _port = port;
        _logger = logger;

        _port.Received += OnReceived;
        _port.Failed += OnFailed;
    }

    /// <summary>The pad being talked to.</summary>
    public MidiPad Pad { get; }

    /// <summary>The port being talked over.</summary>
    public string PortName => _port.Name;

    /// <summary>Sets the pad going - says hello, then lights whatever it's told to light.</summary>
    /// <remarks>
    /// Nothing happens until this is called, which lets whoever found the controller set up whatever it found <i>before</i> any of it arrives.
    /// </remarks>
    public void Start()
    {
        // The greeting goes out before any lights
        foreach (var greeting in Pad.Greeting())
            Send(greeting);

        _sender = Task.Run(SendLoopAsync);
    }

    /// <summary>Tells the pad which of its lights should be on, and what colour each one should be.</summary>
    /// <remarks>
    /// Any control not in <paramref name="lights"/> is turned off.
    /// </remarks>
    public void Show(IReadOnlyDictionary<MidiPadControl, PadLight> lights)
    {
        // The caller's dictionary is copied, so later changes to it never reach the sender unseen;
        // SendChanges takes the reference under the same lock.
        lock (_gate)
            _wanted = new Dictionary<MidiPadControl, PadLight>(lights);

        Wake();
    }

    private void Wake()
    {
        // The semaphore's maximum is one, so many wakes before the sender runs collapse into a
        // single pass.
        if (_wake.CurrentCount == 0)
        {
            try
            {
                _wake.Release();
            }
            catch (SemaphoreFullException)
            {
                // It's already being woken up
            }
        }
    }

    /// <summary>Sends the latest lights, and sends them all again every so often even if nothing has changed.</summary>
    private async Task SendLoopAsync()
    {
        try
        {
            var lastRefresh = DateTime.UtcNow;

            while (!_stop.IsCancellationRequested)
            {
                // Goes out as soon as anything changes, and everything goes out again once every Refresh
                await _wake.WaitAsync(Refresh, _stop.Token).ConfigureAwait(false);

                // Reached both on a wake and on the timeout; the clock decides whether this pass
                // is a full refresh, so frequent wakes don't postpone it past Refresh.
                if (DateTime.UtcNow - lastRefresh >= Refresh)
                {
                    lastRefresh = DateTime.UtcNow;

                    lock (_gate)
                        _unsureOfAll = true;
                }

                SendChanges();
            }
        }
        catch (OperationCanceledException)
        {
            // Being stopped.
        }
        catch (Exception ex)
        {
            OnFailed(ex);
        }
    }

    /// <remarks>
    /// Only the controls whose light differs from what was last sent are sent.
    /// </remarks>
    internal void SendChanges()
    {
        Dictionary<MidiPadControl, PadLight> wanted;

        lock (_gate)
        {
            wanted = _wanted;

            // Forgetting what was shown makes the comparison below treat those controls as
            // changed, so their lights go out again.
            if (_unsureOfAll)
                _shown.Clear();
            else
                foreach (var control in _unsure)
                    _shown.Remove(control);

            _unsure.Clear();

            _unsureOfAll = false;
        }

        var changes = new List<(MidiPadControl Control, PadLight Light)>();

        // Only the pad's own controls are sent, so entries in the wanted lights for other controls
        // are ignored.
        foreach (var control in Pad.Controls)
        {
            var light = wanted.GetValueOrDefault(control, PadLight.Off);

            // _shown is only touched on the sender's thread and in the lock above, so it isn't
            // locked here.
            if (_shown.TryGetValue(control, out var shown) && shown == light)
                continue;

            changes.Add((control, light));
            _shown[control] = light;
        }

        if (changes.Count == 0)
            return;

        // Changes go to the pad together, letting it pack several lights into fewer messages.
        foreach (var message in Pad.Light(changes))
            Send(message);
    }

    private void Send(byte[] message)
    {
        try
        {
            _port.Send(message);
        }
        catch (Exception ex)
        {
            OnFailed(ex);
        }
    }

    /// <remarks>
    /// Passes on what the controller sends - system exclusive messages as the pad translates them - and has the light of a
    /// pressed control sent again.
    /// </remarks>
    private void OnReceived(byte[] bytes)
    {
        if (bytes.Length == 0)
            return;

        // A system exclusive message starts with 0xF0 and is passed on only as the pad translates
        // it, possibly as none or several messages.
        if (bytes[0] == 0xF0)
        {
            foreach (var translated in Pad.Translate(bytes))
                Received?.Invoke(translated);

            return;
        }

        if (!MidiMessage.TryRead(bytes, out var message))
            return;

        // Anything other than a control change on one of the pad's controls may have changed its light
        if (message.Kind is not MidiMessageKind.ControlChange)
            if (Pad.Find(message.Address) is { } control)
                SendAgainAfterPress(control);

        Received?.Invoke(message);
    }

    /// <summary>Tells a control's light again shortly after the pad reported it having been pressed.</summary>
    private void SendAgainAfterPress(MidiPadControl control)
    {
        // The delay is cancelled on Dispose, and the continuation then returns before touching
        // state.
        Task.Delay(AfterPress, _stop.Token).ContinueWith(t =>
        {
            if (t.IsCanceled)
                return;

            lock (_gate)
                _unsure.Add(control);

            Wake();
        }, TaskScheduler.Default);
    }

    private void OnFailed(Exception ex)
    {
        // Disposing closes the port, which makes the reader throw - which isn't being lost, only leaving
        if (Volatile.Read(ref _disposed) != 0)
            return;

        _logger?.Information(ex, "Lost the {Pad} on {Port}", Pad.Name, PortName);

        Lost?.Invoke(ex);
    }

    public void Dispose()
    {
        // Only the first Dispose does anything; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _stop.Cancel();

        try
        {
            // The sender is given at most a second to finish, so a stuck port can't hang Dispose
            // indefinitely.
            _sender?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
            // Being stopped anyway
        }

        // Darkens the pad - a port which is already gone throws
        try
        {
            foreach (var message in Pad.Darken())
                _port.Send(message);
        }
        catch (Exception)
        {
            // There's nothing of it to light any more
        }

        // Unhooked before the port is disposed, so a failure raised while closing can't call back
        // into a connection that's gone.
        _port.Received -= OnReceived;
        _port.Failed -= OnFailed;
        _port.Dispose();
    }

    public event Action<MidiMessage>? Received;

    /// <summary>Invoked when the port goes bad - the controller stops being there, say.</summary>
    public event Action<Exception>? Lost;
}
