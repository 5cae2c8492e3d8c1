using System;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Controls;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.Audio;
using NortaRio.Services.History;
using NortaRio.Utils;
using NortaRio.ViewModels;
using NortaRio.ViewModels.Controls;
using Avalonia.Controls;
using Avalonia.Threading;

namespace NortaRio.Tools
{
    /// <summary>
    /// <see cref="IToolHost"/> backed by the main program window: reads the current song,
    /// its audio/DMX tapes, and the shared cursor; writes audio/DMX back with history and rerender.
    /// </summary>
    public sealed class MainProgramToolHost : IToolHost
    {
        /// <summary>
        /// Only the window reference is held; the view model and program are read from its
        /// DataContext on every access, so they follow a swapped song.
        /// </summary>
        private readonly Window _window;

        public event Action<string> ProgramChanged;

        public event Action<double> CursorMoved;

        public event Action<RecordingInfo> RecordingShown;

        public MainProgramToolHost(Window window)
        {
            _window = window;

            // A length change passes the device id through; the other refreshes pass null, meaning
            // the whole program may have changed.
            PubSubService.Subscribe<string>(PubSubService.RECORDING_LENGTH_CHANGED, deviceId => ProgramChanged?.Invoke(deviceId));
            // Removal is posted at Background priority so listeners rebuild targets after the
            // removal has finished and the device no longer appears.
            PubSubService.Subscribe<string>(PubSubService.DEVICE_REMOVED, deviceId =>
                Dispatcher.UIThread.Post(() => ProgramChanged?.Invoke(null), DispatcherPriority.Background));
            _window.DataContextChanged += OnWindowDataContextChanged;

            // Variation switches don't move the cursor, so refresh both the program and the shown recording explicitly.
            SharedTimelineState.OnCursorTimeChange += OnTimelineCursorChanged;
            SharedTimelineState.SelectedRecordingChanged += OnSharedSelectedRecordingChanged;
            SharedTimelineState.SelectedVariationChanged += OnSharedSelectedVariationChanged;
        }

        private void OnWindowDataContextChanged(object sender, EventArgs e) => ProgramChanged?.Invoke(null);

        /// <summary>
        /// The timeline cursor is in milliseconds; tools receive seconds, e.g. 2500 ms becomes 2.5.
        /// </summary>
        private void OnTimelineCursorChanged(object sender, long ms) => CursorMoved?.Invoke(ms / 1000d);

        private void OnSharedSelectedRecordingChanged(object _, RecordingInfo recording) => RecordingShown?.Invoke(recording);

        private void OnSharedSelectedVariationChanged(object sender, int variation)
        {
            // A variation switch changes which tape each target's Data resolves to, so targets
            // must be rebuilt as well as the shown recording re-sent.
            ProgramChanged?.Invoke(null);
            RecordingShown?.Invoke(SharedTimelineState.SelectedRecording);
        }

        /// <summary>
        /// The variation of the recording the device currently shows, or 0 when the recording isn't the selected one.
        /// </summary>
        public int VariationShownFor(IDeviceProgram device, RecordingInfo recording) =>
            SharedTimelineState.SelectedRecording?.KnownRecordingId == recording.KnownRecordingId
                ? SharedTimelineState.ShownRecordingOf(device)?.VariationNumber ?? 0
                : 0;

        /// <summary>
        /// The shared cursor in seconds, or <see langword="null"/> when no song is loaded.
        /// </summary>
        public double? CursorSeconds => Program != null ? SharedTimelineState.CursorTime / 1000d : null;

        private MainProgramViewModel ViewModel => _window.DataContext as MainProgramViewModel;

        public Window Owner => _window;

        public AbyssProgram Program => ViewModel?.Program;

        /// <summary>
        /// Audio-capable device audio targets in the current song.
        /// </summary>
        /// <returns>
        /// Editable audio targets: for each audio-capable device, one per <see cref="Recording"/> defined
        /// on both the hardware and the device whose shown variation exists.
        /// </returns>
        public IReadOnlyList<AudioTarget> AudioTargets =>
            Program?.Devices
                .Where(d => d.Hardware.HasAudio)
                .SelectMany(d => d.Hardware.AvailableRecordingInfo
                    .Where(info => d.Recordings.Any(r => r.KnownRecordingId == info.KnownRecordingId))
                    .Select(info => new AudioTarget(d, info, VariationShownFor(d, info)))
                    .Where(target => target.Data != null))
                .ToList() ?? [];

