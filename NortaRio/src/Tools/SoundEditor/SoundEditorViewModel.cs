/*
 * Runs a multi-track sound editor: it holds a SoundProject, the track rows shown for it, the
 * timeline's zoom and scroll, a playhead, and the recordings (audio targets) a finished mix can be
 * written to. Edits follow one order: RecordUndo hands the current project to the history, the
 * project is changed, then NotifyProjectChanged bumps a version counter, stops stale playback and
 * raises change notifications. That counter is compared with the version last sent out, to detect
 * unsent work, and with the version last rendered for preview, to skip rendering again. The
 * playhead follows the host program's cursor in both directions, with a guard against echoing a
 * position back. Slow work goes through RunBusyAsync, with decoding, rendering and encoding run on
 * Task.Run.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.Audio;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Editing;
using NortaRio.Tools.Audio.Encoding;
using NortaRio.Tools.Common;
using NortaRio.Tools.Common.Controls;
using NortaRio.Contracts.Audio;
using NortaRio.Logging;
using NortaRio.Utils;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.Tools.SoundEditor;

public partial class SoundEditorViewModel : ObservableObject, ITimelineView, IDisposable
{
    public const double TrackHeight = 120;
    /// <summary>
    /// Zoom bounds used by ZoomAround and ZoomToFit. At the default 800 px width, 4 px/s shows 200
    /// seconds and 4000 px/s shows 0.2 seconds.
    /// </summary>
    public const double MinPixelsPerSecond = 4;
    public const double MaxPixelsPerSecond = 4000;

    private readonly IToolHost _host;
    private readonly AudioPlaybackService _player;
    private readonly ProjectRenderer _renderer = new();
    private readonly EditHistory _history = new();
    private Window? _window;
    /// <summary>
    /// Bumped by NotifyProjectChanged and by a master level change. _sentVersion takes its value
    /// when the project matches what was applied, exported or loaded from the target.
    /// _previewVersion starts at -1 so the first play always renders, because the project version
    /// starts at 0.
    /// </summary>
    private int _projectVersion;
    private int _sentVersion;
    private int _previewVersion = -1;
    private bool _disposed;
    /// <summary>
    /// Length of the rendered preview mix. Play restarts from zero near it, and playback stops when
    /// the player's time reaches it.
    /// </summary>
    private double _previewDuration;
    /// <summary>
    /// Playhead position when play began. Stop returns the playhead here, while Pause leaves it
    /// where playback reached.
    /// </summary>
    private double _playStartedAt;

    public SoundProject Project { get; private set; } = new();
    public ObservableCollection<TrackRowViewModel> Tracks { get; } = new();
    public ObservableCollection<AudioTarget> Targets { get; } = new();
    public ClipInspectorViewModel Inspector { get; }
    /// <summary>
    /// Only encoder bitrates up to 192 kbps are offered.
    /// </summary>
    public IReadOnlyList<int> Bitrates { get; } = Mp3EncoderOptions.Bitrates.Where(b => b <= 192).ToList();
    /// <summary>
    /// Order matters: OnMasterLevelIndexChanged and Restore map index 1 to Normalize and any other
    /// index to PreventClipping.
    /// </summary>
    public IReadOnlyList<string> MasterLevels { get; } = ["Prevent clipping", "Normalize"];

    [ObservableProperty] private AudioTarget? _selectedTarget;
    [ObservableProperty] private Guid? _selectedClipId;
    [ObservableProperty] private Guid? _selectedTrackId;
    [ObservableProperty] private double _playhead;
    [ObservableProperty] private double? _hoverTime;

    /// <summary>Pixels per second at the current zoom.</summary>
    [ObservableProperty] private double _pixelsPerSecond = 100;
    /// <summary>Seconds at the left edge of the timeline.</summary>
    [ObservableProperty] private double _scrollSeconds;
    /// <summary>
    /// Default width used until the view reports its real width. VisibleSeconds, zooming and
    /// ZoomAnchor choices all depend on it.
    /// </summary>
    [ObservableProperty] private double _viewportWidth = 800;

    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busyText = "";
    [ObservableProperty] private string _status = "";

    /// <summary>
    /// In kbps. It feeds EstimatedSizeText and the encoder options.
    /// </summary>
    [ObservableProperty] private int _bitrate = 128;
    [ObservableProperty] private bool _mono;
    [ObservableProperty] private int _masterLevelIndex;
    /// <summary>
    /// When true, ApplyToTargetAsync also serializes the project together with the MP3, so it can
    /// be reopened later.
    /// </summary>
    [ObservableProperty] private bool _keepEditableCopy = true;

    /// <summary>
    /// True only while TakeProgramCursor writes Playhead, so OnPlayheadChanged does not send the
    /// host the position it just received.
    /// </summary>
    private bool _takingProgramCursor;

    /// <summary>
    /// ProjectChanged fires at the end of NotifyProjectChanged. ViewChanged fires for anything that
    /// changes how the timeline is drawn: zoom, scroll, playhead, hover, selection or target.
    /// </summary>
    public event Action? ProjectChanged;
    public event Action? ViewChanged;

    public SoundEditorViewModel(IToolHost host)
    {
        _host = host;
        foreach (AudioTarget target in host.AudioTargets) Targets.Add(target);
        // Writing the backing field skips OnSelectedTargetChanged and its notifications while no
        // view is bound yet.
        _selectedTarget = host.CurrentAudioTarget;
        Inspector = new ClipInspectorViewModel(this);
        _player = new AudioPlaybackService(new AudioPlayer());
        _player.TimeUpdated += OnPlaybackTime;
        _host.ProgramChanged += OnProgramChanged;
        _host.CursorMoved += OnProgramCursorMoved;
        // The project starts with one empty track, so there is a track to place the first clip on.
        Project.AddTrack();
        RebuildTracks();
        // With a target chosen and a host cursor present, the editor opens at the program's
        // current position.
        if (CursorLinkActive && _host.CursorSeconds is { } cursor) TakeProgramCursor(cursor);

        if (!Mp3Encoder.IsAvailable) Status = Mp3Encoder.UnavailableReason ?? "";
    }

    /// <summary>
    /// Dialogs use this window as owner. Apply, export and reopen do nothing without it. Import,
    /// load and clear go ahead without their dialogs, and clear then skips its confirmation.
    /// </summary>
    public void Attach(Window window) => _window = window;

    public SoundClip? SelectedClip => SelectedClipId is { } id ? Project.FindClip(id) : null;
    /// <summary>
    /// Falls back to the first track when SelectedTrackId is null or names a removed track. It is
    /// null only when the project has no tracks.
    /// </summary>
    public SoundTrack? SelectedTrack => Project.Tracks.FirstOrDefault(t => t.Id == SelectedTrackId) ?? Project.Tracks.FirstOrDefault();

    public bool HasClips => Project.AllClips.Any();
    public bool HasSelection => SelectedClip != null;
    /// <summary>
    /// Example: after an apply, both versions are 5. One cut makes the project version 6, so this
    /// turns true until the next apply, export or load.
    /// </summary>
    public bool HasUnsentWork => HasClips && _projectVersion != _sentVersion;
    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;
    public bool CanEncodeMp3 => Mp3Encoder.IsAvailable;
    public bool CanApply => CanEncodeMp3 && HasClips && SelectedTarget != null;
    public bool HasTargets => Targets.Count > 0;
    public bool IsOnline => EnvironmentUtils.HasInternet;

    /// <summary>
    /// Re-checks connectivity, then raises a change for IsOnline so bindings read the new value.
    /// </summary>
    public async Task RefreshOnlineAsync()
    {
        await EnvironmentUtils.CheckForInternet();
        OnPropertyChanged(nameof(IsOnline));
    }

    /// <summary>The recording on screen is the one being edited, and the clock playing it counts.</summary>
    public bool CursorLinkActive => SelectedTarget != null && _host.CursorSeconds != null;

    /// <summary>True when the chosen recording has audio the editor can pull in.</summary>
    public bool CanLoadFromTarget => SelectedTarget?.HasAudio == true;

    public string LoadFromTargetText => SelectedTarget == null
        ? "Load recording audio"
        : $"Load audio from {SelectedTarget.DisplayName}";

    /// <summary>True when that recording still has the project it was built in.</summary>
    public bool CanReopenProject => SelectedTarget?.SoundProject != null;

    /// <summary>The prompt that opens the editor is only shown when there is nothing at all for that recording yet.</summary>
    public bool ShowBuildPrompt => !HasClips && !CanLoadFromTarget && !CanReopenProject;

    public string ReopenProjectText => SelectedTarget == null
        ? "Reopen project"
        : $"Reopen the project for {SelectedTarget.DisplayName}";
    public string KeepEditableCopyText
    {
        get
        {
            if (!HasClips) return "Keep editable copy in project file";
            long size = SoundProjectSerializer.EstimateSize(Project);
            // Example: 2,500,000 bytes shows "2.5 MB". For 400 bytes, integer division gives 0,
            // and Math.Max raises it to "1 KB".
            string text = size >= 1_000_000 ? $"{size / 1_000_000.0:0.0} MB" : $"{Math.Max(1, size / 1000)} KB";
            return $"Keep editable copy in project file (about {text})";
        }
    }

    /// <summary>
    /// 0 without a target. ScrollMaximum and ZoomToFit treat the program's length as part of the
    /// span to show.
    /// </summary>
    public double ProgramSeconds => SelectedTarget?.ProgramSeconds ?? 0;
    public string PlayheadText => FormatTime(Playhead, precise: true);
    public string DurationText => HasClips ? "Length " + FormatTime(Project.Duration, precise: true) : "";

    public string EstimatedSizeText
    {
        get
        {
            if (!HasClips) return "";
            // kbps × 1000 / 8 gives bytes per second. Example: 60 s at 128 kbps is 960,000 bytes,
            // which shows "about 960 KB". The estimate does not depend on Mono.
            double bytes = Project.Duration * Bitrate * 1000 / 8.0;
            return bytes >= 1_000_000 ? $"about {bytes / 1_000_000:0.0} MB" : $"about {Math.Max(1, bytes / 1000):0} KB";
        }
    }

    public string ApplyTooltip => CanEncodeMp3
        ? "Replace the audio on the chosen recording with this mix"
        : Mp3Encoder.UnavailableReason ?? "";

    /// <summary>Seconds visible at the current zoom.</summary>
    public double VisibleSeconds => ViewportWidth / PixelsPerSecond;

    /// <summary>How far the timeline can scroll. There is always room past the end of the audio.</summary>
    public double ScrollMaximum => Math.Max(0, Math.Max(Project.Duration, ProgramSeconds) + VisibleSeconds * 0.5 - VisibleSeconds);

    /// <summary>
    /// TimeToX and XToTime are inverses. At 100 px/s scrolled to 2 s, 5 s maps to x = 300, and x =
    /// 300 maps back to 5 s.
    /// </summary>
    public double TimeToX(double seconds) => (seconds - ScrollSeconds) * PixelsPerSecond;
    public double XToTime(double x) => x / PixelsPerSecond + ScrollSeconds;

    /// <summary>Snaps to a clip edge within 8 pixels so a new sound can start exactly where another ends.</summary>
    public const double SnapPixels = 8;

    /// <summary>
    /// Collects every clip start and end and picks the nearest. The 8 px window is converted to
    /// seconds, so it feels the same at any zoom. At 100 px/s it is 0.08 s, so 2.05 s snaps to an
    /// edge at 2.0. At 4000 px/s it is 0.002 s. With no clips, the time is returned unchanged.
    /// </summary>
    public double SnapPlayhead(double seconds)
    {
        List<double> edges = Project.AllClips.SelectMany(c => new[] { c.Start, c.End }).ToList();
        if (edges.Count == 0) return seconds;
        double nearest = edges.OrderBy(edge => Math.Abs(edge - seconds)).First();
        return Math.Abs(nearest - seconds) <= SnapPixels / PixelsPerSecond ? nearest : seconds;
    }

    public static string FormatTime(double seconds, bool precise = true) => TimeRuler.FormatTime(seconds, precise);

    // -- property changes -----------------------------------------------------

    partial void OnSelectedTargetChanged(AudioTarget? value)
    {
        // Every property derived from SelectedTarget is raised again here. RefreshTargets calls
        // this directly even when the target is unchanged, so a changed program length or audio
        // state shows up.
        OnPropertyChanged(nameof(ProgramSeconds));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanLoadFromTarget));
        OnPropertyChanged(nameof(LoadFromTargetText));
        OnPropertyChanged(nameof(CanReopenProject));
        OnPropertyChanged(nameof(ReopenProjectText));
        OnPropertyChanged(nameof(ShowBuildPrompt));
        OnPropertyChanged(nameof(ScrollMaximum));
        ViewChanged?.Invoke();
    }

    partial void OnSelectedClipIdChanged(Guid? value)
    {
        // Selecting a clip also selects its track, so imports and cuts go to that track. Clearing
        // the selection leaves the track as it was.
        SoundTrack? track = SelectedClip is { } clip ? Project.TrackOf(clip) : null;
        if (track != null) SelectedTrackId = track.Id;
        Inspector.Refresh();
        OnPropertyChanged(nameof(HasSelection));
        ViewChanged?.Invoke();
    }

    partial void OnSelectedTrackIdChanged(Guid? value)
    {
        // Only the rows' IsSelected flags are updated. The row collection is not rebuilt.
        foreach (TrackRowViewModel row in Tracks) row.IsSelected = row.Track.Id == value;
    }

    partial void OnPlayheadChanged(double value)
    {
        OnPropertyChanged(nameof(PlayheadText));
        ViewChanged?.Invoke();
        // Every playhead move is offered to the host. SendCursorToProgram decides whether it is
        // actually sent.
        SendCursorToProgram(value);
    }

    partial void OnHoverTimeChanged(double? value) => ViewChanged?.Invoke();

    partial void OnPixelsPerSecondChanged(double value) => ViewUpdated();

    partial void OnScrollSecondsChanged(double value) => ViewChanged?.Invoke();

    partial void OnViewportWidthChanged(double value) => ViewUpdated();

    partial void OnBitrateChanged(int value) => OnPropertyChanged(nameof(EstimatedSizeText));

    partial void OnMasterLevelIndexChanged(int value)
    {
        // Bumps the version so the next play renders again, but records no undo and skips
        // NotifyProjectChanged. When Restore sets the index from a restored project, this runs
        // only if the index actually changes.
        Project.MasterLevel = value == 1 ? MasterLevel.Normalize : MasterLevel.PreventClipping;
        _projectVersion++;
        StopForEdit();
    }

    // -- project and history ------------------------------------------------

    public void RecordUndo(string? coalesceKey = null)
    {
        // Edit methods call this before changing Project, followed by NotifyProjectChanged
        // afterwards. The coalesce key is passed through to the history unchanged.
        _history.Record(Project, coalesceKey);
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    public void NotifyProjectChanged(bool tracksChanged = false)
    {
        _projectVersion++;
        // Any edit makes the prepared preview stale, so playback stops.
        StopForEdit();
        if (tracksChanged) RebuildTracks();
        // Drops the selection when the selected clip no longer exists, for example after a delete
        // or an undo.
        if (SelectedClipId is { } id && SelectedClip == null) SelectedClipId = null;
        Inspector.Refresh();
        OnPropertyChanged(nameof(HasClips));
        OnPropertyChanged(nameof(ShowBuildPrompt));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(DurationText));
        OnPropertyChanged(nameof(EstimatedSizeText));
        OnPropertyChanged(nameof(KeepEditableCopyText));
        OnPropertyChanged(nameof(ScrollMaximum));
        ProjectChanged?.Invoke();
    }

    private void RebuildTracks()
    {
        // Row view models are created fresh. The selected track is kept if it still exists;
        // otherwise the first track is selected.
        Tracks.Clear();
        foreach (SoundTrack track in Project.Tracks) Tracks.Add(new TrackRowViewModel(this, track));
        if (SelectedTrackId == null || Project.Tracks.All(t => t.Id != SelectedTrackId))
            SelectedTrackId = Project.Tracks.FirstOrDefault()?.Id;
        foreach (TrackRowViewModel row in Tracks) row.IsSelected = row.Track.Id == SelectedTrackId;
    }

    // -- playback and the shared clock ---------------------------------------

    /// <summary>Pulls the cursor along so the program and the editor always agree on where we are.</summary>
    private void SendCursorToProgram(double seconds)
    {
        // Skips echoes of the host's own cursor, and positions while playing, because the editor's
        // player drives the playhead then. Skips all positions when the cursor isn't linked. When
        // the program length is known, positions at or past its end stay local: with a 20 s
        // program, a playhead at 25 s is not sent.
        if (_takingProgramCursor || IsPlaying || !CursorLinkActive) return;
        double length = ProgramSeconds;
        if (length > 0 && seconds >= length) return;
        _host.MoveCursor(seconds);
    }

    private void OnProgramCursorMoved(double seconds)
    {
        // The 0.0005 s tolerance ignores the host reporting back the position the editor just
        // sent.
        if (IsPlaying || !CursorLinkActive || Math.Abs(seconds - Playhead) < 0.0005) return;
        TakeProgramCursor(seconds);
    }

    private void TakeProgramCursor(double seconds)
    {
        _takingProgramCursor = true;
        // try/finally keeps the flag from staying true if a property-change handler throws.
        try { Playhead = seconds; }
        finally { _takingProgramCursor = false; }
        // Scrolls only when the playhead is off screen, placing it a quarter into the view.
        // Example: 10 visible seconds, cursor at 40 s and ScrollMaximum 25. The scroll becomes
        // Clamp(37.5, 0, 40) = 37.5, because the upper bound takes the larger of the two.
        if (Playhead < ScrollSeconds || Playhead > ScrollSeconds + VisibleSeconds)
            ScrollSeconds = Math.Clamp(Playhead - VisibleSeconds * 0.25, 0, Math.Max(ScrollMaximum, Playhead));
    }

    private void ViewUpdated()
    {
        OnPropertyChanged(nameof(VisibleSeconds));
        OnPropertyChanged(nameof(ScrollMaximum));
        ViewChanged?.Invoke();
    }

    // -- targets and devices -------------------------------------------------

    public void SelectTargetFor(NortaRio.Contracts.Devices.IDeviceProgram device)
    {
        // Prefers the target on that device whose recording matches the one on the shared
        // timeline, then any target on that device, and otherwise keeps the current choice.
        RefreshTargets();
        int? showing = SharedTimelineState.SelectedRecording?.KnownRecordingId;
        SelectedTarget = Targets.FirstOrDefault(t => t.Device == device && t.Recording.KnownRecordingId == showing)
            ?? Targets.FirstOrDefault(t => t.Device == device)
            ?? SelectedTarget;
    }

    public void RefreshTargets()
    {
        IReadOnlyList<AudioTarget> fresh = _host.AudioTargets;
        // Rebuilds the list only when it differs in content or order. The selection is kept if it
        // is still listed; otherwise it falls to the host's current target.
        if (!fresh.SequenceEqual(Targets))
        {
            AudioTarget? keep = SelectedTarget;
            Targets.Clear();
            foreach (AudioTarget target in fresh) Targets.Add(target);
            SelectedTarget = keep != null && fresh.Contains(keep) ? keep : _host.CurrentAudioTarget;
        }
        OnSelectedTargetChanged(SelectedTarget);
        OnPropertyChanged(nameof(HasTargets));
    }

    private void OnProgramChanged(string? deviceId)
    {
        // A null device id refreshes for any change. Otherwise only a change to the selected
        // target's device refreshes.
        if (deviceId == null || deviceId == SelectedTarget?.Device.Hardware.DeviceId)
            RefreshTargets();
    }

    // -- zoom and scroll -----------------------------------------------------

    public void ZoomAround(double factor, double anchorX)
    {
        // Keeps the time under anchorX fixed. Example: 100 px/s, scroll 10, anchor 200 gives a
        // time of 12. Zooming by 2 gives 200 px/s, and a scroll of 12 − 200/200 = 11.
        // ScrollMaximum is read after the zoom change, so the clamp uses the new visible span.
        double timeAtAnchor = XToTime(anchorX);
        PixelsPerSecond = Math.Clamp(PixelsPerSecond * factor, MinPixelsPerSecond, MaxPixelsPerSecond);
        ScrollSeconds = Math.Clamp(timeAtAnchor - anchorX / PixelsPerSecond, 0, ScrollMaximum);
    }

    /// <summary>
    /// Zooms around the playhead when it is on screen, otherwise around the viewport's centre.
    /// </summary>
    public void ZoomIn() => ZoomAround(1.5, TimeToX(Playhead) is var x && x >= 0 && x <= ViewportWidth ? x : ViewportWidth / 2);
    public void ZoomOut() => ZoomAround(1 / 1.5, TimeToX(Playhead) is var x && x >= 0 && x <= ViewportWidth ? x : ViewportWidth / 2);

    public void ZoomToFit()
    {
        double span = Math.Max(Project.Duration, ProgramSeconds);
        if (span <= 0 || ViewportWidth <= 0) return;
        // Leaves a 5% margin. Example: 800 px and 40 s give 19 px/s. Nothing happens with an empty
        // span or zero width.
        PixelsPerSecond = Math.Clamp(ViewportWidth * 0.95 / span, MinPixelsPerSecond, MaxPixelsPerSecond);
        ScrollSeconds = 0;
    }

    public void ScrollBy(double seconds) => ScrollSeconds = Math.Clamp(ScrollSeconds + seconds, 0, ScrollMaximum);

    // -- importing and loading -----------------------------------------------

    public async Task ImportFilesAsync(IReadOnlyList<string> paths, double? at = null, int? trackIndex = null)
    {
        // Files are read and decoded one at a time on a background thread. A failed file is logged
        // and listed without stopping the rest. Successes are added together in one AddSources
        // call, so one undo step covers them. Failures are reported in one dialog after the busy
        // state ends.
        if (paths.Count == 0) return;
        bool wasEmpty = !HasClips;
        List<string> failed = [];
        List<SoundSource> loaded = [];
        await RunBusyAsync(paths.Count == 1 ? $"Loading {Path.GetFileName(paths[0])}..." : $"Loading {paths.Count} sounds...", async () =>
        {
            foreach (string path in paths)
            {
                try
                {
                    string name = Path.GetFileNameWithoutExtension(path);
                    loaded.Add(await Task.Run(() => SoundSource.FromFile(name, File.ReadAllBytes(path))));
                }
                catch (Exception ex)
                {
                    LoggingService.GetLogger().Warning(ex, "Sound Editor couldn't import {Path}", path);
                    failed.Add(Path.GetFileName(path));
                }
            }
        });
        if (loaded.Count > 0) AddSources(loaded, at ?? Playhead, trackIndex);
        if (failed.Count > 0 && _window != null)
            await ConfirmDialog.TellAsync(_window, "Some sounds couldn't be opened",
                "These files aren't audio this editor can read (MP3, WAV or OGG):\n\n" + string.Join("\n", failed));
        // Fits the view only when the editor was empty and something loaded.
        if (wasEmpty && loaded.Count > 0) ZoomToFit();
    }

    /// <summary>Reopens what was saved with the recording instead of building it again from the extracted audio.</summary>
    public async Task ReopenProjectAsync()
    {
        AudioTarget? target = SelectedTarget;
        if (target?.SoundProject is null || _window is null) return;
        // Asks only when there is unsent work. Cancel leaves everything as it is. The dialog's
        // promise of undo holds because LoadSavedProjectAsync records undo by default.
        if (HasUnsentWork && !await ConfirmDialog.AskAsync(_window, "Replace what's here?",
                $"Reopening the project for {target.DisplayName} replaces what's in the editor now. You can undo it.",
                "Reopen", "Cancel"))
            return;
        await LoadSavedProjectAsync(target);
    }

    public async Task LoadChosenRecordingAsync()
    {
        AudioTarget? target = SelectedTarget;
        // Runs only on an empty editor. A saved project is preferred, and the raw audio is used
        // when that yields no clips. Undo is not recorded, so this first load cannot be undone
        // back to an empty editor.
        if (HasClips || target == null) return;
        if (target.SoundProject != null) await LoadSavedProjectAsync(target, recordUndo: false);
        if (!HasClips && target.HasAudio)
        {
            await LoadTargetAudioAsync(target, recordUndo: false);
            // The loaded audio matches what the target holds, so nothing counts as unsent.
            _sentVersion = _projectVersion; // this is what's on the target
        }
    }

    private async Task LoadSavedProjectAsync(AudioTarget target, bool recordUndo = true)
    {
        (SoundProject project, Mp3EncoderOptions output) = (null!, null!);
        try
        {
            // A read failure is logged and reported, and the editor is left unchanged.
            await RunBusyAsync($"Opening {target.DisplayName}...", async () =>
                (project, output) = await Task.Run(() => SoundProjectSerializer.FromData(target.SoundProject!)));
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Sound Editor couldn't reopen the project for {Target}", target.DisplayName);
            if (_window is not null) await ConfirmDialog.TellAsync(_window, "Couldn't reopen the project",
                "The saved project couldn't be read. The recording's audio is still there.");
            return;
        }
        if (project is null || output is null) return;
        // Stops before the swap, records undo of the current project, and takes the saved output
        // settings before Restore replaces the project.
        Stop();
        if (recordUndo) RecordUndo();
        Bitrate = output.BitrateKbps;
        Mono = output.Mono;
        SelectedClipId = null;
        Restore(project);
        // Must follow Restore, because Restore bumps _projectVersion through NotifyProjectChanged.
        _sentVersion = _projectVersion; // what's here came from the program
        Status = $"Reopened the project for {target.DisplayName}.";
        ZoomToFit();
    }

    public async Task LoadFromTargetAsync()
    {
        if (SelectedTarget is { } target) await LoadTargetAudioAsync(target, recordUndo: true);
    }

    private async Task LoadTargetAudioAsync(AudioTarget target, bool recordUndo)
    {
        // Does nothing when the target carries no audio bytes.
        byte[]? audio = target.Data?.AudioData;
        if (audio is null) return;
        bool wasEmpty = !HasClips;
        try
        {
            SoundSource? source = null;
            await RunBusyAsync($"Loading {target.DisplayName}...", async () =>
                source = await Task.Run(() => SoundSource.FromFile(target.DisplayName, audio)));
            // Placed at 0 on an empty editor, otherwise at the playhead. AddSources sits inside
            // the try, so its failure is reported too.
            AddSources([source!], start: wasEmpty ? 0 : Playhead, trackIndex: null, recordUndo);
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Warning(ex, "Sound Editor couldn't load the audio from {Target}", target.DisplayName);
            if (_window != null)
                await ConfirmDialog.TellAsync(_window, "Couldn't load that audio", "The recording's audio couldn't be read.");
        }
        if (wasEmpty) ZoomToFit();
    }

    /// <summary>Places one clip per source on one track, stacked end to end, then selects the last.</summary>
    private void AddSources(IReadOnlyList<SoundSource> sources, double start, int? trackIndex, bool recordUndo = true)
    {
        if (recordUndo) RecordUndo();
        // An empty project always starts at 0. Otherwise negative times are raised to 0.
        start = HasClips ? Math.Max(0, start) : 0;
        // The clips are laid end to end, so the overlap test uses their combined length.
        double length = sources.Sum(s => s.DurationSeconds);

        // The track to put it on: the one asked for, a fresh one when asked
        // for one past the last, else the current one. A fresh one is used
        // when the sound would overlap what is already there.
        SoundTrack track = trackIndex is { } index && index >= 0 && index < Project.Tracks.Count ? Project.Tracks[index]
            : trackIndex == Project.Tracks.Count ? Project.AddTrack()
            : SelectedTrack ?? Project.AddTrack();
        // The test is half-open, so a clip ending exactly at start does not count. A clip at 0–5
        // lets a 3 s sound at 5 share the track.
        if (track.Clips.Any(c => c.Start < start + length && c.End > start)) track = Project.AddTrack();

        SoundClip? last = null;
        foreach (SoundSource source in sources)
        {
            Project.AddSource(source);
            SoundClip clip = SoundClip.For(source, start);
            track.Clips.Add(clip);
            // Each following clip starts where the previous one ended.
            start = clip.End;
            last = clip;
        }
        SelectedTrackId = track.Id;
        NotifyProjectChanged(tracksChanged: true);
        // Selected after NotifyProjectChanged, so the rows are rebuilt before the inspector
        // refreshes for the new clip.
        SelectedClipId = last?.Id;
    }

    /// <summary>Places a sound generated on the editor's own controls at the given time.</summary>
    public SoundClip AddGeneratedSound(SoundSource source, double at)
    {
        bool wasEmpty = !HasClips;
        RecordUndo();
        Project.AddSource(source);
        // Gets its own new track, unless the editor is empty and still has its single starting
        // track.
        SoundTrack track = wasEmpty && Project.Tracks.Count == 1 ? Project.Tracks[0] : Project.AddTrack();
        // Names over 24 characters become their first 23, trimmed, plus an ellipsis. A
        // 30-character name shows 23 characters and "…".
        track.Name = source.Name.Length > 24 ? source.Name.Substring(0, 23).TrimEnd() + "…" : source.Name;
        SoundClip clip = SoundClip.For(source, wasEmpty ? 0 : Math.Max(0, at));
        track.Clips.Add(clip);
        SelectedTrackId = track.Id;
        NotifyProjectChanged(tracksChanged: true);
        SelectedClipId = clip.Id;
        ShowAddedClip(clip, wasEmpty);
        Status = $"Added \"{source.Name}\" on {track.Name} at {FormatTime(clip.Start, precise: true)}.";
        return clip;
    }

    /// <summary>Puts a take from the recorder down as a clip at the given time, on the given track if it is still there.</summary>
    public void AddRecording(SoundSource source, double at, Guid? trackId)
    {
        bool wasEmpty = !HasClips;
        // FindIndex gives -1 for a missing or null id. AddSources then receives null and uses the
        // selected track.
        int index = Project.Tracks.FindIndex(t => t.Id == trackId);
        AddSources([source], at, index < 0 ? null : index);
        // AddSources selected the new clip, so SelectedClip is that clip here.
        if (SelectedClip is not { } clip) return;
        ShowAddedClip(clip, wasEmpty);
        Status = $"Added \"{source.Name}\" on {Project.TrackOf(clip)?.Name} at {FormatTime(clip.Start, precise: true)}.";
    }

    private void ShowAddedClip(SoundClip clip, bool wasEmpty)
    {
        // An empty editor zooms to fit. Otherwise the view scrolls only when the clip's start is
        // off screen, placing it a tenth into the view.
        if (wasEmpty)
        {
            ZoomToFit();
            return;
        }
        if (clip.Start < ScrollSeconds || clip.Start > ScrollSeconds + VisibleSeconds)
            ScrollSeconds = Math.Clamp(clip.Start - VisibleSeconds * 0.1, 0, Math.Max(ScrollMaximum, clip.Start));
    }

    // -- tracks, cutting and deleting ----------------------------------------

    public void AddTrack()
    {
        RecordUndo();
        SelectedTrackId = Project.AddTrack().Id;
        NotifyProjectChanged(tracksChanged: true);
    }

    public void RemoveTrack(SoundTrack track)
    {
        RecordUndo();
        Project.Tracks.Remove(track);
        // The project is never left without a track.
        if (Project.Tracks.Count == 0) Project.AddTrack();
        NotifyProjectChanged(tracksChanged: true);
    }

    public void CutAtPlayhead()
    {
        // Prefers the selected clip when the playhead lies strictly inside it, otherwise the first
        // such clip on the selected track. Strict comparisons mean a playhead on an edge cuts
        // nothing.
        SoundClip? clip = SelectedClip is { } s && s.Start < Playhead && s.End > Playhead ? s
            : SelectedTrack?.Clips.FirstOrDefault(c => c.Start < Playhead && c.End > Playhead);
        if (clip == null) { Status = "Put the playhead over a clip to cut it."; return; }
        RecordUndo();
        SoundClip? right = clip.SplitAt(Playhead);
        if (right == null) return;
        // The right half joins the same track and becomes the selection.
        Project.TrackOf(clip)!.Clips.Add(right);
        NotifyProjectChanged();
        SelectedClipId = right.Id;
    }

    public void DuplicateSelected()
    {
        if (SelectedClip is not { } clip) return;
        RecordUndo();
        SoundClip copy = clip.Clone(keepId: false);
        // The copy follows the original. Example: a clip at 2–4 and another at 5–7 give a copy at
        // 4–6, which overlaps, so it moves to a new track.
        copy.Start = clip.End;
        SoundTrack track = Project.TrackOf(clip)!;
        if (track.Clips.Any(c => c.Start < copy.End && c.End > copy.Start))
        {
            track = Project.AddTrack();
            // This first notify rebuilds the rows for the new track before the copy is added.
            NotifyProjectChanged(tracksChanged: true);
        }
        track.Clips.Add(copy);
        NotifyProjectChanged();
        SelectedClipId = copy.Id;
    }

    public void DeleteSelected()
    {
        if (SelectedClip is not { } clip) return;
        RecordUndo();
        Project.TrackOf(clip)?.Clips.Remove(clip);
        SelectedClipId = null;
        NotifyProjectChanged();
    }

    public void ToggleReverseSelected()
    {
        if (SelectedClip is not { } clip) return;
        RecordUndo();
        clip.Reverse = !clip.Reverse;
        NotifyProjectChanged();
    }

    public async Task ClearAsync()
    {
        if (!HasClips) return;
        if (_window != null && !await ConfirmDialog.AskAsync(_window, "Start over?",
                "This removes every clip and track. You can undo it.", "Clear", "Cancel"))
            return;
        RecordUndo();
        // Playback stops before clearing, and undo is recorded first, so Undo brings every track
        // back.
        Stop();
        Project.Tracks.Clear();
        Project.AddTrack();
        Playhead = 0;
        SelectedClipId = null;
        NotifyProjectChanged(tracksChanged: true);
    }

    // -- undo / redo ----------------------------------------------------------

    public void Undo() => Restore(_history.Undo(Project));
    public void Redo() => Restore(_history.Redo(Project));

    private void Restore(SoundProject? project)
    {
        if (project == null) return;
        Project = project;
        // Keeps the master level picker in step with the restored project.
        MasterLevelIndex = project.MasterLevel == MasterLevel.Normalize ? 1 : 0;
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        NotifyProjectChanged(tracksChanged: true);
    }

    // -- playback -------------------------------------------------------------

    public async Task TogglePlayAsync()
    {
        if (IsPlaying) { Pause(); return; }
        if (!HasClips) return;
        // Renders only when the project changed since the last render. The clone is rendered in
        // the background, isolated from later edits. The version is captured first, so an edit
        // during rendering leaves _previewVersion behind and the next play renders again.
        if (_previewVersion != _projectVersion)
        {
            int version = _projectVersion;
            SoundProject snapshot = Project.Clone();
            byte[]? wav = null;
            await RunBusyAsync("Preparing preview...", async () =>
            {
                PcmBuffer mix = await Task.Run(() => _renderer.Render(snapshot));
                _previewDuration = mix.DurationSeconds;
                wav = await Task.Run(() => WavWriter.ToBytes(mix));
                await _player.Initialize(wav);
            });
            _previewVersion = version;
        }
        // Within 10 ms of the end, play restarts from 0.
        if (Playhead >= _previewDuration - 0.01) Playhead = 0;
        _host.StopPlayback();
        _playStartedAt = Playhead;
        // The player takes its position in milliseconds.
        await _player.PlayAsync((long)(Playhead * 1000));
        IsPlaying = true;
    }

    /// <summary>Changing the sound is not possible while it is playing what was there before.</summary>
    private void StopForEdit()
    {
        // Called by every edit, so nothing plays a mix that no longer matches the project.
        if (!IsPlaying) return;
        Stop();
        Status = "Playback stopped because the sound was changed. Press Play to hear it.";
    }

    public void Stop()
    {
        if (!IsPlaying) return;
        _player.Stop();
        IsPlaying = false;
        // Set after IsPlaying is false, so OnPlayheadChanged sends the start position to the host.
        Playhead = _playStartedAt;
    }

    public void Pause()
    {
        if (!IsPlaying) return;
        _player.Stop();
        IsPlaying = false;
        // Nothing was sent during playback, so the paused position goes to the host here.
        SendCursorToProgram(Playhead);
    }

    private void OnPlaybackTime(object? sender, long ms)
    {
        // Ignores ticks that arrive after stopping.
        if (!IsPlaying) return;
        double seconds = ms / 1000.0;
        if (seconds >= _previewDuration) { Stop(); return; }
        Playhead = seconds;
        // Follow-scrolls once the playhead passes 90% of the view, putting it back at 10%.
        if (Playhead > ScrollSeconds + VisibleSeconds * 0.9 || Playhead < ScrollSeconds)
            ScrollSeconds = Math.Clamp(Playhead - VisibleSeconds * 0.1, 0, Math.Max(ScrollMaximum, Playhead));
    }

    // -- output ---------------------------------------------------------------

    private Mp3EncoderOptions EncoderOptions => new()
    {
        BitrateKbps = Bitrate,
        Mono = Mono,
    };

    /// <summary>Replaces the chosen recording's audio, so it can be played from the program or saved.</summary>
    public async Task ApplyToTargetAsync()
    {
        // Checks run in order: a target, clips and a window; an encoder; the target still listed
        // by the host; then confirmation only if there is audio to overwrite.
        AudioTarget? target = SelectedTarget;
        if (target is null || !HasClips || _window is null) return;
        if (!Mp3Encoder.IsAvailable)
        {
            await ConfirmDialog.TellAsync(_window, "MP3 encoding isn't available", Mp3Encoder.UnavailableReason ?? "");
            return;
        }
        if (!_host.AudioTargets.Contains(target))
        {
            RefreshTargets();
            await ConfirmDialog.TellAsync(_window, "That recording is gone",
                $"{target.DisplayName} isn't in the open program any more. Choose another recording.");
            return;
        }
        if (target.HasAudio && !await ConfirmDialog.AskAsync(_window, "Replace this audio?",
                $"The audio on {target.DisplayName} will be replaced with this mix.", "Replace", "Cancel"))
            return;

        Stop();
        // The snapshot, options and keep flag are captured before encoding, so edits made while
        // busy don't reach the output.
        SoundProject snapshot = Project.Clone();
        Mp3EncoderOptions options = EncoderOptions;
        bool keepProject = KeepEditableCopy;
        byte[]? mp3 = null;
        SoundProjectData? projectData = null;
        try
        {
            await RunBusyAsync("Creating MP3...", async () =>
            {
                mp3 = await Task.Run(() => Mp3Encoder.Encode(_renderer.Render(snapshot), options));
                if (keepProject)
                {
                    BusyText = "Saving an editable copy...";
                    projectData = await Task.Run(() => SoundProjectSerializer.ToData(snapshot, options, mp3));
                }
            });
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Sound Editor failed to encode for {Target}", target.DisplayName);
            await ConfirmDialog.TellAsync(_window, "Couldn't create the MP3", ex.Message);
            return;
        }
        _host.ApplyAudio(target, mp3!, projectData);
        // On success the mix counts as sent. The target now has audio and possibly a project, so
        // those properties are raised again.
        _sentVersion = _projectVersion;
        OnPropertyChanged(nameof(CanLoadFromTarget));
        OnPropertyChanged(nameof(CanReopenProject));
        OnPropertyChanged(nameof(ShowBuildPrompt));
        string note = $"Added to {target.DisplayName}. Save your program to keep it.";
        double programLength = target.ProgramSeconds;
        // Warns when the mix is over 50 ms longer than the program. A 23 s mix on a 20 s program
        // reports 3 s unheard.
        if (programLength > 0 && snapshot.Duration > programLength + 0.05)
            note += $" The sound runs {FormatTime(snapshot.Duration - programLength, precise: true)} past the end " +
                    "of the program, so that part won't be heard unless the program is made longer.";
        Status = note;
    }

    public async Task ExportMp3Async()
    {
        if (!HasClips || _window is null) return;
        if (!Mp3Encoder.IsAvailable)
        {
            await ConfirmDialog.TellAsync(_window, "MP3 encoding isn't available", Mp3Encoder.UnavailableReason ?? "");
            return;
        }
        string? path = await FileDialogService.SaveFileAsync("Export MP3", SuggestedFileName() + ".mp3", "MP3 Audio", ["*.mp3"]);
        if (path == null) return;
        SoundProject snapshot = Project.Clone();
        Mp3EncoderOptions options = EncoderOptions;
        await ExportAsync(path, "Creating MP3...", () => Mp3Encoder.Encode(_renderer.Render(snapshot), options));
    }

    public async Task ExportWavAsync()
    {
        if (!HasClips || _window is null) return;
        string? path = await FileDialogService.SaveFileAsync("Export WAV", SuggestedFileName() + ".wav", "WAV Audio", ["*.wav"]);
        if (path == null) return;
        SoundProject snapshot = Project.Clone();
        await ExportAsync(path, "Creating WAV...", () => WavWriter.ToBytes(_renderer.Render(snapshot)));
    }

    private async Task ExportAsync(string path, string busyText, Func<byte[]> encode)
    {
        // Captured before encoding, so edits made during the export still count as unsent
        // afterwards.
        int version = _projectVersion;
        try
        {
            await RunBusyAsync(busyText, async () => await File.WriteAllBytesAsync(path, await Task.Run(encode)));
            _sentVersion = version;
            Status = $"Saved {Path.GetFileName(path)}.";
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Sound Editor failed to export {Path}", path);
            await ConfirmDialog.TellAsync(_window, "Couldn't save the file", ex.Message);
        }
    }

    private string SuggestedFileName()
    {
        // Uses the one distinct clip name if there is exactly one, otherwise "Sound". Characters
        // invalid in file names become underscores.
        List<string> names = Project.AllClips.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        string name = names.Count == 1 ? names[0] : "Sound";
        return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    }

    private async Task RunBusyAsync(string text, Func<Task> work)
    {
        BusyText = text;
        IsBusy = true;
        // IsBusy clears even on failure. Exceptions still reach the caller.
        try { await work(); }
        finally { IsBusy = false; }
    }

    // -- lifecycle ------------------------------------------------------------

    public void Dispose()
    {
        // Repeat calls do nothing. Unsubscribing stops the host and player from calling into this
        // object after disposal.
        if (_disposed) return;
        _disposed = true;
        _host.ProgramChanged -= OnProgramChanged;
        _host.CursorMoved -= OnProgramCursorMoved;
        _player.TimeUpdated -= OnPlaybackTime;
        _player.Stop();
        _player.Dispose();
    }
}
