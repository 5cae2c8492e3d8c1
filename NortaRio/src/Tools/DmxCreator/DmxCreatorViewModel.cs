using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Effects;
using NortaRio.Services;
using NortaRio.Services.Audio;
using NortaRio.Tools.Common;
using NortaRio.Tools.Common.Controls;
using NortaRio.Tools.Dmx;
using NortaRio.Tools.Dmx.ArtNet;
using NortaRio.Tools.Dmx.Editing;
using NortaRio.Tools.Dmx.Fixtures;
using NortaRio.Utils;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.Tools.DmxCreator;

public partial class DmxCreatorViewModel : ObservableObject, ITimelineView, IDisposable
{
    public const double MinPixelsPerSecond = 2.0;
    public const double MaxPixelsPerSecond = 2000.0;

    private static readonly IBrush LightOff = new SolidColorBrush(Color.Parse("#44556A"));
    private static readonly IBrush LightWaiting = new SolidColorBrush(Color.Parse("#E0A020"));
    private static readonly IBrush LightReceiving = new SolidColorBrush(Color.Parse("#42D92E"));

    private readonly IToolHost _host;
    private readonly DmxCreatorSession _session;
    private readonly DmxEditHistory _history = new();
    private readonly ArtNetReceiver _artNet = new("NortaRio", "NortaRio DMX Creator");
    private readonly byte[] _universe = new byte[512];
    private readonly DispatcherTimer _monitor;
    private readonly DebounceTimer _renameRedraw = new(TimeSpan.FromMilliseconds(400));
    private AudioPlaybackService _player;
    private Avalonia.Controls.Window _window;
    private Task _audioReady = Task.CompletedTask;
    private byte[] _loadedAudio;
    private DmxTake _take;
    private PatchedFixture _primary;
    private DmxTarget _loadedTarget;
    private bool _disposed;
    private bool _takingProgramCursor;
    private bool _syncingPicker;
    private bool _switchingTarget;
    private bool _switchingUniverse;
    private bool _lookEdited;
    private double _playStartedAt;
    private long _lastPacketCount;
    private DateTime _lastStatusCheck = DateTime.MinValue;

    public ObservableCollection<IDeviceProgram> Devices { get; } = [];

    public ObservableCollection<RecordingInfo> Recordings { get; } = [];

    public ObservableCollection<PatchedFixture> Fixtures { get; } = [];

    public ObservableCollection<ChannelControl> Controls { get; } = [];

    public ObservableCollection<DmxLookEffect> Effects { get; } = [];

    [ObservableProperty]
    private IDeviceProgram _selectedDevice;

    [ObservableProperty]
    private RecordingInfo _selectedRecording;

    [ObservableProperty]
    private double _playhead;

    [ObservableProperty]
    private double? _hoverTime;

    [ObservableProperty]
    private double _pixelsPerSecond = 60.0;

    [ObservableProperty]
    private double _scrollSeconds;

    [ObservableProperty]
    private double _viewportWidth = 800;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private Color _pickerColor = Colors.White;

    [ObservableProperty]
    private double _timingLength = 2;

    [ObservableProperty]
    private double _fadeIn;

    [ObservableProperty]
    private double _fadeOut;

    [ObservableProperty]
    private double _stagger;

    [ObservableProperty]
    private DmxLookEffect _selectedEffect;

    [ObservableProperty]
    private bool _isArtNetOn;

    [ObservableProperty]
    private int _artNetUniverse;

    [ObservableProperty]
    private string _artNetStatus = "";

    [ObservableProperty]
    private IBrush _artNetLight = LightOff;

    public ObservableCollection<LedChoice> LedChoices { get; } = [];

    [ObservableProperty]
    private LedChoice _selectedLed;

    [ObservableProperty]
    private bool _effectsExpanded;

    DmxSnapshot _directUndo;
    DateTime _directLastEdit;
    readonly Dictionary<string, (int Start, int End)> _directRuns = [];
    readonly DebounceTimer _directRedraw = new(TimeSpan.FromMilliseconds(250));

    public event Action ViewChanged;

    public event Action ProjectChanged;

    public event Action FixturesChanged;

    public event Action LiveChanged;

    public DmxCreatorViewModel(IToolHost host, DmxCreatorSession session)
    {
        _host = host;
        _session = session;
        _player = new AudioPlaybackService(new AudioPlayer());
        _player.TimeUpdated += OnPlaybackTime;

        _monitor = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _monitor.Tick += OnMonitorTick;

        _host.ProgramChanged += OnProgramChanged;
        _host.CursorMoved += OnProgramCursorMoved;
        _host.RecordingShown += OnRecordingShown;

        _artNetLight = LightOff;

        RefreshTargets();
        if (_host.CursorSeconds is { } cursor) TakeProgramCursor(cursor);
    }

    public void Attach(Avalonia.Controls.Window window) => _window = window;

    /// <summary>The fixture patch the library edits. The host owns it.</summary>
    public FixtureLibrary Library => _session.Library;

    public IReadOnlyList<ColorSwatch> Swatches => ColorSwatch.Defaults;

    #region Targets

    /// <summary>The pairing the fixtures are programmed onto. Empty while the tool is used without a device open.</summary>
    public DmxTarget Target => SelectedDevice is null || SelectedRecording is null ? null : new DmxTarget(SelectedDevice, SelectedRecording, _host.VariationShownFor(SelectedDevice, SelectedRecording));

    private Recording Data => Target?.Data;

    /// <summary>
    /// The frame rate the program's timing is measured against.
    /// </summary>
    public int Fps => Target?.Fps ?? 60;

    private int MaxFrames => SelectedDevice?.Hardware.MaxFrames ?? 0;

    /// <summary>
    /// Whether the project has any DMX device at all.
    /// </summary>
    public bool HasDevices => Devices.Count > 0;

    /// <summary>
    /// Whether anything has been rigged and patched onto the device.
    /// </summary>
    public bool HasFixtures => Fixtures.Count > 0;

    /// <summary>
    /// Whether to show the message that the project has no DMX device.
    /// </summary>
    public bool ShowNoDevices => !HasDevices;

    /// <summary>
    /// Whether to show the message asking for a fixture to be added.
    /// </summary>
    public bool ShowNoFixtures => HasDevices && Target != null && !HasFixtures;

    public string ChannelUsageText
    {
        get
        {
            Recording data = Data;
            return data is null || SelectedDevice is null
                ? ""
                : $"{data.DynamicOutputInfo.Count} of {SelectedDevice.Hardware.DMXChannels} channels used";
        }
    }

    /// <summary>
    /// Length of the dimmer/effects program in seconds.
    /// </summary>
    public double ProgramSeconds
    {
        get
        {
            Recording data = Data;
            return data is null ? 0 : (double)data.FinalFrame / Fps;
        }
    }

    public double VisibleSeconds => ViewportWidth / PixelsPerSecond;

    /// <summary>
    /// Extra room past the program that can be scrolled into, so a look can be
    /// written after the end without lengthening the program itself.
    /// </summary>
    public double ScrollMaximum => Math.Max(0, Math.Max(Math.Max(ProgramSeconds, EffectStart + EffectLength), 10.0) + VisibleSeconds * 0.5 - VisibleSeconds);

    public string PlayheadText => TimeRuler.FormatTime(Playhead);

    public int PlayheadFrame => SecondsToFrame(Playhead);

    /// <summary>
    /// Converts a time to a position on the fixture timeline.
    /// </summary>
    public double TimeToX(double seconds) => (seconds - ScrollSeconds) * PixelsPerSecond;

    public double XToTime(double x) => (x / PixelsPerSecond) + ScrollSeconds;

    public double SnapPlayhead(double seconds) => seconds;

    /// <summary>
    /// Converts a time to the nearest whole frame.
    /// </summary>
    public int SecondsToFrame(double seconds) => (int)Math.Round(Math.Max(0, seconds) * Fps);

    public double FrameToSeconds(int frame) => (double)frame / Fps;

    #endregion

    #region Selection

    public IEnumerable<PatchedFixture> SelectedFixtures => Fixtures.Where(f => f.IsSelected);

    /// <summary>
    /// The fixture the programmer is showing and editing. Moving its controls
    /// moves every other selected fixture along, by channel type.
    /// </summary>
    public PatchedFixture Primary => _primary;

    public bool HasSelection => _primary != null;

    public bool IsSingleSelection => HasSelection && SelectedFixtures.Count() == 1;

    public string SelectionTitle => SelectedFixtures.Count() switch
    {
        0 => "",
        1 => _primary?.Name ?? "",
        var n => $"{n} fixtures"
    };

    public string SelectionSubtitle
    {
        get
        {
            List<PatchedFixture> selected = SelectedFixtures.ToList();
            if (selected.Count == 0 || _primary is null) return "";
            if (selected.Count == 1) return _primary.Subtitle;
            return $"Programming as {_primary.Name}. Others follow by channel type.";
        }
    }

    public void SelectFixture(PatchedFixture fixture, bool toggle = false, bool extend = false)
    {
        if (extend && _primary != null)
        {
            // A fixture not in the list gives -1, which widens the range down to the first row.
            int at = Fixtures.IndexOf(_primary);
            int to = Fixtures.IndexOf(fixture);
            for (int i = 0; i < Fixtures.Count; i++)
                Fixtures[i].IsSelected = i >= Math.Min(at, to) && i <= Math.Max(at, to);
        }
        else if (toggle)
        {
            fixture.IsSelected = !fixture.IsSelected;
        }
        else
        {
            foreach (PatchedFixture f in Fixtures) f.IsSelected = f == fixture;
        }

        // Toggling or extending keeps the current primary while it stays selected; otherwise the
        // clicked fixture leads if selected, else the first selected one.
        bool keepPrimary = (toggle || extend) && _primary is { IsSelected: true };
        PatchedFixture primary = keepPrimary ? _primary : fixture.IsSelected ? fixture : SelectedFixtures.FirstOrDefault();
        if (primary != _primary)
        {
            _primary = primary;
            BuildProgrammer();
        }

        SelectionChanged();
        UpdateLive();
    }

