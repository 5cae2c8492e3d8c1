using NortaRio.Midi.Pads;
using NortaRio.Midi.Ports;
using Serilog;

namespace NortaRio.Midi;

/// <summary>
/// Watches for controllers being plugged and unplugged, and connects to the first of the given <see cref="MidiPad"/>s to turn up.
/// </summary>
/// <remarks>
/// The ports are listed every <see cref="LookEvery"/>, so a controller which comes or goes is noticed within that.
/// </remarks>
public sealed class MidiPadWatcher : IDisposable
{
    private static readonly TimeSpan LookEvery = TimeSpan.FromSeconds(2);

    private readonly IMidiBackend _backend;
    private readonly IReadOnlyList<MidiPad> _pads;
    private readonly ILogger? _logger;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// The ports which couldn't be opened - left alone until they're unplugged, so a failing port isn't tried over and over.
    /// </summary>
    private readonly HashSet<string> _refused = [];

    /// <summary>Suppresses whining when listing the ports keeps failing.</summary>
    private bool _complainedAboutListing;

    public MidiPadWatcher(IMidiBackend backend, IReadOnlyList<MidiPad> pads, ILogger? logger = null)
    {
        _backend = backend;
        _pads = pads;
        _logger = logger;
    }

    /// <summary>The pad which is connected, if any.</summary>
    public MidiPadConnection? Connection { get; private set; }

    public event Action<MidiPadConnection>? Connected;
    public event Action<MidiPadConnection>? Disconnected;

    /// <summary>Starts watching - everything after this is done on no particular thread.</summary>
    public void Start()
    {
        Task.Run(WatchAsync);
    }

    private async Task WatchAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            Look();

            try
            {
                await Task.Delay(LookEvery, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Looks at which ports are plugged in, and reacts to the difference.</summary>
    /// <remarks>
    /// Each of the given <see cref="MidiPad"/>s is matched to a port by the port's name.
    /// </remarks>
    internal void Look()
    {
        IReadOnlyList<string> inputs;

        try
        {
            inputs = _backend.Inputs();
            _complainedAboutListing = false;
        }
        catch (Exception ex)
        {
            // Only complains once until listing works again
            if (!_complainedAboutListing)
                _logger?.Warning(ex, "Couldn't list the MIDI ports");

            _complainedAboutListing = true;

            return;
        }

        if (Connection is { } connected)
        {
            // While connected, the other ports aren't looked at, so only one pad is connected at a
            // time.
            if (!inputs.Contains(connected.PortName))
                Drop(connected);

            return;
        }

        _refused.IntersectWith(inputs); // Let go of ports which have been unplugged, so replugging one is looked at again

        foreach (var input in inputs)
        {
            // The first pad in the given order which claims the port wins, so the order of the
            // pads sets their priority.
            var pad = _pads.FirstOrDefault(p => p.IsPort(input));

            if (pad is null || _refused.Contains(input))
                continue;

            // Stops at the first port that opens; a refused one lets the next matching port be
            // tried in the same look.
            if (TryOpen(pad, input))
                return;
        }
    }

    private bool TryOpen(MidiPad pad, string input)
    {
        try
        {
            var outputs = _backend.Outputs();

            // Usually the same port name each way, but some controllers aren't named identically in each direction
            var output = outputs.Contains(input) ? input : outputs.FirstOrDefault(pad.IsPort);

            var connection = new MidiPadConnection(pad, _backend.Open(input, output), _logger);

            // Drop checks the connection is still current, so a late Lost after another Drop or
            // Dispose does nothing.
            connection.Lost += _ => Drop(connection);

            // Set before Connected is raised, so handlers already see it as the connection.
            lock (_gate)
                Connection = connection;

            _logger?.Information("Connected to the {Pad} on {Port}", pad.Name, input);

            Connected?.Invoke(connection);

            // Started last, so whoever handles Connected is ready for it
            connection.Start();

            return true;
        }
        catch (Exception ex)
        {
            _refused.Add(input);
            _logger?.Warning(ex, "Couldn't open the {Pad} on {Port}", pad.Name, input);

            return false;
        }
    }

    private void Drop(MidiPadConnection connection)
    {
        lock (_gate)
        {
            // Lost may fire from the reader while Look or Dispose has already dropped it; only the
            // first to get here announces it.
            if (Connection != connection)
                return;

            Connection = null;
        }

        _logger?.Information("The {Pad} on {Port} went away", connection.Pad.Name, connection.PortName);

        Disconnected?.Invoke(connection);

        // Disposed elsewhere, as this may be running on the port's own reader thread
        Task.Run(connection.Dispose);
    }

    public void Dispose()
    {
        // Stops the look loop, but a Look already under way may still finish opening a connection.
        _stop.Cancel();

        MidiPadConnection? connection;

        lock (_gate)
        {
            connection = Connection;
            Connection = null;
        }

        connection?.Dispose();
    }
}
