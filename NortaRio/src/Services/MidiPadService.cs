using System;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Logging;
using NortaRio.Midi;
using NortaRio.Midi.Pads;
using NortaRio.Midi.Ports;
using NortaRio.Models;
using Avalonia.Threading;

namespace NortaRio.Services;

/// <summary>
/// Keeps a connected MIDI pad in step with the program: its notes and faders go to
/// <see cref="LiveRecordingService"/>, and its buttons are lit from the program's output values.
/// Whatever lights the pad is re-derived whenever anything it depends on changes.
/// </summary>
public static class MidiPadService
{
    private static MidiPadWatcher? _watcher;
    private static MidiPadConnection? _connection;

    private static AbyssProgram? _program;
    private static bool _started;
    private static bool _isPlaying;

    /// <summary>
    /// Values the timeline shows right now, which is what the pad mirrors: a button sits
    /// at its channel's level on the frame the timeline has reached. Setting <see cref="Program"/> clears it.
    /// </summary>
    private static readonly Dictionary<OutputInfo, int> Values = new();

    /// <summary>Which frame each device has been put at, kept so it can be shown again.</summary>
    private static readonly Dictionary<IDeviceProgram, int> CursorFrames = new();

    /// <summary>
    /// Last reported position of each fader on the pad.
    /// </summary>
    private static readonly Dictionary<MidiAddress, int> Faders = new();

    /// <summary>
    /// Replaced whole on every change rather than changed in place; Flush compares against it to
    /// skip sending identical frames.
    /// </summary>
    private static Dictionary<MidiPadControl, PadLight> _lights = new();
    /// <summary>
    /// True from Invalidate until the posted Flush runs; every call in between is folded into that
    /// one flush.
    /// </summary>
    private static bool _flushQueued;

    // Lights for the transport buttons.
    private static readonly PadLight Playing = new(64, 224, 112, true, false);
    private static readonly PadLight Recording = new(255, 48, 48, true, true);
    private static readonly PadLight RecordReady = new(255, 48, 48, true, false);

    /// <summary>The pad that's plugged in, or null.</summary>
    public static MidiPad? Connected => _connection?.Pad;
    
    /// <summary>What the settings window should be showing - defaults to the first known pad when nothing's connected yet.</summary>
    public static MidiPad Shown => _connection?.Pad ?? MidiPads.All[0];

    public static event Action? ConnectionChanged;
    public static event Action? Updated;
    
    /// <summary>
    /// While this is set a note or fader goes to it first.
    ///
    /// It returns whether it took the message; only when it didn't does the message go on
    /// to the recorders.
    /// </summary>
    public static Func<MidiAddress, bool>? Learn { get; set; }

    #region Lifecycle

    /// <summary>Starts watching for a pad being plugged in. Idempotent.</summary>
    public static void Start()
    {
        if (_started)
            return;
        _started = true;

        // The playing flag is kept here so the play/pause button can toggle and be lit without
        // asking the timeline.
        PubSubService.Subscribe<bool>(PubSubService.PLAYING_CHANGED, playing =>
        {
            _isPlaying = playing;
            Invalidate();
        });

        PubSubService.Subscribe<string>(PubSubService.RERENDER_DEVICE, _ => Invalidate());

        // Recording starting/stopping and bindings changing all change what the pad shows.
        LiveRecordingService.Changed += Invalidate;

        RecordingPadService.Register(new MidiControlProvider());
        // A fader bound anew sets its outputs to where it stands.
        RecordingPadService.BindingsChanged += ApplyFaderPositions;
        
        // A different recording: the faders' positions are applied to it again, through the
        // bindings changing. Fader outputs can come from the selected recording's dynamic
        // outputs, so a new selection can bind the faders to other channels.
        SharedTimelineState.SelectedRecordingChanged += (_, _) => RecordingPadService.RaiseBindingsChanged();

        // On a computer with no MIDI backend the pad is never watched, but the subscriptions above
        // still keep the settings view lit.
        var backend = MidiBackends.ForThisComputer();
        if (backend == null)
            return;

        _watcher = new MidiPadWatcher(backend, MidiPads.All, LoggingService.GetLogger());
        _watcher.Connected += connection =>
        {
            // Messages arrive off the UI thread; every handler runs on the UI thread so the static
            // state here has only one writer.
            connection.Received += message => Dispatcher.UIThread.Post(() => OnMessage(connection, message));
            Dispatcher.UIThread.Post(() => OnConnected(connection));
        };
        _watcher.Disconnected += connection => Dispatcher.UIThread.Post(() => OnDisconnected(connection));
        _watcher.Start();
    }