        /// <summary>
        /// The selected device's audio target for the selected recording — or else any audio target for that
        /// recording, or else the first audio target.
        /// </summary>
        public AudioTarget CurrentAudioTarget
        {
            get
            {
                // Read once so all three fallbacks search the same snapshot instead of rebuilding
                // the list each time.
                var targets = AudioTargets;
                var device = ViewModel?.SelectedDevice?.DeviceProgramInfo;
                var recording = SharedTimelineState.SelectedRecording;

                // A null selected recording matches only targets whose id compares equal to null,
                // so normally this drops to the first target; an empty list yields null.
                return targets.FirstOrDefault(t => t.Device == device && t.Recording.KnownRecordingId == recording?.KnownRecordingId)
                    ?? targets.FirstOrDefault(t => t.Recording.KnownRecordingId == recording?.KnownRecordingId)
                    ?? targets.FirstOrDefault();
            }
        }

        public void StopPlayback() => PubSubService.Publish(PubSubService.STOP_PLAYING);

        public void MoveCursor(double seconds)
        {
            // Negative times clamp to zero and rounding avoids truncating, e.g. 1.2346 s becomes
            // 1235 ms.
            var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
            // Skipping an unchanged position avoids stopping playback and raising cursor events
            // for nothing.
            if (ms == SharedTimelineState.CursorTime)
                return;

            // The video lags a moved cursor until played again — keep them from silently drifting apart.
            StopPlayback();
            SharedTimelineState.SetCursorTime(ms, true);
        }

        public void ApplyAudio(AudioTarget target, byte[] mp3, SoundProjectData soundProject = null)
        {
            var recording = target.Data;
            if (recording == null)
                return;

            // History captures the audio and the end frame before they are overwritten, so undo
            // restores both, including a length set below.
            var edit = new TimelineEdit("Apply Sound Editor Audio", target.Device, recording);
            edit.Parts.Add(new AudioPart(recording));
            edit.Parts.Add(new EndFramePart(recording));
            TimelineHistory.Push(edit);

            recording.AudioData = mp3;
            recording.SoundProject = soundProject;
            // Clearing the path and decoded cache keeps stale audio from a previous file from
            // being used in place of the new bytes.
            recording.LocalAudioFilePath = string.Empty;
            recording.DecodedAudioData = null;

            WindowUtils.UnsavedChanges = true;

            // A 0-length recording takes the new audio's length; set it through the shown-aware path so the
            // shown device's own track moves too.
            if (recording.FinalFrame == 0)
            {
                // GetLengthInFrames receives the raw hardware FPS here, not the value clamped to
                // at least 1 by the target's Fps.
                var length = AudioDecodingService.GetLengthInFrames(mp3, target.Device.Hardware.FPS);
                // A zero or failed length leaves the recording at 0 frames rather than setting it.
                if (length > 0)
                    SetLength(target.Device, recording, length);
            }

            // AudioData reassignment doesn't PropertyChanged, so ask the device to re-render explicitly.
            PubSubService.Publish(PubSubService.RERENDER_AUDIO, target.Device.Hardware.DeviceId);
        }

        /// <summary>
        /// Automation-capable device DMX targets in the current song.
        /// </summary>
        public IReadOnlyList<DmxTarget> DmxTargets => Program?.Devices
                .Where(d => d.Hardware.HasDMX)
                .SelectMany(d => d.Hardware.AvailableRecordingInfo
                    .Where(info => d.Recordings.Any(r => r.KnownRecordingId == info.KnownRecordingId))
                    .Select(info => new DmxTarget(d, info, VariationShownFor(d, info)))
                    .Where(target => target.Data != null))
                .ToList() ?? [];