    public void SelectAll()
    {
        foreach (PatchedFixture f in Fixtures) f.IsSelected = true;
        if (_primary is null)
        {
            _primary = Fixtures.FirstOrDefault();
            BuildProgrammer();
        }

        SelectionChanged();
    }

    public void ClearSelection()
    {
        foreach (PatchedFixture f in Fixtures) f.IsSelected = false;
        _primary = null;
        BuildProgrammer();
        SelectionChanged();
        UpdateLive();
    }

    void SelectionChanged()
    {
        if (_primary is null) ClearTimeSelection();
        EndDirectEdit();
        OnPropertyChanged(nameof(Primary));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsSingleSelection));
        OnPropertyChanged(nameof(SelectionTitle));
        OnPropertyChanged(nameof(SelectionSubtitle));
        OnPropertyChanged(nameof(ProgrammerHasRgb));
        OnPropertyChanged(nameof(PrimaryStartAddress));
        OnPropertyChanged(nameof(ShowTint));
        OnPropertyChanged(nameof(PrimaryTint));
        OnPropertyChanged(nameof(ShowStagger));
        OnPropertyChanged(nameof(EffectNeedsColorWarning));
        OnPropertyChanged(nameof(AddButtonText));
        ViewChanged?.Invoke();
    }

    #endregion

    #region Programmer

    public bool ProgrammerHasRgb => _primary?.HasRgb == true;

    public int PrimaryStartAddress
    {
        get => _primary?.FirstSlot ?? 1;
        set
        {
            if (_primary is not null && value != _primary.FirstSlot) MoveFixture(_primary, value);
            OnPropertyChanged();
        }
    }

    public bool ShowTint => _primary is { HasColor: false };

    /// <summary>
    /// A fixture with no colour of its own is lit by mixing its white, amber
    /// and sometimes UV, and the maths needs to know what each of those lights
    /// actually looks like. The swatch is only ever that estimate of it, never
    /// an instruction sent to anything.
    /// </summary>
    public Color PrimaryTint
    {
        get => _primary is null
            ? Colors.White
            : Color.FromRgb(_primary.Tint.R, _primary.Tint.G, _primary.Tint.B);
        set
        {
            if (_primary is null) return;
            Rgb colour = new(value.R, value.G, value.B);
            if (colour == _primary.Tint) return;

            // The tint is set on every other recording's copy as well, so the same fixture is
            // mixed the same way everywhere.
            foreach ((Recording _, PatchedFixture copy) in SameFixtureEverywhere(_primary)) FixturePatch.SetTint(copy, colour);
            _primary.Tint = colour;
            FixturePatch.SetTint(_primary, colour);

            if (Target != null) _host.DmxChanged(Target);
            UpdateLive();
            ProjectChanged?.Invoke();
            OnPropertyChanged();
        }
    }

    public string EffectDescription => SelectedEffect?.Description ?? "";

    public bool ShowStagger => SelectedFixtures.Count() > 1;

    public bool EffectNeedsColorWarning => SelectedEffect?.ChangesColor == true && SelectedFixtures.Any(f => !f.HasRgb);

    public string AddButtonText => IsSingleSelection ? "Add to Timeline" : $"Add to {SelectedFixtures.Count()} Fixtures";

    /// <summary>
    /// Builds one control per channel the primary fixture has. Every selected
    /// fixture drives those same channels, so one fader moves every head.
    /// </summary>
    void BuildProgrammer()
    {
        Controls.Clear();
        LedChoices.Clear();
        _lookEdited = false;
        if (_primary is null) { OnPropertyChanged(nameof(ShowLedChoices)); return; }

        int[] values = new int[_primary.Channels.Count];
        _primary.ReadFrame(PlayheadFrame, values);
        // With effects open and the fixture dark here, the controls start from channel defaults,
        // so a look built from nothing isn't all zero.
        if (EffectsExpanded && values.All(v => v == 0))
            for (int i = 0; i < values.Length; i++) values[i] = _primary.Channels[i].Default;

        PatchedFixture primary = _primary;
        for (int i = 0; i < values.Length; i++)
        {
            FixtureChannel channel = primary.Channels[i];
            string led = primary.LedCount > 1 && channel.Led > 0 ? primary.LedName(channel.Led) : "";
            Controls.Add(new ChannelControl(i, channel, values[i], OnControlChanged, led));
        }

        if (primary.LedCount > 1)
        {
            LedChoices.Add(new LedChoice(0, "All LEDs"));
            for (int n = 1; n <= primary.LedCount; n++) LedChoices.Add(new LedChoice(n, primary.LedName(n)));
        }

        SelectedLed = LedChoices.FirstOrDefault();
        OnPropertyChanged(nameof(ShowLedChoices));
        SyncPicker();
    }

    public bool ShowLedChoices => LedChoices.Count > 1;

    /// <summary>
    /// The LED a colour change applies to. Nought is every LED together.
    /// </summary>
    private int TargetLed => SelectedLed?.Led ?? 0;

    /// <summary>
    /// Reads whatever the primary fixture is currently doing on the timeline
    /// into the controls, so that programming starts from the look that is
    /// already there.
    /// </summary>
    public void PickUpFromPlayhead()
    {
        if (_primary == null) return;
        int[] values = new int[_primary.Channels.Count];
        _primary.ReadFrame(PlayheadFrame, values);
        SetLook(values);
        Status = $"Picked up what {_primary.Name} is doing at {PlayheadText}.";
    }

    /// <summary>
    /// Programs every channel back to its default value.
    /// </summary>
    public void ResetLook()
    {
        if (_primary != null) SetLook(_primary.Channels.Select(c => c.Default).ToArray());
    }

    public void LookOff() { if (_primary != null) SetLook(new int[_primary.Channels.Count]); }

    /// <summary>
    /// Programs every channel to what reads as white: the dimmer to full, the
    /// level channels of a fixture with no colour of its own to full, and any
    /// other channel left where it is.
    /// </summary>
    public void LookFull()
    {
        if (_primary == null) return;
        int[] look = Controls.Select(c => c.IntValue).ToArray();
        for (int i = 0; i < look.Length; i++)
        {
            ChannelRole role = _primary.Channels[i].Role;
            bool level = role == ChannelRole.Intensity;
            bool mix = !_primary.HasColor && role is ChannelRole.Intensity or ChannelRole.Amber;
            if (level || mix) look[i] = 255;
        }

        if (_primary.HasRgb) FixtureLook.SetColor(_primary.Channels, look, new Rgb(255, 255, 255));
        SetLook(look);
    }

    void SetLook(IReadOnlyList<int> values)
    {
        for (int i = 0; i < Controls.Count && i < values.Count; i++) Controls[i].Value = values[i];
    }

    /// <summary>
    /// Applies a swatch. It goes through the same path as dragging the colour
    /// wheel.
    /// </summary>
    public void ApplySwatch(ColorSwatch swatch)
    {
        if (_primary is null) return;
        PickerColor = Color.FromRgb(swatch.Color.R, swatch.Color.G, swatch.Color.B);
    }

    /// <summary>
    /// Shows on the colour wheel the colour the controls currently make the
    /// fixture produce.
    /// </summary>
    void SyncPicker()
    {
        if (_primary is null || !_primary.HasRgb) return;

        // The colour is read from a single LED: with all LEDs chosen, LED 1 stands for them.
        Rgb achieved = FixtureLook.GetColor(_primary.Channels, Controls.Select(c => c.IntValue).ToList(), Math.Max(1, TargetLed));
        // Guarded so setting the picker here isn't taken as the user picking a colour and written
        // back to the controls.
        _syncingPicker = true;
        try { PickerColor = Color.FromRgb(achieved.R, achieved.G, achieved.B); }
        finally { _syncingPicker = false; }
    }

    private void OnControlChanged(ChannelControl control)
    {
        if (IsRecording)
        {
            // A control is recorded from the moment it is first touched, so
            // the take is written up to here before it joins.
            if (!control.Touched)
            {
                RecordUpTo(SecondsToFrame(ClockSeconds));
                control.Touched = true;
            }
        }
        else if (IsDirectMode)
        {
            ApplyDirect(control);
        }
        else
        {
            // The controls are the look being built here and nowhere else, so
            // a second fader moves the first rather than starting again from
            // whatever the machine is doing.
            _lookEdited = true;
        }

        if (!_syncingPicker) SyncPicker();
        UpdateLive();
    }

    #endregion

    #region Direct programming

    /// <summary>
    /// With no effect open, 'set values' writes straight onto the playhead: a
    /// constant stretch, cut, until the next thing that is in the way. That is
    /// how a desk programmer works. Opening an effect changes what button one
    /// is for, so the controls are only a look from then on.
    /// </summary>
    public bool IsDirectMode => !EffectsExpanded;

    public string LookHint => (EffectsExpanded
        ? "Build a look here, then add it over time with the effect below."
        : SelectionStart is { } start
            ? $"Changes go onto the selected stretch, {TimeRuler.FormatTime(start)} to {TimeRuler.FormatTime(start + SelectionLength)}. Click the timeline to clear it."
            : "Showing the playhead. Changes go straight onto the timeline, for as long as the fixture holds this look. Drag across a fixture to pick a stretch instead.");

    /// <summary>
    /// The value runs fresh after anything that moves the playhead or changes
    /// what it means, so a fader turned that way reads as new rather than being
    /// merged into a previous move.
    /// </summary>
    private void EndDirectEdit()
    {
        _directRuns.Clear();
        _directUndo = null;
    }

    /// <summary>
    /// Shows what the primary fixture is already doing where the playhead is.
    /// Channels the operator has put their hand on while recording are left
    /// alone.
    /// </summary>
    private void SyncControlsToPlayhead()
    {
        if (_primary is null || Controls.Count == 0) return;

        int frame = PlayheadFrame;
        for (int i = 0; i < Controls.Count && i < _primary.Channels.Count; i++)
        {
            if (IsRecording && Controls[i].Touched) continue;
            Controls[i].SetQuietly(_primary.ValueAt(i, frame));
        }

        SyncPicker();
    }

    /// <summary>
    /// Writes what is shown where the playhead is on every selected fixture,
    /// for as long as the fixture holds its look there. With a stretch
    /// selected the value runs across it instead.
    /// </summary>
    private void ApplyDirect(ChannelControl control)
    {
        DmxTarget target = Target;
        Recording data = Data;
        if (target is null || data is null || _primary is null) return;

        int frame = PlayheadFrame;
        // Nothing can be written at or past the device's last frame.
        if (frame >= MaxFrames) return;

        List<(PatchedFixture Fixture, int[] Map)> fixtures = SelectedFixtures
            .Select(f => (f, Map: MapFromProgrammer(f)))
            .Where(x => x.Map.Contains(control.Index))
            .ToList();
        if (fixtures.Count == 0) return;

        // One step for a sweep of the fader rather than one per reading, which
        // would make undo walk back through the fader's whole range.
        if (_directUndo is null || (DateTime.UtcNow - _directLastEdit) > TimeSpan.FromSeconds(1.5))
        {
            _directUndo = DmxSnapshot.Collecting(target);
            _history.Record(_directUndo);
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
        }

        _directLastEdit = DateTime.UtcNow;
        // At least one frame past the playhead, so a held look found at the very end of the
        // program still has a frame to cover.
        int finalFrame = Math.Max(data.FinalFrame, frame + 1);

        // With a stretch selected the change runs over that stretch and no
        // further.
        (int Start, int End)? whole = null;
        if (SelectionStart is { } fromTime)
        {
            // A selection starting past the device's end is pulled back to its last frame, and
            // always spans at least one frame. For example, with MaxFrames 600, a selection from
            // frame 598 for 10 frames becomes 598 to 600.
            int start = Math.Min(SecondsToFrame(fromTime), MaxFrames - 1);
            whole = (start, Math.Min(MaxFrames, start + Math.Max(1, SecondsToFrame(SelectionLength))));
        }

        (int Start, int End)? range = null;
        int skipped = 0;
        foreach ((PatchedFixture patched, int[] map) in fixtures)
        {
            (int Start, int End) run;
            if (whole is { } selected)
            {
                run = selected;
            }
            else if (!_directRuns.TryGetValue(patched.Id, out run))
            {
                run = FrameWriter.HeldLook(patched.Frames, frame, finalFrame);
                _directRuns[patched.Id] = run;
            }

            // The status reports the first fixture's stretch; other fixtures may hold theirs over
            // different stretches.
            range ??= run;

            for (int c = 0; c < map.Length; c++)
            {
                if (map[c] != control.Index) continue;

                // The operator changes the recording, never the fixture.
                if (data.IsLocked(patched.Outputs[c].HardwareId)) { skipped++; continue; }

                List<int> frames = patched.Frames[c];
                _directUndo.Keep(frames, run.Start, run.End - run.Start);
                FrameWriter.Fill(frames, run.Start, run.End - run.Start, control.IntValue);
            }
        }

        // Only a selected stretch can lengthen the recording; a held look ends at or before the
        // final frame already there.
        if (whole is { } written && written.End > data.FinalFrame) _host.SetRecordingLength(target, written.End);
        ProjectChanged?.Invoke();
        // Debounced so a fast sweep redraws the main timeline once it settles, not on every
        // reading.
        _directRedraw.Debounce(() => _host.DmxChanged(target));

        if (range is { } span)
        {
            string what = fixtures.Count == 1 ? fixtures[0].Fixture.Name : $"{fixtures.Count} fixtures";
            string status =
                $"{control.Name} on {what}: {control.ValueText}, from {TimeRuler.FormatTime(FrameToSeconds(span.Start))} to {TimeRuler.FormatTime(FrameToSeconds(span.End))}.";
            if (skipped > 0) status += " Locked channels were left alone.";
            Status = status;
        }
    }

    /// <summary>
    /// The index into the controls, for each channel of the fixture given. A
    /// fixture of the same profile maps channel for channel; otherwise each
    /// channel takes the primary's channel of the same role and LED. A level
    /// channel with no match takes the primary's level (-2), and anything
    /// else is left out (-1).
    /// </summary>
    private int[] MapFromProgrammer(PatchedFixture to)
    {
        int[] map = Enumerable.Repeat(-1, to.Channels.Count).ToArray();
        PatchedFixture from = _primary;
        if (from is null) return map;

        // The same fixture, or another of the same profile, maps channel for
        // channel.
        if (ReferenceEquals(to, from) || (!string.IsNullOrEmpty(to.ProfileId) && to.ProfileId == from.ProfileId && to.Channels.Count == from.Channels.Count))
        {
            for (int i = 0; i < map.Length && i < Controls.Count; i++) map[i] = i;
            return map;
        }

        Dictionary<ChannelRole, int> sceneBefore = [];
        for (int i = 0; i < to.Channels.Count; i++)
        {
            ChannelRole role = to.Channels[i].Role;
            int led = to.Channels[i].EffectiveLed;
            // How many channels of this role came before, so the n-th Red of this fixture falls
            // back to the n-th Red of the primary when no LED matches.
            int previous = sceneBefore.GetValueOrDefault(role);
            sceneBefore[role] = previous + 1;

            // An LED number beyond what the primary has is clamped to its last LED; 0 keeps to
            // whole-fixture channels.
            int sourceLed = led > 0 ? Math.Min(led, from.LedCount) : 0;
            int match = from.Channels.ToList().FindIndex(c => c.Role == role && c.EffectiveLed == sourceLed);
            if (match < 0)
                match = from.Channels.Select((c, i) => (c, i)).Where(x => x.c.Role == role).Skip(previous)
                    .Select(x => x.i).DefaultIfEmpty(-1).First();

            if (match >= 0 && match < Controls.Count) map[i] = match;
            else if (role is ChannelRole.Intensity) map[i] = -2;
        }

        return map;
    }

    private int?[] LookFor(PatchedFixture fixture)
    {
        int[] map = MapFromProgrammer(fixture);
        int level = _primary is null ? 0 : FixtureLook.PrimaryLevel(_primary.Channels, Controls.Select(c => c.IntValue).ToList());
        // -1 becomes null (leave the channel as it is), -2 the primary's level, and any other
        // entry the control at that index.
        return map.Select(m => m < 0 ? m == -2 ? (int?)level : null : Controls[m].IntValue).ToArray();
    }

    #endregion

    #region Writing

    /// <summary>
    /// Writes the look in the controls as an effect, from the playhead or the
    /// selected stretch, on every selected fixture.
    /// </summary>
    public void AddToTimeline() => WriteLook(clear: false);

    /// <summary>
    /// Holds the fixture off for the same length and with the same fades.
    /// </summary>
    public void ClearTime() => WriteLook(clear: true);

    private void WriteLook(bool clear)
    {
        DmxTarget target = Target;
        Recording data = Data;
        List<PatchedFixture> selected = SelectedFixtures.ToList();
        if (target is null || data is null || selected.Count == 0 || _primary is null)
        {
            Status = "Select a fixture first, by clicking it in the list or the preview.";
            return;
        }

        Stop();

        int frame = SecondsToFrame(EffectStart);
        // A zero-length effect still writes one frame; the length is then cut to fit what the
        // device holds from the start frame.
        int frames = Math.Max(1, SecondsToFrame(EffectLength));
        if (frame >= MaxFrames) return;
        frames = Math.Min(frames, MaxFrames - frame);

        int fade = SecondsToFrame(FadeIn);
        int out_ = SecondsToFrame(FadeOut);
        // Fades are fitted to the length; a fade longer than the effect is shortened to fit.
        FrameWriter.FitFades(ref fade, ref out_, frames);

        // Stagger only applies with more than one fixture. The effect is generated long enough for
        // the last fixture's offset: with 3 fixtures, 60 frames and a 10-frame step, 80 frames are
        // made and fixture 2 reads frames 20 to 79.
        int step = selected.Count > 1 ? SecondsToFrame(Stagger) : 0;

        DmxLookEffect chosen = clear ? new SteadyLook() : SelectedEffect ?? new SteadyLook();
        EffectFrames wanted;
        // An effect that throws leaves the timeline untouched: nothing has been recorded or
        // written yet.
        try { wanted = chosen.Generate(frame, frames + (step * (selected.Count - 1)), Fps); }
        catch (Exception error)
        {
            NortaRio.Logging.LoggingService.GetLogger().Error(error, "DMX Creator effect {Effect} failed", chosen.Name);
            Status = $"{chosen.Name} couldn't be made: {error.Message}";
            return;
        }

        // The undo snapshot is taken after generating and before writing, so a failed effect
        // records no undo step.
        Record(DmxSnapshot.OfFrames(target, selected.SelectMany(f => f.Frames), frame, frames));

        int skipped = 0;
        for (int fixture = 0; fixture < selected.Count; fixture++)
        {
            PatchedFixture patched = selected[fixture];
            int?[] look = clear ? patched.Channels.Select(_ => (int?)0).ToArray() : LookFor(patched);
            bool colours = wanted.Colors != null && patched.HasRgb;
            int offset = fixture * step;
            int[] value = new int[patched.Channels.Count];

            // Leave alone anything that is locked.
            bool[] locked = patched.Outputs.Select(o => data.IsLocked(o.HardwareId)).ToArray();
            skipped += locked.Count(l => l);

            for (int i = 0; i < frames; i++)
            {
                int at = frame + i;
                // Channels the look leaves open read what is already there, so colour and level
                // effects scale the existing value.
                for (int c = 0; c < value.Length; c++) value[c] = look[c] ?? patched.ValueAt(c, at);
                if (colours) FixtureLook.SetColor(patched.Channels, value, wanted.Colors[i + offset]);
                if (wanted.Levels != null) FixtureLook.ScaleLook(patched.Channels, value, wanted.Levels[i + offset], value);

                double weight = FrameWriter.Weight(i, frames, fade, out_);
                for (int c = 0; c < value.Length; c++)
                {
                    ChannelRole role = patched.Channels[c].Role;
                    // A colour channel the look leaves open is still written when the effect
                    // supplies colours for an RGB fixture.
                    bool fromColour = look[c] == null && colours && role is ChannelRole.Red or ChannelRole.Green or ChannelRole.Blue or ChannelRole.White;
                    if (!(look[c] != null || fromColour) || locked[c]) continue;

                    List<int> channel = patched.Frames[c];
                    if (at >= channel.Count) continue;

                    int before = channel[at];
                    // Channels that can fade blend from their old value by the fade weight; others
                    // are written outright at full value.
                    double blended = ChannelRoles.CanFade(role) ? before + (value[c] - before) * weight : value[c];
                    // Rounded and clamped to a DMX byte, 0 to 255.
                    channel[at] = Math.Clamp((int)Math.Round(blended), 0, 255);
                }
            }
        }

        int end = frame + frames;
        if (end > data.FinalFrame) _host.SetRecordingLength(target, end);

        DataChanged();

        string verb = clear ? "Turned off" : chosen is SteadyLook ? "Added the look to" : $"Added {chosen.Name} to";
        string what = selected.Count == 1 ? selected[0].Name : $"{selected.Count} fixtures";
        string status = $"{verb} {what} from {TimeRuler.FormatTime(EffectStart)} for {EffectLength:0.##} seconds.";
        if (skipped > 0) status += $" {skipped} locked {(skipped == 1 ? "channel was" : "channels were")} left alone.";
        Status = status;
    }

    #endregion

    #region Drawing

    private (PatchedFixture Fixture, int Channel)? _drawing;
    private int _drawEnd;

    /// <summary>
    /// Starts drawing one channel. The frames in view, with a couple of frames
    /// either side, are kept so the stroke can be undone.
    /// </summary>
    public bool BeginDraw(PatchedFixture fixture, int channel)
    {
        DmxTarget target = Target;
        Recording data = Data;
        if (target is null || data is null || IsRecording) return false;

        if (data.IsLocked(fixture.Outputs[channel].HardwareId))
        {
            Status = $"{fixture.ChannelRows[channel].Name} on {fixture.Name} is locked. Unlock it on the main timeline to change it.";
            return false;
        }

        Stop();

        // The snapshot covers the frames in view plus two either side, since a stroke drawn on
        // screen can only reach about that far.
        int from = Math.Max(0, SecondsToFrame(ScrollSeconds) - 2);
        int to = SecondsToFrame(ScrollSeconds + VisibleSeconds) + 2;
        Record(DmxSnapshot.OfFrames(target, [fixture.Frames[channel]], from, to - from));

        _drawing = (fixture, channel);
        _drawEnd = 0;
        return true;
    }

    public void DrawLine(double fromSeconds, int fromValue, double toSeconds, int toValue)
    {
        if (_drawing is null) return;
        (PatchedFixture fixture, int channel) = _drawing.Value;
        List<int> frames = fixture.Frames[channel];

        // Both ends are clamped to the device's last frame.
        int a = Math.Min(SecondsToFrame(fromSeconds), MaxFrames - 1);
        int b = Math.Min(SecondsToFrame(toSeconds), MaxFrames - 1);
        FrameWriter.Line(frames, a, fromValue, b, toValue);
        // Remembers the furthest frame drawn so EndDraw can lengthen the recording to cover it.
        _drawEnd = Math.Max(_drawEnd, Math.Max(a, b) + 1);

        ProjectChanged?.Invoke();
        UpdateLive();
    }

    public void EndDraw()
    {
        if (_drawing is null) return;
        _drawing = null;

        DmxTarget target = Target;
        if (target != null && Data != null && _drawEnd > Data.FinalFrame) _host.SetRecordingLength(target, _drawEnd);
        DataChanged();
    }

    #endregion

    #region Selection time

    /// <summary>
    /// Whether a stretch of the timeline is selected. Until one is, a look is
    /// written from the playhead for the timing length; dragging across the
    /// ruler picks a stretch exactly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTimeSelection))]
    private double? _selectionStart;

    private bool _movingToSelection;

    [ObservableProperty]
    private double _selectionLength = 1;

    public bool HasTimeSelection => SelectionStart is not null;

    /// <summary>
    /// Selects a stretch of the timeline, dragged out on the ruler.
    /// </summary>
    public void SetTimeRange(double a, double b)
    {
        // The start is kept at or after 0; the length is at least one frame and rounded to
        // milliseconds. For example, at 30 fps a click with no drag gives a length of 1/30 s.
        double from = Math.Max(0, Math.Min(a, b));
        double to = Math.Max(a, b);

        Stop();
        SelectionLength = Math.Max(1.0 / Fps, Math.Round(to - from, 3));
        SelectionStart = from;

        // Flags the move so OnPlayheadChanged doesn't clear the selection just made.
        _movingToSelection = true;
        try { Playhead = from; }
        finally { _movingToSelection = false; }
    }

    public void ClearTimeSelection() => SelectionStart = null;

    /// <summary>
    /// Where a look is written from, in seconds.
    /// </summary>
    public double EffectStart
    {
        get => SelectionStart ?? Playhead;
        set
        {
            value = Math.Max(0, value);
            if (SelectionStart is not null) SelectionStart = value;
            else Playhead = value;
        }
    }

    /// <summary>
    /// The length written: the selected stretch, or the timing length when
    /// nothing is selected.
    /// </summary>
    public double EffectLength
    {
        get => SelectionStart is not null ? SelectionLength : TimingLength;
        set
        {
            value = Math.Max(1.0 / Fps, value);
            if (SelectionStart is not null) SelectionLength = value;
            else TimingLength = value;
        }
    }

    /// <summary>
    /// Whether a stretch is selected or the effect panel is open.
    /// </summary>
    public bool ShowStretch => HasTimeSelection || EffectsExpanded;

    partial void OnTimingLengthChanged(double value)
    {
        OnPropertyChanged(nameof(EffectLength));
        OnPropertyChanged(nameof(ScrollMaximum));
        ViewChanged?.Invoke();
    }

    partial void OnSelectionStartChanged(double? value) => SelectionUpdated();
    partial void OnSelectionLengthChanged(double value) => SelectionUpdated();

    private void SelectionUpdated()
    {
        EndDirectEdit();
        OnPropertyChanged(nameof(EffectStart));
        OnPropertyChanged(nameof(EffectLength));
        OnPropertyChanged(nameof(ShowStretch));
        OnPropertyChanged(nameof(LookHint));
        OnPropertyChanged(nameof(ScrollMaximum));
        ViewChanged?.Invoke();
    }

    #endregion

    #region Fixtures

    /// <summary>
    /// Every channel that is in use, optionally across every recording of the
    /// device.
    /// </summary>
    public HashSet<int> UsedSlots(bool allRecordings, string ignoreFixtureId = null)
    {
        HashSet<int> used = [];
        foreach (Recording recording in RecordingsFor(allRecordings))
            foreach (DMXInfo output in recording.DynamicOutputInfo)
            {
                // A fixture being moved is left out, matched by its id or by the output's own
                // hardware id.
                if (ignoreFixtureId != null && output.Metadata.GetValueOrDefault("Fixture.Id") == ignoreFixtureId) continue;
                if (ignoreFixtureId != null && output.HardwareId == ignoreFixtureId) continue;
                used.Add(output.Slot);
            }

        return used;
    }

    public sealed record SlotUser(int Slot, string Name, string RecordingName, bool OnThisRecording);

    public SlotUser FindSlotUser(int start, int count, bool allRecordings)
    {
        // The shown recording is checked first, so its own clash is reported ahead of others.
        foreach (Recording other in RecordingsFor(allRecordings).OrderBy(r => r != Data))
        {
            DMXInfo clash = other.DynamicOutputInfo.FirstOrDefault(o => o.Slot >= start && o.Slot < start + count);
            if (clash != null) return new SlotUser(clash.Slot, clash.Name, RecordingName(other), other == Data);
        }

        return null;
    }

    private string RecordingName(Recording recording) =>
        SelectedDevice?.Hardware.AvailableRecordingInfo.FirstOrDefault(i => i.KnownRecordingId == recording.KnownRecordingId)?.Name ?? "another recording";

    public int FreeChannels(bool allRecordings)
    {
        IAbyssDevice hardware = SelectedDevice?.Hardware;
        if (hardware is null) return 0;
        List<Recording> recordings = RecordingsFor(allRecordings).ToList();
        // The smallest free count over the recordings, since a fixture added to all must fit on
        // each.
        return recordings.Count == 0 ? 0 : recordings.Min(r => hardware.DMXChannels - r.DynamicOutputInfo.Count);
    }

    /// <summary>
    /// The first channel from 1 with enough room in a row, used when adding a
    /// fixture. With no such room, 1.
    /// </summary>
    public int NextFreeAddress(int width, bool allRecordings)
    {
        HashSet<int> used = UsedSlots(allRecordings);
        // Starts only where the whole fixture fits below 513, so a 4-channel fixture can start no
        // later than 509.
        for (int start = 1; start + width - 1 <= 512; start++)
            if (!Enumerable.Range(start, width).Any(used.Contains)) return start;
        return 1;
    }

    private IEnumerable<Recording> RecordingsFor(bool allRecordings)
    {
        if (allRecordings && SelectedDevice != null) return SelectedDevice.Recordings;
        Recording data = Data;
        return data is null ? Array.Empty<Recording>() : [data];
    }

    public void AddFixtures(AddFixtureRequest request)
    {
        DmxTarget target = Target;
        IDeviceProgram device = SelectedDevice;
        if (target is null || device is null) return;

        FixtureProfile profile = request.Profile;
        int width = profile.Channels.Count;
        List<Recording> recordings = RecordingsFor(request.AllRecordings).ToList();
        // The tint the new fixtures start with.
        Rgb tint = FixturePatch.DefaultTint(profile);

        Record(DmxSnapshot.OfLayout(target, recordings));

        List<string> added = [];
        for (int i = 0; i < request.Count; i++)
        {
            string id = Guid.NewGuid().ToString("N");
            string name = request.Count > 1 ? $"{request.Name} {i + 1}" : request.Name;
            // Fixtures are laid end to end: fixture i starts i × width after the start address.
            int slot = request.StartAddress + i * width;
            added.Add(id);
            foreach (Recording recording in recordings)
                for (int c = 0; c < width; c++)
                    recording.AddDynamicFrames(FixturePatch.CreateOutput(id, name, profile, c, slot + c, tint), device.Hardware.MaxFrames);
        }

        _host.DmxChanged(target);
        Reload();
        foreach (PatchedFixture f in Fixtures) f.IsSelected = added.Contains(f.Id);
        foreach (PatchedFixture f in Fixtures.Where(f => f.IsSelected)) f.IsExpanded = true;
        _primary = Fixtures.FirstOrDefault(f => f.IsSelected);

        BuildProgrammer();
        SelectionChanged();
        UpdateLive();

        string where = request.AllRecordings && recordings.Count > 1 ? "every recording" : SelectedRecording?.Name;
        Status = request.Count == 1
            ? $"Added {request.Name} at DMX {request.StartAddress} on {where}. Set the fixture's start address to match."
            : $"Added {request.Count} × {profile.Name} from DMX {request.StartAddress} on {where}.";
    }

    public async Task RemoveSelectedAsync()
    {
        DmxTarget target = Target;
        Recording data = Data;
        List<PatchedFixture> selected = SelectedFixtures.ToList();
        if (target is null || data is null || selected.Count == 0 || _window is null) return;

        List<(Recording Recording, PatchedFixture Copy)> copies = selected
            .SelectMany(f => SameFixtureEverywhere(f).Prepend((data, f))).ToList();
        List<Recording> recordings = copies.Select(c => c.Recording).Distinct().ToList();

        string what = selected.Count == 1 ? selected[0].Name : $"{selected.Count} fixtures";
        string where = recordings.Count == 1 ? SelectedRecording?.Name : string.Join(", ", recordings.Select(RecordingName));
        bool confirmed = await ConfirmDialog.AskAsync(_window, $"Remove {what}?",
            $"Its channels, and everything programmed on them, come off {where}. You can undo it.", "Remove", "Cancel");
        if (!confirmed) return;

        Stop();
        Record(DmxSnapshot.OfLayout(target, recordings));

        foreach (Recording recording in recordings)
        {
            HashSet<DMXInfo> outputs = copies.Where(c => c.Recording == recording).SelectMany(c => c.Copy.Outputs).ToHashSet();
            List<int> remove = recording.DynamicOutputInfo.Select((output, index) => (output, index))
                .Where(x => outputs.Contains(x.output)).Select(x => x.index).OrderDescending().ToList();
            // Indices are removed highest first so those still to go keep their places.
            foreach (int index in remove) recording.ClearDynamicFrame(index);
        }

        _primary = null;
        _host.DmxChanged(target);

        Reload();
        BuildProgrammer();
        SelectionChanged();
        Status = $"Removed {what} from {where}.";
    }

    /// <summary>
    /// The same fixture rigged on every other recording of the selected
    /// device, matched by the identity it was given when it was added, so
    /// that moving or deleting it keeps them agreeing.
    /// </summary>
    private IEnumerable<(Recording Recording, PatchedFixture Copy)> SameFixtureEverywhere(PatchedFixture fixture)
    {
        if (SelectedDevice is null || fixture.IsLoose) yield break;

        foreach (Recording recording in SelectedDevice.Recordings)
        {
            if (recording == Data) continue;
            PatchedFixture copy = FixturePatch.Read(recording).FirstOrDefault(f => f.Id == fixture.Id);
            if (copy != null) yield return (recording, copy);
        }
    }

    /// <summary>
    /// Moves a fixture to a new start address, on every recording it is
    /// rigged on.
    /// </summary>
    private void MoveFixture(PatchedFixture fixture, int start)
    {
        DmxTarget target = Target;
        Recording data = Data;
        if (target is null || data is null) return;

        List<(Recording Recording, PatchedFixture Copy)> copies = SameFixtureEverywhere(fixture).Prepend((data, fixture)).ToList();

        // Where each channel currently sits, so the whole fixture keeps its
        // shape rather than having its channels reshuffled.
        List<int> offsets = fixture.Outputs.Select(o => o.Slot - fixture.FirstSlot).ToList();
        // The fixture's span is kept; a move that would run off the universe is refused before
        // anything changes.
        int end = start + offsets.Max();
        if (start < 1 || end > 512)
        {
            Status = $"{fixture.Name} needs DMX {start}-{end}, which runs past 512.";
            return;
        }

        foreach ((Recording recording, PatchedFixture copy) in copies)
        {
            HashSet<DMXInfo> own = copy.Outputs.ToHashSet();
            // The fixture's own outputs don't count as a clash, so a move overlapping its old
            // slots is allowed.
            DMXInfo clash = recording.DynamicOutputInfo.FirstOrDefault(o => !own.Contains(o) && offsets.Any(off => o.Slot == start + off));
            if (clash != null)
            {
                Status = $"DMX {clash.Slot} is already used by {clash.Name}{(recording == data ? "" : " on another recording")}. Pick another address.";
                return;
            }
        }

        Record(DmxSnapshot.OfLayout(target, copies.Select(c => c.Recording)));
        foreach ((Recording _, PatchedFixture copy) in copies)
        {
            int oldStart = copy.FirstSlot;
            // Each copy shifts from its own first slot, so copies keep their shape.
            foreach (DMXInfo output in copy.Outputs) output.Slot = start + (output.Slot - oldStart);
        }

        _host.DmxChanged(target);
        Reload();
        Status = $"{fixture.Name} is now at DMX {start}. Set the fixture itself to match.";
    }

    private void OnFixtureRenamed(PatchedFixture fixture)
    {
        FixturePatch.Rename(fixture, fixture.Name);
        foreach ((Recording _, PatchedFixture copy) in SameFixtureEverywhere(fixture)) FixturePatch.Rename(copy, fixture.Name);
        OnPropertyChanged(nameof(SelectionTitle));
        ProjectChanged?.Invoke();
        LiveChanged?.Invoke();

        DmxTarget target = Target;
        // Debounced so typing a name doesn't redraw the timeline on every key.
        if (target != null) _renameRedraw.Debounce(() => _host.DmxChanged(target));
    }

    #endregion

    #region Transport and recording

    public async Task TogglePlayAsync()
    {
        if (IsPlaying) Stop();
        else await StartPlayingAsync();
    }

    /// <summary>
    /// Starts (or stops) a recording take. While one is running the controls
    /// are read and written down as the audio passes them, exactly as a DMX
    /// recording is made by moving a fader while the sound plays.
    /// </summary>
    public async Task ToggleRecordAsync()
    {
        if (IsRecording)
        {
            Stop();
            return;
        }

        if (IsPlaying) Stop();
        if (!BeginTake()) return;
        await StartPlayingAsync();
    }

    private async Task StartPlayingAsync()
    {
        if (Target is null) return;

        _host.StopPlayback();
        // Playback waits for the audio to finish initialising, which LoadAudio starts in the
        // background.
        await _audioReady;

        // Playing from the very end restarts at 0; the 10 ms slack covers a playhead parked just
        // short of the end by rounding. Recording is exempt so a take can begin past the end.
        if (!IsRecording && ProgramSeconds > 0 && Playhead >= ProgramSeconds - 0.01) Playhead = 0;

        _playStartedAt = Playhead;
        await _player.PlayAsync((long)(Playhead * 1000));
        // The stopwatch starts after the player has started, so ClockSeconds tracks the audio
        // rather than the request.
        _clock.Restart();
        IsPlaying = true;
    }

    private readonly Stopwatch _clock = new();

    /// <summary>
    /// Where the transport is: the clock since playing started, or the
    /// playhead while stopped.
    /// </summary>
    private double ClockSeconds => IsPlaying ? _playStartedAt + _clock.Elapsed.TotalSeconds : Playhead;

    public void Stop()
    {
        if (!IsPlaying)
        {
            // A take can be running with the transport already stopped; it still has to be closed
            // so its undo is recorded.
            if (IsRecording) EndTake();
            return;
        }

        // Record up to where the clock is before the player stops.
        if (IsRecording) RecordUpTo(SecondsToFrame(ClockSeconds));

        _player.Stop();
        IsPlaying = false;
        if (IsRecording) EndTake();

        // Stopping returns the playhead to where playing began, as a desk transport does, rather
        // than leaving it where it stopped.
        Playhead = _playStartedAt;
        UpdateLive();
    }

    /// <summary>
    /// Moves the playhead with the player, recording up to it during a take
    /// and stopping at the end of the program otherwise.
    /// </summary>
    private void OnPlaybackTime(object sender, long ms)
    {
        if (!IsPlaying) return;

        double seconds = ms / 1000.0;
        if (IsRecording)
        {
            RecordUpTo(SecondsToFrame(seconds));
        }
        else if (ProgramSeconds > 0 && seconds >= ProgramSeconds)
        {
            Stop();
            return;
        }

        Playhead = seconds;
        // The view follows once the playhead passes 90% of the width, or falls behind the left
        // edge, and puts it back 10% in from the left.
        if (Playhead > ScrollSeconds + VisibleSeconds * 0.9 || Playhead < ScrollSeconds)
            ScrollSeconds = Math.Clamp(Playhead - VisibleSeconds * 0.1, 0, Math.Max(ScrollMaximum, Playhead));
    }

    #endregion

    #region Recording a take

    /// <summary>
    /// A take being recorded, either from the controls or from Art-Net, with
    /// whatever was written over while it ran so it can be put back.
    /// </summary>
    private sealed class DmxTake
    {
        public required DmxTarget Target;
        public required bool FromArtNet;
        public required int StartFrame;
        public required int FinalFrameBefore;
        public int LastFrame;
        public required List<(PatchedFixture Fixture, int[] Map)> Fixtures;
        public readonly Dictionary<List<int>, List<int>> Originals = new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>
    /// Where the take began, while one is running.
    /// </summary>
    public double? TakeStartSeconds => _take is null ? null : FrameToSeconds(_take.StartFrame);

    public bool IsInTake(PatchedFixture fixture) => _take?.Fixtures.Any(f => f.Fixture == fixture) ?? false;

    private bool BeginTake()
    {
        DmxTarget target = Target;
        Recording data = Data;
        if (target is null || data is null) return false;

        bool fromArtNet = IsArtNetOn;
        List<PatchedFixture> fixtures = fromArtNet
            ? Fixtures.Where(f => f.IsArmed).ToList()
            : SelectedFixtures.ToList();
        if (fixtures.Count == 0)
        {
            Status = fromArtNet
                ? "Arm at least one fixture to record Art-Net onto (the ● beside its name)."
                : "Select the fixtures to record, then press Record and move their controls while it plays.";
            return false;
        }

        foreach (ChannelControl control in Controls) control.Touched = false;

        int frame = PlayheadFrame;
        _take = new DmxTake
        {
            Target = target,
            FromArtNet = fromArtNet,
            StartFrame = frame,
            // Nothing is written yet, so the first frame recorded is the
            // playhead's own.
            LastFrame = frame - 1,
            FinalFrameBefore = data.FinalFrame,
            Fixtures = fixtures.Select(f => (f, Map: fromArtNet ? [] : MapFromProgrammer(f))).ToList()
        };

        IsRecording = true;
        Status = !fromArtNet
            ? "Recording. Move the controls on the right; whatever you move is recorded from then on. Press Record or Space to stop."
            : $"Recording Art-Net universe {ArtNetUniverse} onto {fixtures.Count} {(fixtures.Count == 1 ? "fixture" : "fixtures")}. Press Record or Space to stop.";
        return true;
    }

    /// <summary>
    /// Writes the take down to the frame given. A channel keeps whatever was
    /// there before until it is first touched or heard, so a take can be
    /// layered over programming that is already on the timeline; the first
    /// write to each channel of each fixture is remembered, which is the
    /// whole of the undo.
    /// </summary>
    private void RecordUpTo(int frame)
    {
        DmxTake take = _take;
        Recording data = Data;
        if (take is null || data is null) return;

        // Clamped to the last frame the device can hold, so a take running past the device's
        // length just stops advancing.
        frame = Math.Min(frame, MaxFrames - 1);
        // Calls arrive from playback ticks, control touches and Stop; anything at or before the
        // last frame written is already done, so nothing is written twice.
        if (frame <= take.LastFrame) return;

        // Art-Net is read once per call, not per frame: every frame caught up in this call gets
        // the same universe snapshot. When nothing could be read, Art-Net channels are skipped
        // rather than written as zero.
        bool artNet = take.FromArtNet && _artNet.TryRead(ArtNetUniverse, _universe);
        for (int i = take.LastFrame + 1; i <= frame; i++)
        {
            foreach ((PatchedFixture fixture, int[] map) in take.Fixtures)
                for (int c = 0; c < fixture.Channels.Count; c++)
                {
                    int value;
                    if (take.FromArtNet)
                    {
                        if (!artNet) continue;
                        int slot = fixture.Outputs[c].Slot;
                        if (slot is < 1 or > 512) continue;
                        value = _universe[slot - 1];
                    }
                    else
                    {
                        // Map entries are indexes into the controls; only
                        // controls touched during the take are recorded.
                        int control = map[c];
                        // Negative map entries (-1 unmapped, -2 level) are never recorded from the
                        // controls during a take.
                        if (control is < 0 || control >= Controls.Count || !Controls[control].Touched) continue;
                        value = Controls[control].IntValue;
                    }

                    // A locked channel is left alone.
                    if (data.IsLocked(fixture.Outputs[c].HardwareId)) continue;

                    List<int> frames = fixture.Frames[c];
                    // A channel shorter than the frame being written is skipped rather than grown.
                    if (i >= frames.Count) continue;

                    KeepOriginal(take, frames, i);
                    frames[i] = value;
                }
        }

        take.LastFrame = frame;
        ProjectChanged?.Invoke();
    }

    private static void KeepOriginal(DmxTake take, List<int> frames, int upTo)
    {
        // Keyed by the frame list itself, by reference, so two channels whose values happen to be
        // equal still keep separate originals.
        if (!take.Originals.TryGetValue(frames, out List<int> kept))
            take.Originals[frames] = kept = [];

        // Originals grow contiguously from the take's start frame, so the count kept so far says
        // where to resume. For example, with StartFrame 100 and 5 kept, frames 105 to upTo are
        // added; a frame already kept is never taken again, so the value before the take survives
        // however often it is written over.
        for (int i = take.StartFrame + kept.Count; i <= upTo; i++) kept.Add(frames[i]);
    }

    private void EndTake()
    {
        DmxTake take = _take;
        _take = null;
        IsRecording = false;
        foreach (ChannelControl control in Controls) control.Touched = false;
        if (take is null) return;

        // No originals means no channel was ever written, so no undo step is recorded for an empty
        // take.
        if (take.Originals.Count == 0)
        {
            Status = take.FromArtNet
                ? $"Nothing was recorded: no Art-Net was heard on universe {ArtNetUniverse}. Check the console is sending to it."
                : "Nothing was recorded. Move a control while recording to record it.";
            return;
        }

        // The snapshot carries the final frame from before the take, so undo restores the program
        // length as well as the values.
        Record(DmxSnapshot.OfValues(take.Target, take.FinalFrameBefore,
            take.Originals.Select(o => (o.Key, take.StartFrame, o.Value.ToArray()))));

        // The recording is lengthened only if the take ran past its old end; a take inside the
        // program leaves the length alone.
        int end = take.LastFrame + 1;
        if (take.Target.Data is { } recording && end > recording.FinalFrame)
            _host.SetRecordingLength(take.Target, end);
        DataChanged();

        double seconds = (double)(take.LastFrame + 1 - take.StartFrame) / Fps;
        int written = take.Fixtures.Count(f => f.Fixture.Frames.Any(take.Originals.ContainsKey));
        Status = $"Recorded {seconds:0.0} seconds onto {written} {(written == 1 ? "fixture" : "fixtures")}. Undo takes it back.";
    }

    #endregion

    #region Art-Net

    private void OnMonitorTick(object sender, EventArgs e)
    {
        if (!IsPlaying) UpdateLive();

        DateTime now = DateTime.UtcNow;
        // Packet rate and status are worked out at most every half second; the preview refreshes
        // on every tick.
        if (now - _lastStatusCheck < TimeSpan.FromMilliseconds(500)) return;

        long packets = _artNet.PacketCount;
        // The first check after starting has no earlier count to compare, so it shows 0 per
        // second.
        double perSecond = _lastStatusCheck == DateTime.MinValue ? 0 : (packets - _lastPacketCount) / (now - _lastStatusCheck).TotalSeconds;
        _lastPacketCount = packets;
        _lastStatusCheck = now;

        if (ArtNetIsLive)
        {
            ArtNetLight = LightReceiving;
            ArtNetStatus = $"Receiving from {_artNet.LastSource} · {Math.Round(perSecond)}/s";
        }
        else
        {
            ArtNetLight = LightWaiting;
            IReadOnlyCollection<int> heard = _artNet.UniversesHeard;
            ArtNetStatus = heard.Count > 0
                ? $"Hearing universe {string.Join(", ", heard)}, not {ArtNetUniverse}"
                : "Waiting for Art-Net...";
        }
    }

    /// <summary>
    /// Live only while the chosen universe was heard within the last second.
    /// </summary>
    private bool ArtNetIsLive => IsArtNetOn && _artNet.SinceHeard(ArtNetUniverse) is { } ago && ago < TimeSpan.FromSeconds(1);

    public void UpdateLive()
    {
        int frame = PlayheadFrame;
        // Incoming Art-Net drives the preview except during a take, when the timeline being
        // written is shown instead.
        bool received = !IsRecording && ArtNetIsLive && _artNet.TryRead(ArtNetUniverse, _universe);
        // The look being built is previewed only when effects are open, the transport is stopped
        // and a control has been moved.
        bool preview = EffectsExpanded && !IsPlaying && _lookEdited && _primary != null;

        foreach (PatchedFixture fixture in Fixtures)
        {
            int[] live = fixture.Live;
            if (received)
            {
                for (int i = 0; i < live.Length; i++)
                {
                    int slot = fixture.Outputs[i].Slot;
                    // Slots outside 1 to 512 show as 0.
                    live[i] = slot is < 1 or > 512 ? 0 : _universe[slot - 1];
                }
            }
            else if (preview && fixture.IsSelected)
            {
                // While a look is being built, the selected fixtures show it
                // as it stands, so moving a fader is visible without anything
                // having to be written.
                int?[] look = LookFor(fixture);
                for (int i = 0; i < live.Length; i++) live[i] = look[i] ?? fixture.ValueAt(i, frame);
            }
            else
            {
                fixture.ReadFrame(frame, live);
            }
            fixture.ShowLive();
        }

        LiveChanged?.Invoke();
    }

    #endregion

    #region History

    /// <summary>
    /// Any new history step closes the direct edit, so the next fader move starts a fresh undo
    /// step.
    /// </summary>
    private void Record(DmxSnapshot before)
    {
        EndDirectEdit();
        _history.Record(before);
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    public bool CanUndo => _history.CanUndo;

    public bool CanRedo => _history.CanRedo;

    public void Undo() => AfterHistory(_history.Undo(), "Undone.");

    public void Redo() => AfterHistory(_history.Redo(), "Redone.");

    private void AfterHistory(DmxSnapshot snapshot, string status)
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        if (snapshot is null) return;

        Stop();

        _host.SetRecordingLength(snapshot.Target, snapshot.FinalFrame);
        _host.DmxChanged(snapshot.Target);
        // Undoing a change made on another device or recording brings the tool back to it.
        if (!Equals(snapshot.Target, Target))
        {
            SelectedDevice = snapshot.Target.Device;
            SelectedRecording = Recordings.FirstOrDefault(r => r.KnownRecordingId == snapshot.Target.Recording.KnownRecordingId) ?? SelectedRecording;
        }

        Reload();
        Status = status;
    }

    private void DataChanged()
    {
        DmxTarget target = Target;
        if (target != null) _host.DmxChanged(target);
        OnPropertyChanged(nameof(ProgramSeconds));
        OnPropertyChanged(nameof(ScrollMaximum));
        ProjectChanged?.Invoke();
        ViewChanged?.Invoke();
        if (IsDirectMode) SyncControlsToPlayhead();
        UpdateLive();
    }
    #endregion

    #region Selection

    partial void OnSelectedDeviceChanged(IDeviceProgram value)
    {
        RefreshRecordings();
        // During a refresh of the recordings list the recording choice is reloaded by
        // RefreshRecordings, not here.
        if (!_switchingTarget) LoadTarget();
    }

    partial void OnSelectedRecordingChanged(RecordingInfo value)
    {
        // Clearing and refilling the list fires this with interim values; those are ignored.
        if (_switchingTarget) return;

        // The main timeline shows tabs of its own and does not reach into
        // this tool, so its active tab is moved to what was chosen here.
        if (value != null) _host.ShowRecording(value);
        LoadTarget();
    }
    #endregion

    #region View

    partial void OnPlayheadChanged(double value)
    {
        OnPropertyChanged(nameof(PlayheadText));
        OnPropertyChanged(nameof(ScrollMaximum));
        OnPropertyChanged(nameof(EffectStart));

        // The playhead landing outside the selected stretch drops the selection, with half a
        // millisecond of slack for rounding. Moves made by SetTimeRange itself and by playback are
        // exempt, or selecting a stretch would clear it at once.
        if (SelectionStart is { } from && !_movingToSelection && !IsPlaying && (value < from - 0.0005 || value > from + SelectionLength + 0.0005))
            SelectionStart = null;

        ViewChanged?.Invoke();
        EndDirectEdit();
        if (IsDirectMode) SyncControlsToPlayhead();
        UpdateLive();
        SendCursorToProgram(value);
    }

    partial void OnHoverTimeChanged(double? value) => ViewChanged?.Invoke();

    partial void OnPixelsPerSecondChanged(double value) => ViewUpdated();

    partial void OnScrollSecondsChanged(double value) => ViewChanged?.Invoke();

    partial void OnViewportWidthChanged(double value) => ViewUpdated();

    partial void OnIsPlayingChanged(bool value) => ViewChanged?.Invoke();

    partial void OnIsRecordingChanged(bool value)
    {
        OnPropertyChanged(nameof(RecordTooltip));
        ViewChanged?.Invoke();
    }

    private void ViewUpdated()
    {
        OnPropertyChanged(nameof(VisibleSeconds));
        OnPropertyChanged(nameof(ScrollMaximum));
        ViewChanged?.Invoke();
    }

    public string RecordTooltip => IsArtNetOn
        ? "Record Art-Net onto the armed fixtures while the recording plays (R)"
        : "Record the controls onto the selected fixtures while the recording plays. Anything you move is recorded from then on. (R)";

    partial void OnPickerColorChanged(Color value)
    {
        if (_syncingPicker || _primary is null || !_primary.HasRgb) return;

        int[] look = Controls.Select(c => c.IntValue).ToArray();
        int led = TargetLed;
        FixtureLook.SetColor(_primary.Channels, look, new Rgb(value.R, value.G, value.B), led);

        // A dimmer on the LED being coloured that is at nought comes up to
        // full with the colour, so the colour picked can be seen.
        for (int i = 0; i < look.Length; i++)
        {
            FixtureChannel channel = _primary.Channels[i];
            // Dimmers not tied to an LED, or any dimmer when all LEDs are being coloured, count as
            // on the LED.
            bool onLed = channel.Led == 0 || led == 0 || channel.Led == led;
            if (channel.Role == ChannelRole.Intensity && onLed && look[i] == 0) look[i] = 255;
        }

        // Guarded so the controls changing don't read the colour back into the picker mid-change.
        _syncingPicker = true;
        try { SetLook(look); }
        finally { _syncingPicker = false; }
    }

    partial void OnSelectedEffectChanged(DmxLookEffect value)
    {
        OnPropertyChanged(nameof(EffectDescription));
        OnPropertyChanged(nameof(EffectNeedsColorWarning));
    }

    partial void OnEffectsExpandedChanged(bool value)
    {
        EndDirectEdit();
        _lookEdited = false;
        SyncControlsToPlayhead();
        OnPropertyChanged(nameof(IsDirectMode));
        OnPropertyChanged(nameof(LookHint));
        OnPropertyChanged(nameof(ShowStretch));
        ViewChanged?.Invoke();
        UpdateLive();
    }

    partial void OnIsArtNetOnChanged(bool value)
    {
        if (value)
        {
            try
            {
                _artNet.AdvertisedUniverse = ArtNetUniverse;
                _artNet.Start();
            }
            catch (SocketException error)
            {
                // Another program holds the Art-Net port.
                NortaRio.Logging.LoggingService.GetLogger().Warning(error, "DMX Creator couldn't listen for Art-Net");
                Status = "Couldn't listen for Art-Net: another program is using port 6454. Close it, or set it to share the port, and try again.";
                // Posted rather than set directly, so the flag isn't changed again from inside its
                // own change handler.
                Dispatcher.UIThread.Post(() => IsArtNetOn = false);
                return;
            }
            _lastPacketCount = 0;
            _monitor.Start();
            Status = $"Listening for Art-Net. Send universe {ArtNetUniverse} from your console to this computer; the preview follows it, and Record captures it.";
        }
        else
        {
            if (IsRecording) Stop();
            _artNet.Stop();
            _monitor.Stop();
            ArtNetStatus = "";
            ArtNetLight = LightOff;
            _lastStatusCheck = DateTime.MinValue;
            // Only the listening message is cleared, so a status written since then is kept.
            if (Status.StartsWith("Listening for Art-Net")) Status = "";
            UpdateLive();
        }

        foreach (PatchedFixture fixture in Fixtures) fixture.ShowArm = value;
        OnPropertyChanged(nameof(RecordTooltip));
        FixturesChanged?.Invoke();
    }

    partial void OnArtNetUniverseChanged(int value)
    {
        _artNet.AdvertisedUniverse = value;
        if (!_switchingUniverse && SelectedDevice is not null) _session.Universes[SelectedDevice.Hardware.DeviceId] = value;
    }

    partial void OnSelectedLedChanged(LedChoice value) => SyncPicker();

    #endregion

    private void RefreshRecordings()
    {
        IDeviceProgram device = SelectedDevice;
        List<RecordingInfo> fresh = device == null
            ? []
            : _host.DmxTargets.Where(t => t.Device == device).Select(t => t.Recording).ToList();

        if (!fresh.SequenceEqual(Recordings))
        {
            // Keep the recording that was shown, if it is still there.
            int? keepId = SelectedRecording?.KnownRecordingId ?? _host.CurrentDmxTarget?.Recording.KnownRecordingId;

            _switchingTarget = true;
            try
            {
                Recordings.Clear();
                foreach (RecordingInfo recording in fresh) Recordings.Add(recording);
            }
            finally
            {
                _switchingTarget = false;
            }

            SelectedRecording = Recordings.FirstOrDefault(r => r.KnownRecordingId == keepId) ?? Recordings.FirstOrDefault();
        }
    }

    private void OnRecordingShown(RecordingInfo recording)
    {
        // A take stays on its own recording; the main timeline switching tabs doesn't move it.
        if (IsRecording) return;

        if (SelectedRecording?.KnownRecordingId == recording.KnownRecordingId)
        {
            LoadTarget();
            return;
        }

        RecordingInfo shown = Recordings.FirstOrDefault(r => r.KnownRecordingId == recording.KnownRecordingId);
        if (shown != null) SelectedRecording = shown;
    }

    /// <summary>
    /// Refreshes the targets when the project as a whole changed, or the
    /// program's length when the shown device's program did.
    /// </summary>
    private void OnProgramChanged(string deviceId)
    {
        if (deviceId is null)
        {
            RefreshTargets();
            return;
        }

        if (deviceId == SelectedDevice?.Hardware.DeviceId)
        {
            OnPropertyChanged(nameof(ProgramSeconds));
            OnPropertyChanged(nameof(ScrollMaximum));
            ViewChanged?.Invoke();
        }
    }

    public void RefreshTargets()
    {
        // The target never changes under a running take.
        if (IsRecording) return;

        IReadOnlyList<DmxTarget> targets = _host.DmxTargets;
        List<IDeviceProgram> devices = targets.Select(t => t.Device).Distinct().ToList();
        if (!devices.SequenceEqual(Devices))
        {
            IDeviceProgram keep = SelectedDevice;
            Devices.Clear();
            foreach (IDeviceProgram device in devices) Devices.Add(device);
            SelectedDevice = keep is not null && devices.Contains(keep)
                ? keep
                : _host.CurrentDmxTarget?.Device ?? devices.FirstOrDefault();
        }
        else if (SelectedDevice is null && devices.Count > 0)
        {
            SelectedDevice = _host.CurrentDmxTarget?.Device ?? devices[0];
        }

        RefreshRecordings();
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(ShowNoDevices));

        // Reload, not LoadTarget, when the same target is still shown, so audio, zoom and
        // selection aren't reset.
        // Audio changed in the main window since it was loaded loads the target again, so that
        // audio plays and the effects that follow audio are offered.
        if (!IsPlaying && !ReferenceEquals(Data?.AudioData, _loadedAudio)) _loadedTarget = null;
        if (!Equals(_loadedTarget, Target)) LoadTarget();
        else Reload();
    }

    /// <summary>
    /// Moves the tool to a device, named when the task was opened from the
    /// timeline's device context menu.
    /// </summary>
    public void ShowDevice(IDeviceProgram device)
    {
        if (IsRecording) return;
        RefreshTargets();
        if (Devices.Contains(device)) SelectedDevice = device;
    }

    #region Loading

    private void LoadTarget()
    {
        // Reloading the same non-empty target is skipped; an empty target always reloads so the
        // tool clears.
        if (Equals(_loadedTarget, Target) && Target != null) return;

        Stop();
        _loadedTarget = Target;
        ClearTimeSelection();
        LoadAudio();
        RefreshEffects();
        if (SelectedDevice != null)
        {
            // Flagged so restoring this device's universe isn't stored back into the session as a
            // change.
            _switchingUniverse = true;
            ArtNetUniverse = _session.Universes.GetValueOrDefault(SelectedDevice.Hardware.DeviceId);
            _switchingUniverse = false;
        }

        Reload(keepState: false);
        ZoomToFit();
        OnPropertyChanged(nameof(ProgramSeconds));
        OnPropertyChanged(nameof(Fps));
    }

    /// <summary>
    /// Rebuilds the effect list for the target. The recording's audio is
    /// decoded in the background the first time, and the list is rebuilt once
    /// it arrives.
    /// </summary>
    private void RefreshEffects()
    {
        Recording data = Data;
        string previous = SelectedEffect?.Name;
        // Decoding runs only once per recording, while it has audio and nothing decoded.
        if (data is { AudioData: { Length: > 0 } bytes, DecodedAudioData: null } && SelectedDevice != null)
        {
            int fps = Fps;
            Task.Run(() => AudioDecodingService.DecodeToFrames(bytes, fps)).ContinueWith(t =>
            {
                // The result is dropped if another decode already filled it; the list is rebuilt
                // only if that recording is still the one shown.
                if (t.IsCompletedSuccessfully && data.DecodedAudioData is null)
                {
                    data.DecodedAudioData = t.Result;
                    if (Data == data) RefreshEffects();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        EffectTarget target = new(OutputType.Analog, Fps, PlayheadFrame, data?.FinalFrame ?? 0, Math.Max(1, MaxFrames), data?.DecodedAudioData);
        Effects.Clear();
        foreach (DmxLookEffect effect in DmxLookEffect.CreateAll(target)) Effects.Add(effect);
        SelectedEffect = Effects.FirstOrDefault(e => e.Name == previous) ?? Effects.FirstOrDefault();
    }

    private void LoadAudio()
    {
        // A fresh player per target: the old one is unhooked first so its time updates can't move
        // the playhead.
        _player.TimeUpdated -= OnPlaybackTime;
        _player.Stop();
        _player.Dispose();

        _player = new AudioPlaybackService(new AudioPlayer());
        _player.TimeUpdated += OnPlaybackTime;

        byte[] bytes = _loadedAudio = Data?.AudioData;
        _audioReady = bytes is { Length: > 0 } ? _player.Initialize(bytes) : Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds the fixture list from what the target has programmed on it,
    /// keeping the selection where it can.
    /// </summary>
    public void Reload(bool keepState = true)
    {
        // The fixture list isn't rebuilt during a take, since the take holds the fixtures it
        // writes to.
        if (IsRecording) return;

        HashSet<string> selected = keepState ? Fixtures.Where(f => f.IsSelected).Select(f => f.Id).ToHashSet() : [];
        HashSet<string> expanded = keepState ? Fixtures.Where(f => f.IsExpanded).Select(f => f.Id).ToHashSet() : [];
        // Disarming is kept even when selection and expansion are reset.
        HashSet<string> disarmed = Fixtures.Where(f => !f.IsArmed).Select(f => f.Id).ToHashSet();
        string primaryId = keepState ? _primary?.Id : null;

        // Handlers are removed from the old fixtures so they don't keep firing after being
        // replaced.
        foreach (PatchedFixture fixture in Fixtures)
        {
            fixture.NameEdited -= OnFixtureRenamed;
            fixture.PropertyChanged -= OnFixturePropertyChanged;
        }
        Fixtures.Clear();

        if (Data is { } data)
            foreach (PatchedFixture fixture in FixturePatch.Read(data))
            {
                fixture.IsSelected = selected.Contains(fixture.Id);
                fixture.IsExpanded = expanded.Contains(fixture.Id);
                fixture.IsArmed = !disarmed.Contains(fixture.Id);
                fixture.ShowArm = IsArtNetOn;
                fixture.NameEdited += OnFixtureRenamed;
                fixture.PropertyChanged += OnFixturePropertyChanged;
                Fixtures.Add(fixture);
            }

        PatchedFixture primary = Fixtures.FirstOrDefault(f => f.Id == primaryId && f.IsSelected)
            ?? Fixtures.FirstOrDefault(f => f.IsSelected);
        // The controls are kept only when the same primary is still there with the same channel
        // count; otherwise they are rebuilt.
        bool keep = primary is not null && primary.Id == _primary?.Id && primary.Channels.Count == Controls.Count;
        _primary = primary;

        EndDirectEdit();
        if (!keep) BuildProgrammer();
        else if (IsDirectMode) SyncControlsToPlayhead();
        SelectionChanged();
        FixturesChanged?.Invoke();
        ProjectChanged?.Invoke();
        UpdateLive();
        OnPropertyChanged(nameof(HasFixtures));
        OnPropertyChanged(nameof(ShowNoFixtures));

        OnPropertyChanged(nameof(ChannelUsageText));
        OnPropertyChanged(nameof(ProgramSeconds));
    }

    private void OnFixturePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PatchedFixture.IsExpanded)) FixturesChanged?.Invoke();
    }

    #endregion

    #region Monitoring

    private void SendCursorToProgram(double seconds)
    {
        // Not sent while playing or while taking the main cursor, so the two timelines don't echo
        // moves back and forth; a cursor at or past the end isn't sent.
        if (_takingProgramCursor || IsPlaying || Target is null) return;
        double length = ProgramSeconds;
        if (length > 0 && seconds >= length) return;
        _host.MoveCursor(seconds);
    }

    private void OnProgramCursorMoved(double seconds)
    {
        // Under half a millisecond away counts as already there, ending the echo.
        if (IsPlaying || Math.Abs(seconds - Playhead) < 0.0005) return;
        TakeProgramCursor(seconds);
    }

    private void TakeProgramCursor(double seconds)
    {
        _takingProgramCursor = true;
        // No cursor in the main window is -1 ms; taken as is, Play would start before 0 and the player stays silent.
        try { Playhead = Math.Max(0, seconds); }
        finally { _takingProgramCursor = false; }

        // The view scrolls only when the cursor lands off screen, putting it a quarter in from the
        // left.
        if (Playhead < ScrollSeconds || Playhead > ScrollSeconds + VisibleSeconds)
            ScrollSeconds = Math.Clamp(Playhead - VisibleSeconds * 0.25, 0, Math.Max(ScrollMaximum, Playhead));
    }

    #endregion

    /// <summary>
    /// Zooming keeps the moment under <paramref name="anchorX"/> still.
    /// </summary>
    public void ZoomAround(double factor, double anchorX)
    {
        double time = XToTime(anchorX);
        PixelsPerSecond = Math.Clamp(PixelsPerSecond * factor, MinPixelsPerSecond, MaxPixelsPerSecond);
        // Keeps the time under the anchor in place: at 60 px/s with scroll 10 s, anchor 120 is 12
        // s; zooming to 90 px/s makes scroll 12 − 120/90 ≈ 10.67 s.
        ScrollSeconds = Math.Clamp(time - (anchorX / PixelsPerSecond), 0, ScrollMaximum);
    }

    public void ZoomIn()
    {
        const double factor = 1.5;
        double anchor = TimeToX(Playhead);
        // Zooms around the playhead when it is on screen, otherwise around the middle.
        ZoomAround(factor, anchor >= 0 && anchor <= ViewportWidth ? anchor : ViewportWidth / 2);
    }

    public void ZoomOut()
    {
        const double factor = 1 / 1.5;
        double anchor = TimeToX(Playhead);
        ZoomAround(factor, anchor >= 0 && anchor <= ViewportWidth ? anchor : ViewportWidth / 2);
    }

    public void ZoomToFit()
    {
        // Fits at least 10 seconds, to 95% of the width; a zero width is left alone.
        double length = Math.Max(ProgramSeconds, 10);
        if (ViewportWidth <= 0) return;
        PixelsPerSecond = Math.Clamp(ViewportWidth * 0.95 / length, MinPixelsPerSecond, MaxPixelsPerSecond);
        ScrollSeconds = 0;
    }

    public void ScrollBy(double seconds) => ScrollSeconds = Math.Clamp(ScrollSeconds + seconds, 0, ScrollMaximum);


    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        Stop();
        _host.ProgramChanged -= OnProgramChanged;
        _host.CursorMoved -= OnProgramCursorMoved;
        _host.RecordingShown -= OnRecordingShown;
        _monitor.Stop();
        _artNet.Dispose();
        _player.TimeUpdated -= OnPlaybackTime;
        _player.Stop();
        _player.Dispose();
    }
}