    public static void Stop()
    {
        // Subscriptions made in Start stay, and _started stays true, so Start can't bring the
        // watcher back.
        _watcher?.Dispose();
        _watcher = null;
        _connection = null;
    }
    #endregion

    #region The device

    /// <summary>
    /// The program the pad lights along with.
    ///
    /// Values and frames recorded against the last one are thrown away when it changes.
    /// </summary>
    public static AbyssProgram? Program
    {
        get => _program;
        set
        {
            _program = value;
            Values.Clear();
            CursorFrames.Clear();
            // Apply each fader's position to the new program's channels.
            ApplyFaderPositions();
        }
    }

    private static void ApplyFaderPositions()
    {
        foreach (var (address, position) in Faders)
            PlayFader(address, position);
        Invalidate();
    }
    #endregion

    #region Connection

    private static void OnConnected(MidiPadConnection connection)
    {
        // Only the watcher's current connection counts.
        if (_watcher?.Connection != connection)
            return;

        _connection = connection;

        // Straight onto it rather than waiting for a queued flush.
        _lights = Compute();
        connection.Show(_lights);

        ConnectionChanged?.Invoke();
        Updated?.Invoke();
    }

    private static void OnDisconnected(MidiPadConnection connection)
    {
        if (_connection != connection)
            return;

        _connection = null;

        // Fader positions belonged to the pad that's gone.
        Faders.Clear();

        // Held notes go with the pad, so anything it was still pressing is let go.
        LiveRecordingService.ReleaseMidi();

        ConnectionChanged?.Invoke();
        Invalidate();
    }
    #endregion

    #region Input from the pad