        /// <summary>
        /// The selected device's DMX target for the selected recording — or else any DMX target for that
        /// recording, or else the first DMX target.
        /// </summary>
        public DmxTarget CurrentDmxTarget
        {
            get
            {
                var targets = DmxTargets;
                var device = ViewModel?.SelectedDevice?.DeviceProgramInfo;
                var recording = SharedTimelineState.SelectedRecording;

                return targets.FirstOrDefault(t => t.Device == device && t.Recording.KnownRecordingId == recording?.KnownRecordingId)
                    ?? targets.FirstOrDefault(t => t.Recording.KnownRecordingId == recording?.KnownRecordingId)
                    ?? targets.FirstOrDefault();
            }
        }

        public void ShowRecording(RecordingInfo recording)
        {
            var viewModel = ViewModel;
            // Returning early when the recording is already selected avoids re-showing it and
            // raising selection events again.
            if (viewModel == null || SharedTimelineState.SelectedRecording?.KnownRecordingId == recording.KnownRecordingId)
                return;

            // Matching by id against the program's own list passes the program's instance to the
            // view model, not the caller's.
            var info = viewModel.Program.AvailableRecordings.FirstOrDefault(r => r.KnownRecordingId == recording.KnownRecordingId);
            if (info != null)
                viewModel.ShowRecording(info);
        }

        public void DmxChanged(DmxTarget target)
        {
            WindowUtils.UnsavedChanges = true;
            // Edits to DMX data are made by the caller in place; this only marks the song unsaved
            // and triggers a redraw.
            PubSubService.Publish(PubSubService.RERENDER_DEVICE, target.Device.Hardware.DeviceId);
        }

        public void SetRecordingLength(DmxTarget target, int finalFrame)
        {
            var recording = target.Data;
            if (recording == null)
                return;

            SetLength(target.Device, recording, finalFrame);
        }

        /// <summary>
        /// Set a recording's length; when the device's timeline currently shows that recording, its own
        /// timeline track takes the new length instead.
        /// </summary>
        /// <param name="device">The device that owns the recording.</param>
        /// <param name="recording">The recording being re-lengthed.</param>
        /// <param name="finalFrame">The new length in frames.</param>
        private void SetLength(IDeviceProgram device, Recording recording, int finalFrame)
        {
            // Out-of-range lengths are clamped to 0 through MaxFrames; e.g. with MaxFrames 1000,
            // 1500 becomes 1000.
            finalFrame = Math.Clamp(finalFrame, 0, device.Hardware.MaxFrames);
            if (recording.FinalFrame == finalFrame)
                return;

            // Only a MainProgram window can find device view models; any other owner always takes
            // the direct path.
            var shown = (Owner as MainProgram)?.FindDeviceViewModel(device);
            if (shown != null && shown.CurrentRecording == recording)
            {
                // The shown device's timeline state owns the length while displayed; setting it
                // there is expected to update the recording, so the direct write is skipped.
                shown.MyTimelineState.FinalFrame = finalFrame;
                return;
            }

            recording.FinalFrame = finalFrame;
            WindowUtils.UnsavedChanges = true;
            // Published so listeners, including this host's ProgramChanged, rebuild for the
            // re-lengthed device.
            PubSubService.Publish(PubSubService.RECORDING_LENGTH_CHANGED, device.Hardware.DeviceId);
        }

        /// <summary>
        /// Audio targets for one device — its own recordings, each at the variation it shows.
        /// </summary>
        private IEnumerable<AudioTarget> AudioTargetsFor(IDeviceProgram d) =>
            d.Hardware.AvailableRecordingInfo
                .Where(info => d.Recordings.Any(r => r.KnownRecordingId == info.KnownRecordingId))
                .Select(info => new AudioTarget(d, info, VariationShownFor(d, info)))
                .Where(target => target.Data != null);

        /// <summary>
        /// DMX targets for one device — its own recordings, each at the variation it shows.
        /// </summary>
        /// <param name="d">The device to evaluate.</param>
        private IEnumerable<DmxTarget> DmxTargetsFor(IDeviceProgram d) =>
            d.Hardware.AvailableRecordingInfo
                .Where(info => d.Recordings.Any(r => r.KnownRecordingId == info.KnownRecordingId))
                .Select(info => new DmxTarget(d, info, VariationShownFor(d, info)))
                .Where(target => target.Data != null);
    }
}