    /// <summary>Handles a message from the connected pad.</summary>
    private static void OnMessage(MidiPadConnection from, MidiMessage message)
    {
        // Messages from a replaced or disconnected pad may still be queued.
        if (from != _connection)
            return;
        
        var address = message.Address;

        switch (message.Kind)
        {
            // Pressing. A control with an action acts on the program instead of recording.
            // Otherwise learning gets the first look, then the recorders.
            case MidiMessageKind.NoteOn when from.Pad.Find(address) is { Action: not MidiPadAction.None } control:
                Do(control.Action);
                break;

            // Reached only for controls without a transport action, so learning can never claim a
            // transport button.
            case MidiMessageKind.NoteOn when Learn?.Invoke(address) == true:
                break;

            case MidiMessageKind.NoteOn:
                LiveRecordingService.MidiDown(address, _program);
                break;

            // Releases go to the recorders even while learning, so a note pressed before learning
            // began can still be let go.
            case MidiMessageKind.NoteOff:
                LiveRecordingService.MidiUp(address);
                break;

            case MidiMessageKind.ControlChange:
                // Stored even when learning takes the message, so the position is applied once the
                // fader is bound.
                Faders[address] = message.Value;
                if (Learn?.Invoke(address) != true)
                    PlayFader(address, message.Value);
                Updated?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Carries out a transport action of the pad.
    /// </summary>
    private static void Do(MidiPadAction action)
    {
        switch (action)
        {
            case MidiPadAction.GoToStart:
                // The flag passed with time zero is the one the timeline uses for a cursor move
                // the user made.
                SharedTimelineState.SetCursorTime(0L, true);
                break;
            
            case MidiPadAction.Play:
                // Toggle rather than two buttons.
                PubSubService.Publish(_isPlaying
                    ? PubSubService.PAUSE_PLAYING
                    : PubSubService.START_PLAYING);
                break;

            case MidiPadAction.Record:
                PubSubService.Publish(PubSubService.TOGGLE_RECORDING);
                break;
        }
    }

    /// <summary>
    /// Sets the level of every fader output bound to the given address.
    /// </summary>
    private static void PlayFader(MidiAddress address, int position)
    {
        // 0–127 on the wire, 0–255 to a program. Rounded rather than truncated so the two
        // ends of the fader are reachable.
        var level = (Math.Clamp(position, 0, 127) * 255 + 63) / 127;

        // Only the channels this fader is bound to.
        foreach (var output in OutputsOn(address))
            if (output.DisplayType == OutputType.Analog)
                LiveRecordingService.SetLevel(output, level);
    }
    #endregion

    #region Output to the pad

    /// <summary>
    /// Puts a device's values at the given frame of a recording in front of the pad.
    /// </summary>
    public static void ShowFrame(IDeviceProgram device, Recording recording, int frame)
    {
        CursorFrames[device] = frame;

        var changed = false;

        for (var i = 0; i < device.OutputInfo.Count; i++)
        {
            // A device can have more outputs than the recording has channels; the extra ones show
            // as 0.
            var frames = i < recording.Frames.Count ? recording.Frames[i] : null;
            // A frame outside the recording shows as 0 rather than throwing.
            var value = frames != null && frame >= 0 && frame < frames.Count
                ? Math.Clamp(frames[frame], 0, 255)
                : 0;

            var output = device.OutputInfo[i];
            if (!Values.TryGetValue(output, out var current) || current != value)
            {
                Values[output] = value;
                changed = true;
            }
        }

        if (changed)
            Invalidate();
    }

    /// <summary>
    /// Shows a device again at the frame it was last put at, for when a recording's contents
    /// have changed without the frame moving.
    /// </summary>
    public static void Resend(IDeviceProgram device, Recording recording)
    {
        // A device never shown has no frame to go back to, and only the lights are recomputed.
        if (CursorFrames.TryGetValue(device, out var frame))
            ShowFrame(device, recording, frame);

        Invalidate();
    }

    /// <summary>
    /// Recomputes what the pad should be showing and puts it there if that changed.
    ///
    /// Coalesced: several changes at once lead to a single update.
    /// </summary>
    public static void Invalidate()
    {
        if (_flushQueued)
            return;

        _flushQueued = true;
        Dispatcher.UIThread.Post(Flush);
    }

    private static void Flush()
    {
        // Cleared first, so a change made while computing queues another flush rather than being
        // lost.
        _flushQueued = false;

        var lights = Compute();

        // Nothing changed on the pad: nothing to send.
        if (lights.Count == _lights.Count && lights.All(l => _lights.TryGetValue(l.Key, out var old) && old == l.Value))
            return;

        _lights = lights;

        _connection?.Show(lights);
        Updated?.Invoke();
    }

    /// <summary>
    /// What the pad should be showing: transport buttons show the transport's state, other
    /// buttons the outputs bound to them.
    /// </summary>
    private static Dictionary<MidiPadControl, PadLight> Compute()
    {
        var recording = LiveRecordingService.IsRecording;
        var bound = Bound();

        var lights = new Dictionary<MidiPadControl, PadLight>();
        // Uses the first known pad when none is plugged in, so the settings view still has lights
        // to show.
        foreach (var control in Shown.Controls)
        {
            lights[control] = control.Action switch
            {
                MidiPadAction.GoToStart => PadLight.On,

                MidiPadAction.Play =>
                    _isPlaying ? Playing : PadLight.Off,

                MidiPadAction.Record =>
                    recording ? Recording :
                    _connection != null ? RecordReady :
                    PadLight.Off,

                _ => bound.TryGetValue(control.Address, out var outputs)
                    ? LightFor(outputs, recording)
                    : PadLight.Off,
            };
        }

        return lights;
    }

    /// <summary>
    /// One button carries as much as the most driven output bound to it. While assignments
    /// are shown and nothing is recording, bound buttons are lit fully.
    /// </summary>
    private static PadLight LightFor(List<OutputInfo> outputs, bool recording)
    {
        // A button's outputs list always has at least one entry, as Bound only adds an address
        // along with its first output.
        var value = outputs
            .Max(o => Values.GetValueOrDefault(o));

        if (ShowingAssignments && !recording)
            value = 255;

        // The first output's colour stands for the whole button; others on the same address only
        // raise the level.
        return PadLight.ForOutput(outputs[0].Color, value);
    }
    #endregion

    #region Learning

    private static int _showingAssignments;

    /// <summary>
    /// Whether something is showing assignments right now, so the pad keeps bound buttons
    /// lit. See <see cref="LightFor"/>.
    /// </summary>
    public static bool ShowingAssignments => _showingAssignments > 0;

    /// <summary>
    /// Starts showing assignments on the pad until the returned handle is disposed.
    ///
    /// Counted rather than a bool, so two of them open at once can't
    /// switch each other off.
    /// </summary>
    public static IDisposable ShowAssignments()
    {
        _showingAssignments++;
        Invalidate();
        // Disposing the handle twice decrements twice and can switch off another holder's display.
        return System.Reactive.Disposables.Disposable.Create(() =>
        {
            _showingAssignments--;
            Invalidate();
        });
    }

    /// <summary>
    /// Which outputs each address is bound to in the program.
    ///
    /// One address may carry several, so lighting it has to look at them all.
    /// </summary>
    private static Dictionary<MidiAddress, List<OutputInfo>> Bound()
    {
        var bound = new Dictionary<MidiAddress, List<OutputInfo>>();

        foreach (var device in _program?.Devices ?? new List<IDeviceProgram>())
        foreach (var output in OutputsOf(device))
        {
            if (LiveRecordingService.MidiFor(output.RecordKey) is not { } address)
                continue;

            // Outputs stay in device order, then in the order OutputsOf yields them, which decides
            // the button's colour.
            if (!bound.TryGetValue(address, out var outputs))
                bound[address] = outputs = [];
            outputs.Add(output);
        }

        return bound;
    }

    /// <summary>What a control is currently lit as.</summary>
    public static PadLight LightOf(MidiPadControl control) =>
        _lights.GetValueOrDefault(control);
    
    /// <summary>
    /// Where a fader currently stands, whether or not anything's bound to it.
    /// </summary>
    public static int? FaderAt(MidiAddress address) =>
        Faders.TryGetValue(address, out var position) ? position : null;    
    
    /// <summary>
    /// Everything a device has a channel for: its own outputs plus the dynamic outputs of
    /// its recording that is selected on the timeline.
    /// </summary>
    public static IEnumerable<OutputInfo> OutputsOf(IDeviceProgram device)
    {
        foreach (var output in device.OutputInfo)
            yield return output;

        var selected = SharedTimelineState.SelectedRecording?.KnownRecordingId;
        // With nothing selected, only recordings without a KnownRecordingId match, so a device's
        // dynamic outputs can still appear.
        var recording = device.Recordings.FirstOrDefault(r => r.KnownRecordingId == selected);
        foreach (var output in recording?.DynamicOutputInfo ?? new List<DMXInfo>())
            yield return output;
    }

    /// <summary>Everything a given pad address records into.</summary>
    public static List<OutputInfo> OutputsOn(MidiAddress address)
    {
        var outputs = new List<OutputInfo>();

        foreach (var device in _program?.Devices ?? new List<IDeviceProgram>())
            foreach (var output in OutputsOf(device))
                if (LiveRecordingService.MidiFor(output.RecordKey) == address)
                    outputs.Add(output);

        return outputs;
    }

    /// <summary>
    /// What a recording channel is bound to, by the name of its control on the shown
    /// pad where there is one, falling back to the raw number.
    /// </summary>
    public static string Label(string recordKey)
    {
        if (LiveRecordingService.MidiFor(recordKey) is not { } address)
            return "—";

        if (Shown.Find(address) is { } control)
            return control.Name;

        return address.Kind == MidiAddressKind.Note ? $"Note {address.Number}" : $"CC {address.Number}";
    }
    #endregion
}
