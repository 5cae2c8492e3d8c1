using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NortaRio.Bridge;
using NortaRio.Bridge.AbyssBus;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Save;
using NortaRio.Devices;
using NortaRio.Logging;
using NortaRio.Models;
using NortaRio.Services;
using NortaRio.Services.Audio;
using NortaRio.ViewModels;
using NortaRio.Utils;
using NortaRio.Services.History;
using AvaloniaDialogs.Views;
using Avalonia.Threading;
using DialogHostAvalonia;
using Serilog.Core;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Reactive;

namespace NortaRio.ViewModels.Controls
{
    public partial class DeviceTimelineViewModel : ViewModelBase, IDisposable
    {
        private readonly MainProgramViewModel MasterVM;
        public TimelineState MyTimelineState { get; set; } = new TimelineState();
        [ObservableProperty] private int _selectedRecording;
        public IDeviceProgram DeviceProgramInfo { get; }
        public AbyssProgram Program => MasterVM.Program;

        [ObservableProperty]
        private bool _isActiveDevice;

        // Has this device now been found on the bus
        [ObservableProperty]
        private bool _isOnBus;

        // Is the bridge connected so the bus can be used - if so, show the export over the bus button
        [ObservableProperty]
        private bool _canSendOverBus;

        private static readonly TimeSpan FailureToastDuration = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan FirmwareRestartWait = TimeSpan.FromSeconds(30);

        private const int BusBytesPerSecond = 5000;
        private const int AudioTailMilliseconds = 1000;

        private EventHandler<RecordingInfo>? _selectedRecordingChangedHandler;
        private EventHandler<int>? _selectedVariationChangedHandler;
        private EventHandler<int>? _finalFrameChangedHandler;
        private readonly Action<string> _busPresenceChangedHandler;
        private readonly Action<string> _audioDecodedHandler;

        public string FriendlyName
        {
            get => DeviceProgramInfo.FriendlyName;
            set
            {
                if(value == DeviceProgramInfo.FriendlyName) return;
                // The keystrokes of one renaming merge into one step, keyed by the device.
                var edit = new TimelineEdit("Rename " + DeviceProgramInfo.FriendlyName);
                edit.Parts.Add(new DeviceNamePart(DeviceProgramInfo));
                TimelineHistory.Push(edit, DeviceProgramInfo);
                DeviceProgramInfo.FriendlyName = value;
                OnPropertyChanged();
                WindowUtils.UnsavedChanges = true;
            }
        }

        public bool SupportsBus => DeviceProgramInfo.Hardware is IAbyssBusDevice;

        // Some navigation boards call their SD card export something else
        public string SdCardExportLabel => AbyssDeviceResources.Resource(DeviceProgramInfo.Hardware, "sd_card_export", "Export");
        public string AbyssBusExportLabel => AbyssDeviceResources.Resource(DeviceProgramInfo.Hardware, "abyss_bus_export", "Send to Device");

        private void RefreshBusPresence()
        {
            IsOnBus = SupportsBus && BusPresenceService.IsPresent(DeviceProgramInfo.Hardware.DeviceId);
            CanSendOverBus = SupportsBus && BridgeServiceHost.IsConnected;

            if (BusPresenceService.FirmwareVersion(DeviceProgramInfo.Hardware.DeviceId) is { } running && running > 0)
            {
                // A device answering very close to power-on can report zero, which isn't
                // written over the firmware version it really has
                DeviceProgramInfo.Hardware.CurrentFirmwareVersion = running;
            }
        }

        #region audio
        public AudioPlaybackService Audio { get; set; }
        public bool IsPlaying => Audio.IsPlaying;
        private readonly Action _audioPlaybackEndedHandler;

        public event Action? PlaybackEnded;
        #endregion

        #region setup

        public DeviceTimelineViewModel(IDeviceProgram deviceProgramInfo, MainProgramViewModel masterVM)
        {
            // The cursor frame is set from the shared cursor time before any handler is attached,
            // so opening a device doesn't echo a cursor change back out.
            MyTimelineState.CursorFrame = TimelineUtils.TimeToFrame(SharedTimelineState.CursorTime, deviceProgramInfo.Hardware.FPS);
            Audio = new AudioPlaybackService(new AudioPlayer());
            _audioPlaybackEndedHandler = () => PlaybackEnded?.Invoke();
            DeviceProgramInfo = deviceProgramInfo;
            MasterVM = masterVM;
            MyTimelineState.DeviceProgram = deviceProgramInfo;
            FindRecordingIndex();
            RefreshBusPresence();

            // These subscriptions are removed in Dispose, so a disposed view model isn't kept
            // reachable by the pub-sub service.
            _busPresenceChangedHandler = _ => RefreshBusPresence();
            PubSubService.Subscribe(PubSubService.DEVICE_BUS_PRESENCE_CHANGED, _busPresenceChangedHandler);
            PubSubService.Subscribe(PubSubService.BRIDGE_STATE_CHANGED, RefreshBusPresence);

            // The end frame is written through the backing field so FinalFrameChanged doesn't fire
            // and write the length back into the recording, then announce a length change, while
            // the view model is still being built.
            if(CurrentRecording is { } initial)
                MyTimelineState._endFrame = initial.FinalFrame;

            _selectedRecordingChangedHandler = async (s, e) =>
            {
                FindRecordingIndex();
                await ShowCurrentRecordingAsync();
            };
            _selectedVariationChangedHandler = async (s, e) => await ShowCurrentRecordingAsync();
            _finalFrameChangedHandler = (s, e) =>
            {
                if(CurrentRecording is { } current)
                {
                    current.FinalFrame = MyTimelineState.FinalFrame;
                    PubSubService.Publish(PubSubService.RECORDING_LENGTH_CHANGED, DeviceProgramInfo.Hardware.DeviceId);
                }
            };

            SharedTimelineState.SelectedRecordingChanged += _selectedRecordingChangedHandler;
            SharedTimelineState.SelectedVariationChanged += _selectedVariationChangedHandler;
            MyTimelineState.FinalFrameChanged += _finalFrameChangedHandler;
            Audio.PlaybackEnded += _audioPlaybackEndedHandler;

            // During playback the audio clock drives the cursor, so shared cursor moves are
            // ignored then. A negative time means no cursor and maps to frame -1 rather than being
            // converted.
            SharedTimelineState.OnCursorTimeChange += OnSharedCursorTimeChange;

            MyTimelineState.CursorFrameChanged += (sender, frame) =>
            {
                // The frame is recorded first, so what goes out to the live stream and the MIDI
                // pads matches what is being captured. RecordFrame does nothing when nothing is
                // recording.
                RecordFrame(frame);
                LiveStreamService.SendFrame(DeviceProgramInfo, CurrentRecording, frame);
                if(CurrentRecording is { } shown)
                    MidiPadService.ShowFrame(DeviceProgramInfo, shown, frame);

                // Frame -1 goes back out as time -1, so "no cursor" survives the round trip. The
                // second argument is false while playing, so playback doesn't re-trigger the
                // cursor handler.
                long time = frame < 0 ? SharedTimelineState.NoCursorTime : TimelineUtils.FrameToTime(frame, DeviceProgramInfo.Hardware.FPS);
                SharedTimelineState.SetCursorTime(time, !IsPlaying);

                // Once playback runs past the visible area, the view jumps so the cursor sits five
                // frames from the left edge. For example, if the last displayed frame is 200, the
                // offset becomes 195.
                if(IsPlaying && MyTimelineState.CursorFrame > MyTimelineState.FinalDisplayedFrame)
                    MyTimelineState.ScrollOffset = Math.Max(0, MyTimelineState.FinalDisplayedFrame - 5);
            };

            // Only this device's decoded audio is reloaded, because every timeline hears every
            // AUDIO_DECODED message.
            _audioDecodedHandler = async deviceId =>
            {
                if(deviceId == DeviceProgramInfo.Hardware.DeviceId)
                    await LoadAudioFromRecording();
            };
            PubSubService.Subscribe(PubSubService.AUDIO_DECODED, _audioDecodedHandler);

            Audio.TimeUpdated += (s, ms) =>
            {
                int playedFrame = TimelineUtils.TimeToFrame(ms, DeviceProgramInfo.Hardware.FPS);
                if(playedFrame != MyTimelineState.CursorFrame)
                    MyTimelineState.CursorFrame = playedFrame;

                // While recording into a recording whose length isn't locked, playback runs on to the hardware's limit
                int endFrame = LiveRecordingService.IsRecording && CurrentRecording?.IsLengthLocked != true
                    ? DeviceProgramInfo.Hardware.MaxFrames
                    : MyTimelineState.FinalFrame;

                // An end frame of zero means no length is set yet, so playback isn't stopped on
                // it. PlaybackEnded is raised here by hand, alongside the one the audio service
                // raises when it runs out.
                if(endFrame > 0 && playedFrame >= endFrame)
                {
                    StopAudio();
                    PlaybackEnded?.Invoke();
                }
            };

            LiveRecordingService.Played += OnPlayed;
            // This is started without awaiting, since a constructor can't await. Loading sets the
            // loading flag in the meantime.
            _ = LoadAudioFromRecording();
        }

        private void OnSharedCursorTimeChange(object? sender, long newTime)
        {
            // This handler is a method so Dispose can unsubscribe it. The CursorFrameChanged one
            // is a lambda that isn't kept.
            if(IsPlaying) return;

            // Only a real change is assigned, so the CursorFrameChanged handler, which writes
            // the time back to the shared state, can't start a loop.
            int cursorFrame = newTime < 0 ? TimelineState.NoCursor : TimelineUtils.TimeToFrame(newTime, DeviceProgramInfo.Hardware.FPS);
            if(cursorFrame != MyTimelineState.CursorFrame)
                MyTimelineState.CursorFrame = cursorFrame;
        }

        private async Task ShowCurrentRecordingAsync()
        {
            // The notifications go out before the null check, so the bindings also clear when no
            // recording is shown.
            OnPropertyChanged(nameof(CurrentRecording));
            OnPropertyChanged(nameof(IsMissingVariation));
            OnPropertyChanged(nameof(MissingVariationText));
            OnPropertyChanged(nameof(CanCreateMissingVariation));

            if(CurrentRecording is not { } recording) return;

            // The displayed length is refreshed without going through FinalFrame, so switching
            // recordings doesn't count as a length edit.
            MyTimelineState.ShowRecordingLength(recording.FinalFrame);
            LiveStreamService.Resend(DeviceProgramInfo, recording);
            MidiPadService.Resend(DeviceProgramInfo, recording);
            PubSubService.Publish(PubSubService.RERENDER_AUDIO, DeviceProgramInfo.Hardware.DeviceId);
            await LoadAudioFromRecording();
        }

        private async Task LoadAudioFromRecording()
        {
            if(!DeviceProgramInfo.Hardware.HasAudio) return;
            if(CurrentRecording is not { } recording) return;

            // A recording without audio unloads the player, so the previous recording's sound
            // can't play under this one.
            if(recording.AudioData is null)
            {
                Audio.Unload();
                return;
            }

            // If initialising throws, the loading flag stays set.
            WindowUtils.IsLoading = true;
            await Audio.Initialize(recording.AudioData);
            WindowUtils.IsLoading = false;
        }

        public Recording? CurrentRecording
        {
            get
            {
                return SharedTimelineState.ShownRecordingOf(DeviceProgramInfo);
            }
        }

        /// <summary>
        /// When somebody selects a variation where none exist, we want to let them know
        /// </summary>
        public bool IsMissingVariation
            => SharedTimelineState.SelectedVariation > 0 && CurrentRecording?.IsVariation == false;
        public string MissingVariationText => $"No variant for {SharedTimelineState.SelectedVariation:000}";
        public bool CanCreateMissingVariation =>
            DeviceProgramInfo.Hardware.AvailableRecordingInfo
            .Any(r => r.KnownRecordingId == SharedTimelineState.SelectedRecording?.KnownRecordingId && r.SupportsVariations);

        /// <summary>
        /// Starts capturing live input into the current recording, from the frame on the cursor
        /// </summary>
        public void ArmForRecording()
        {
            if(CurrentRecording is not { } recording) return;

            // A negative cursor time, meaning no cursor, arms from frame 0.
            var frame = TimelineUtils.TimeToFrame(
                Math.Max(0, SharedTimelineState.CursorTime), DeviceProgramInfo.Hardware.FPS);

            LiveRecordingService.Arm(DeviceProgramInfo, recording, frame);
        }

        /// <summary>
        /// Writes a frame into the recording being captured. A no-op when nothing is being
        /// recorded, so the cursor can move either way without a guard
        /// </summary>
        private void RecordFrame(int frame)
        {
            if(!LiveRecordingService.IsRecording || CurrentRecording is not { } recording) return;
            LiveRecordingService.WriteFrames(DeviceProgramInfo, recording, frame);
        }
        #endregion

        #region Actions

        public void ScrollCursorIntoView()
        {
            int cursorFrame = Math.Max(0, MyTimelineState.CursorFrame);
            int finalFrame = MyTimelineState.FinalDisplayedFrame;

            // A cursor already in view leaves the scroll alone. A cursor of -1 is treated as frame
            // 0.
            if (cursorFrame >= MyTimelineState.ScrollOffset && cursorFrame <= finalFrame)
                return;

            int visibleFrames = Math.Max(0, finalFrame - MyTimelineState.ScrollOffset);
            // With 400 frames visible, the margin is 20, so a cursor at frame 900 gives an offset
            // of 880.
            int margin = visibleFrames / 20; // 5% margin
            MyTimelineState.ScrollOffset = Math.Max(0, cursorFrame - margin);
        }

        public Task PlayAudio()
        {
            if (!DeviceProgramInfo.Hardware.HasAudio) return Task.CompletedTask;
            if (CurrentRecording is not { } recording) return Task.CompletedTask;
            // Playback doesn't start at or past the end of the recording, where the end check
            // would stop it at once - unless recording into a length that isn't locked, which runs on past it.
            if (MyTimelineState.CursorFrame >= recording.FinalFrame && !(LiveRecordingService.IsRecording && !recording.IsLengthLocked)) return Task.CompletedTask;
            return Audio.PlayAsync(Math.Max(0, SharedTimelineState.CursorTime));
        }

        public void StopAudio()
        {
            Audio.Stop();
            // Recording past the end can make the recording longer than the timeline. The timeline
            // only grows to match here and never shrinks.
            if (CurrentRecording is { } recording && recording.FinalFrame > MyTimelineState.FinalFrame)
                MyTimelineState.FinalFrame = recording.FinalFrame;

            MyTimelineState.RedrawCursors();
        }

        public void OpenSoundEditor()
        {
            SetAsActiveDevice();
            PubSubService.Publish(PubSubService.OPEN_SOUND_EDITOR, DeviceProgramInfo);
        }

        // Here so that XAML binding can use it, since local of the root VM doesn't show
        public void SetAsActiveDevice() => MasterVM.SelectedDevice = this;
        public void ClearAsActiveDevice()
        {
            if (MasterVM.SelectedDevice == this)
                MasterVM.SelectedDevice = null;
        }

        private void FindRecordingIndex()
        {
            // FindIndex gives -1 when this device has no recording with the selected id, or when
            // nothing is selected.
            SelectedRecording = DeviceProgramInfo.Recordings.FindIndex(x =>
                x.KnownRecordingId == SharedTimelineState.SelectedRecording?.KnownRecordingId);
        }

        public async Task<bool> BrowseForAudio()
        {
            // The loading flag is lowered on every path out, including the one where the erase
            // dialog is cancelled.
            WindowUtils.IsLoading = true;
            var desiredImportTypes = NortaRio.Tools.Audio.Decoding.AudioImporter.SupportedPatterns;

            var audioFilePaths = await FileDialogService.OpenFileAsync("Select Audio File", "Audio Files", desiredImportTypes, false);
            if (audioFilePaths.Count >= 1 && CurrentRecording is { } recording)
            {
                // Audio mixed in the sound editor would be lost by the import, so the user is
                // asked first. Cancelling leaves everything untouched.
                if (recording.SoundProject?.Describes(recording.AudioData) == true)
                {
                    WindowUtils.IsLoading = false;
                    var erase = await new TwofoldDialog
                    {
                        Message = "This device recording has mixed audio from the Audio Editor, do you want to erase that audio data?",
                        PositiveText = "Erase",
                        NegativeText = "Cancel"
                    }.ShowAsync();
                    if (erase != true) return false;
                    WindowUtils.IsLoading = true;
                }

                var reader = File.ReadAllBytes(audioFilePaths[0]);
                // The controllers play MP3, so a WAV or Ogg file is turned into one first.
                if (!Path.GetExtension(audioFilePaths[0]).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        reader = await Task.Run(() => NortaRio.Tools.Audio.Encoding.Mp3Encoder.Encode(
                            NortaRio.Tools.Audio.Decoding.AudioImporter.Load(reader)));
                    }
                    catch (Exception e)
                    {
                        WindowUtils.IsLoading = false;
                        WindowUtils.Snackbar.Show("Couldn't use that audio file: " + e.Message, Snackbar.DURATION_LONG);
                        return false;
                    }
                }

                // Record before changing anything, so the whole change - file, length and
                // any mix in progress - is one step and one undo
                var edit = new TimelineEdit("Change Audio", DeviceProgramInfo, recording);
                edit.Parts.Add(new AudioPart(recording));
                edit.Parts.Add(new EndFramePart(recording));
                TimelineHistory.Push(edit);

                recording.LocalAudioFilePath = audioFilePaths[0];
                recording.AudioData = reader.ToArray();
                // The decoded copy and the mix project are cleared, so neither can describe audio
                // that is no longer there.
                recording.DecodedAudioData = null;
                recording.SoundProject = null;

                WindowUtils.UnsavedChanges = true;

                // Only an empty timeline takes its length from the file, capped at the hardware's
                // MaxFrames. An existing length is kept, and a length of zero or less from the
                // decoder leaves it unset.
                if (MyTimelineState.FinalFrame == 0)
                {
                    int lengthInFrames = AudioDecodingService.GetLengthInFrames(
                        recording.AudioData, DeviceProgramInfo.Hardware.FPS);
                    lengthInFrames = Math.Min(lengthInFrames, DeviceProgramInfo.Hardware.MaxFrames);
                    if (lengthInFrames > 0)
                        MyTimelineState.FinalFrame = lengthInFrames;
                }
                // The loading flag is lowered on this success path too.
                WindowUtils.IsLoading = false;
                return true;
            }
            WindowUtils.IsLoading = false;
            return false;
        }

        public async Task<bool> ShowDeviceSettings()
        {
            var vm = new DeviceSettingsModal(DeviceProgramInfo);

            // The settings are snapshotted before the dialog edits them live. Cancelling restores
            // the snapshot, and saving pushes it as the undo step.
            var edit = new TimelineEdit("Change Device Settings", DeviceProgramInfo);
            edit.Parts.Add(new DeviceConfigPart(DeviceProgramInfo));

            var result = await DialogHost.Show(vm);
            // Only an explicit true counts as saved. Closing the dialog any other way reverts the
            // changes.
            if (result is bool submitted && submitted)
            {
                TimelineHistory.Push(edit);
                WindowUtils.UnsavedChanges = true;
                return true;
            }

            edit.Restore();
            return false;
        }

        public async Task<bool> ShowAddDMXDialog()
        {
            if(CurrentRecording is not { } recording) return false;

            int dmxCount = recording.DynamicOutputInfo.Count;
            // Checking against MaxFrames is too strict so the hardware really controls how many
            // possible DMX channels there can be
            if(dmxCount >= DeviceProgramInfo.Hardware.DMXChannels) return false;

            // The slots already taken go to the dialog, so a new channel doesn't reuse one.
            var takenSlotIndexes = recording.DynamicOutputInfo.Select(x => x.Slot);
            var vm = new DMXSettingsModal(takenSlotIndexes);
            var result = await DialogHost.Show(vm);

            if (result is DMXSettingsModalResult { WasSaved: true })
            {
                // The undo snapshot is taken before the frames are added. The new channel gets
                // MaxFrames frames, so it covers any length the recording can grow to.
                var edit = new TimelineEdit("Add DMX Channel", DeviceProgramInfo, recording);
                edit.Parts.Add(new DmxChannelsPart(recording));
                TimelineHistory.Push(edit);

                recording.AddDynamicFrames(vm.Output, DeviceProgramInfo.Hardware.MaxFrames);
                WindowUtils.UnsavedChanges = true;
                return true;
            }

            if (result is DMXSettingsModalResult { OpenDmxCreator: true })
            {
                // The creator works on whatever device is selected, which is not necessarily
                // this one - on a fresh device there is no selection at all until somebody
                // clicks its timeline
                SetAsActiveDevice();
                PubSubService.Publish(PubSubService.OPEN_DMX_CREATOR, DeviceProgramInfo.Hardware.DeviceId);
            }
            return false;
        }

        public async Task SendToDeviceAsync()
        {
            if(DeviceProgramInfo.Hardware is not IAbyssBusDevice)
            {
                WindowUtils.Snackbar.Show($"{DeviceProgramInfo.FriendlyName} can't be programmed over the bus",
                    Snackbar.DURATION_SHORT);
                return;
            }

            // The device id has to parse as a number, because that number is the bus address.
            if(!IsOnBus || !ulong.TryParse(DeviceProgramInfo.Hardware.DeviceId, out var target))
            {
                WindowUtils.Snackbar.Show($"{DeviceProgramInfo.FriendlyName} isn't on the bus, so tie it to a device first",
                    Snackbar.DURATION_SHORT);
                return;
            }

            var (proceed, firmware) = OpenFirmwareForBusExport();
            if(!proceed) return;

            // An empty base path gives the paths relative to the card root, which is the form the
            // bus uses.
            var files = DeviceProgramInfo.Hardware.SaveForSDCard(string.Empty, DeviceProgramInfo);
            files.AddRange(NortaRioDescriptorFactory.GenerateFilesForSave(DeviceProgramInfo, MasterVM.Program.ProgramName));
            // Audio is trimmed before the confirm dialog, so the sizes and times it shows are
            // those of what will actually be sent.
            TrimAudioToProgramLength(files);

            if(firmware is not null) files.Add(firmware);

            bool confirmed = await ConfirmBusExportAsync(files, firmware);
            if(!confirmed)
            {
                // A cancelled send still owns every stream that was opened, so they are released
                // here.
                foreach(var file in files) file.Contents?.Dispose();
                return;
            }
            // The dialog may have dropped the firmware, so the list is checked rather than just
            // whether firmware was opened.
            bool sendsFirmware = firmware is not null && files.Contains(firmware);

            var transfer = new FileTransferProgressModal(BusName, false);

            // The progress dialog isn't awaited. The finally block closes it.
            _ = DialogHost.Show(transfer, "DialogHost");

            long totalBytes = files.Sum(f => f.Contents?.Length ?? 0);
            long sentBytes = 0;

            try
            {
                // Live streaming to the device is paused for the whole transfer and resumes when
                // this is disposed.
                using var showingControllerScreen = await LiveStreamService.PauseAsync();

                var bridge = BridgeServiceHost.Instance;
                var logger = LoggingService.GetLogger();

                var staged = await AbyssStagedTransfer.BeginAsync(bridge, target);

                foreach (var file in files)
                {
                    string path = string.IsNullOrEmpty(file.Path)
                        ? file.Name
                        : $"{file.Path}/{file.Name}";

                    // Each file is copied out to a buffer first, so it can be sent as one array
                    // whatever kind of stream it came from.
                    using var contents = new MemoryStream();
                    file.Contents!.Position = 0;
                    await file.Contents.CopyToAsync(contents);

                    logger.Information("Sending {Path}, {Bytes} bytes, to {Device}",
                        path, contents.Length, target);

                    // The bytes sent before this file are captured, because the progress callback
                    // can run after sentBytes has moved on.
                    long alreadySent = sentBytes;

                    var progress = new Progress<FileTransferProgress>(p =>
                    {
                        // Progress covers all files together. With 3000 of 10000 bytes already
                        // sent and 1000 into this file, it shows 0.4. An empty send shows as
                        // complete.
                        transfer.Update(path, totalBytes == 0 ? 1
                            : (double)(alreadySent + p.BytesSent) / totalBytes,
                            p.Chunk == p.Chunks
                                ? "checking it arrived intact"
                                : $"chunk {p.Chunk} of {p.Chunks}");

                        // Logging every chunk filled the log, so only every hundredth and the last
                        if(p.Chunk % 100 == 0 || p.Chunk == p.Chunks)
                            logger.Information("{Path}: chunk {Chunk} of {Chunks}, {Sent} bytes",
                                p.Path, p.Chunk, p.Chunks, p.BytesSent);
                    });

                    // Audio is always sent again and never skipped as unchanged.
                    bool skipIfUnchanged = !IsAudio(file);

                    transfer.Update(path, totalBytes == 0 ? 1 : (double)alreadySent / totalBytes,
                        skipIfUnchanged ? "checking whether the card already has it" : "starting");

                    var startedAt = Stopwatch.GetTimestamp();
                    // Through the staging area, not to where the file is going - the files are
                    // moved into place once they have all arrived
                    bool written = await staged.SendAsync(path, contents.ToArray(), progress, skipIfUnchanged);
                    var elapsed = Stopwatch.GetElapsedTime(startedAt);

                    if(written)
                    {
                        logger.Information("Sent {Path}, {Bytes} bytes in {Seconds:0.0}s, {Rate:0} bytes/sec",
                            path, contents.Length, elapsed.TotalSeconds,
                            contents.Length / Math.Max(0.001, elapsed.TotalSeconds));
                    }
                    else
                    {
                        logger.Information("Skipped {Path}, {Bytes} bytes - the card already had it ({Seconds:0.0}s to check)",
                            path, contents.Length, elapsed.TotalSeconds);
                    }

                    // Skipped files still count toward the total, so progress stays in step.
                    sentBytes += contents.Length;
                }

                transfer.Update("Moving the new files into place", 1, string.Empty);
                // The staged files are moved into place only once every file has arrived, so a
                // send that fails partway leaves the card's program as it was.
                await staged.UnstageAllAsync();

                transfer.Update("Removing variations no longer in the program", 1, string.Empty);
                // Pruning comes after the move into place, so the variations being kept are
                // already there.
                await PruneVariationsAsync(staged);

                // The flag is recorded only after the files are in place. A send that fails or
                // drops the audio leaves it unset.
                if(files.Any(IsAudio)) RememberAudioIsOnController();

                // Listened for before the restart is asked for, so the answer isn't missed
                var restarted = sendsFirmware ? FirmwareAfterRestartAsync(bridge, target) : null;

                await AbyssReboot.RebootAsync(bridge, target);

                var closing = bridge.Counters;
                logger.Information(
                    "Finished {Device}. Frames sent {Sent}, received {Received}, link CRC errors {Crc}, bus CRC errors {BusCrc}, timeouts {Timeouts}",
                    DeviceProgramInfo.FriendlyName, closing.FramesSent, closing.FramesReceived,
                    closing.CrcErrors, closing.BusCrcErrors, closing.Timeouts);

                if(restarted is null)
                {
                    WindowUtils.Snackbar.Show($"{BusName} programmed, it is restarting now",
                        Snackbar.DURATION_SHORT);
                    return;
                }

                transfer.Update("Restarting on the new firmware", 1, string.Empty);

                ReportFirmwareUpdate(await restarted);
            }
            catch(Exception e)
            {
                // Without the counters a stalled transfer left nothing behind to say why
                var counters = BridgeServiceHost.Instance.Counters;
                LoggingService.GetLogger().Error(e,
                    "Sending {Device} over the bus failed. Frames sent {Sent}, received {Received}, link CRC errors {Crc}, bus CRC errors {BusCrc}, timeouts {Timeouts}",
                    DeviceProgramInfo.FriendlyName, counters.FramesSent, counters.FramesReceived,
                    counters.CrcErrors, counters.BusCrcErrors, counters.Timeouts);

                WindowUtils.Snackbar.Show($"Programming failed: {e.Message}", FailureToastDuration);
            }
            finally
            {
                foreach(var file in files) file.Contents?.Dispose();
                if(DialogHost.IsDialogOpen("DialogHost"))
                    DialogHost.Close("DialogHost");
            }
        }

        /// <summary>
        /// The name the device gives itself on the bus, or the friendly name if it has none
        /// </summary>
        private string BusName =>
            BusPresenceService.Name(DeviceProgramInfo.Hardware.DeviceId)
                is { Length: > 0 } name ? name : DeviceProgramInfo.FriendlyName;

        /// <summary>
        /// The firmware to send along with the program, when the device is running older
        /// firmware than is available.
        ///
        /// `proceed` goes false only when the firmware is required and couldn't be opened - nothing
        /// to send leaves it null and true
        /// </summary>
        private (bool proceed, FileToSave? firmware) OpenFirmwareForBusExport()
        {
            var hardware = DeviceProgramInfo.Hardware;

            if(!BusFirmwareIsBehind(out _, out int available)) return (proceed: true, firmware: null);

            bool required = BusFirmwareIsRequired();

            if(FirmwareService.OpenFirmware(hardware) is not { } container)
            {
                WindowUtils.Snackbar.Show($"Firmware for the {hardware.ProductName} is not available",
                    Snackbar.DURATION_SHORT);
                return (proceed: !required, firmware: null);
            }

            return (proceed: true, firmware: new FileToSave
            {
                Name = hardware.FirmwareName,
                Path = "",
                Contents = container
            });
        }

        /// <summary>
        /// Whether the firmware the device reported on the bus is strictly older than what
        /// NortaRio has. A device that hasn't reported a version isn't counted as behind
        /// </summary>
        private bool BusFirmwareIsBehind(out int running, out int available)
        {
            var hardware = DeviceProgramInfo.Hardware;
            var reported = BusPresenceService.FirmwareVersion(hardware.DeviceId);
            // Running is zero when no version was reported, but behind is then false, so a zero is
            // never treated as old firmware.
            running = reported.GetValueOrDefault();
            available = FirmwareService.GetAvailableVersion(hardware);

            return reported is { } runningFirmware && runningFirmware < available;
        }

        /// <summary>
        /// Behind the device's minimum firmware, or too old to play the program's variations
        /// when the available firmware can
        /// </summary>
        private bool BusFirmwareIsRequired()
            => BusFirmwareIsBehind(out int running, out int available) && (running < DeviceProgramInfo.Hardware.MinimumFirmwareVersion || NeedsFirmwareForVariations(running, available));

        /// <summary>
        /// Any recording with variations at all
        /// </summary>
        private bool HasVariations => DeviceProgramInfo.Recordings.Any(r => r.Variations.Count > 0);

        /// <summary>
        /// Variations in the program on a device whose firmware can't play them, where the
        /// available firmware can
        /// </summary>
        private bool NeedsFirmwareForVariations(int running, int available) =>
            HasVariations
            && running < DeviceProgramInfo.Hardware.MinimumVariationsFirmware
            && available >= DeviceProgramInfo.Hardware.MinimumVariationsFirmware;

        /// <summary>
        /// Subscribes before the restart is asked for, since the device can be back on the bus
        /// not long after the reboot and its answer can come back sooner than expected
        /// </summary>
        private static async Task<int?> FirmwareAfterRestartAsync(IAbyssBridgeService bridge, ulong target)
        {
            try
            {
                var answer = await bridge.WaitForAbyssPacketAsync(
                    packet => packet.Type == AbyssPacketType.Boot && packet.SenderId == target,
                    FirmwareRestartWait);

                // A Discover answer from the target after the restart carries the firmware version
                // it came up on. The parse can fail and give null.
                return ModelInfo.Parse(answer.Data.Span)?.FirmwareVersion;
            }
            catch(Exception)
            {
                // No answer in time, so which firmware it is running is unknown
                return null;
            }
        }

        private void ReportFirmwareUpdate(int? running)
        {
            var name = BusName;
            int available = FirmwareService.GetAvailableVersion(DeviceProgramInfo.Hardware);

            // Asked back - so this is what the device came up as
            if(running is { } now && now >= available)
            {
                WindowUtils.Snackbar.Show($"{name} programmed and updated to firmware {running}", Snackbar.DURATION_LONG);
                return;
            }

            // No answer within FirmwareRestartWait - everything was written, so it's left to be checked by hand
            if(running is not { } left)
            {
                WindowUtils.Snackbar.Show($"{name} programmed, but it didn't say which firmware it restarted on, so check it updated",
                    FailureToastDuration);
                return;
            }

            WindowUtils.Snackbar.Show($"{name} programmed, but it restarted on firmware {left} rather than {available}",
                FailureToastDuration);
        }
        /// <summary>
        /// What is being pushed and how long it takes, with a choice of pushing any of it - the
        /// audio and the firmware both, as with the SD card export
        /// </summary>
        private async Task<bool> ConfirmBusExportAsync(List<FileToSave> files, FileToSave? firmware)
        {
            var audioBytes = files.Where(IsAudio).Sum(f => f.Contents?.Length ?? 0);
            var dataBytes = files.Where(f => !IsAudio(f) && f != firmware).Sum(f => f.Contents?.Length ?? 0);

            var modal = new BusExportModal(
                BusName,
                (int)(dataBytes / BusBytesPerSecond),
                audioBytes,
                (int)(audioBytes / BusBytesPerSecond),
                AudioChangedSinceLastSend());

            if(firmware is not null && BusFirmwareIsBehind(out var running, out var available))
            {
                var firmwareBytes = firmware.Contents?.Length ?? 0;
                modal.OfferFirmware(running, available, BusFirmwareIsRequired(),
                    (int)(firmwareBytes / BusBytesPerSecond));
            }

            var answer = await DialogHost.Show(modal, "DialogHost");
            // The files are only changed once the dialog has fully gone.
            await DialogGoneAsync();
            if(answer is not true) return false;

            if(!modal.SendAudio)
            {
                // Dropped files are disposed as well as removed, because the finally block only
                // sees what stays in the list.
                foreach(var file in files.Where(IsAudio)) file.Contents?.Dispose();
                files.RemoveAll(IsAudio);
            }

            if(firmware is not null && !modal.SendFirmware)
            {
                firmware.Contents?.Dispose();
                files.Remove(firmware);
            }

            return true;
        }

        /// <summary>
        /// Every recording, and every variation of it - each is a file of its own down
        /// at the device
        /// </summary>
        private IEnumerable<Recording> RecordingsAndVariations()
            => DeviceProgramInfo.Recordings.SelectMany(r => r.AllVariations);

        private bool AudioChangedSinceLastSend()
            => RecordingsAndVariations().Any(r => r.AudioData is { Length: > 0 } &&
                (r.AudioFramesOnController is not { } onController || r.FinalFrame > onController));

        /// <summary>
        /// Every recording whose audio was just sent is recorded as being on the controller now
        /// </summary>
        private void RememberAudioIsOnController()
        {
            // For the main recording and every variation alike - each is a file of its own down
            // at the device
            foreach(var recording in RecordingsAndVariations()
                .Where(r => r.AudioData is { Length: > 0 }))
            {
                // The frame count is stored, so a later lengthening can be noticed.
                recording.AudioFramesOnController = recording.FinalFrame;
            }
        }

        /// <summary>
        /// Only the files in a folder that has variations get touched, and only past what the
        /// program holds now - an extra variation left behind would otherwise quietly take over
        /// from a lower-numbered one
        /// </summary>
        private async Task PruneVariationsAsync(AbyssStagedTransfer staged)
        {
            var hardware = DeviceProgramInfo.Hardware;

            // Firmware too old for variations has none on the card to remove
            if(BusPresenceService.FirmwareVersion(hardware.DeviceId) is { } running
                && running < hardware.MinimumVariationsFirmware) return;

            for(int i = 0; i < hardware.AvailableRecordingInfo.Count; i++)
            {
                var info = hardware.AvailableRecordingInfo[i];
                var recording = DeviceProgramInfo.Recordings.Find(r => r.KnownRecordingId == info.KnownRecordingId);
                if(!info.SupportsVariations || recording is null) continue;

                // The main recording plus its variations are kept. Two variations keep files 0 to
                // 2 and remove 3 and up.
                int keeping = recording.Variations.Count + 1;

                try
                {
                    // mp3s only go along with their PC8 when the recording has variations
                    await staged.PruneVariationsAsync(RecordingFolder(i), keeping,
                        recording.Variations.Count > 0);
                }
                catch(Exception e)
                {
                    LoggingService.GetLogger().Warning(e, "Couldn't remove old variations from {Folder} on {Device}",
                        RecordingFolder(i), DeviceProgramInfo.FriendlyName);
                    WindowUtils.Snackbar.Show($"Old variations in {RecordingFolder(i)} couldn't be removed and may still play",
                        FailureToastDuration);
                }
            }
        }

        /// <summary>
        /// The card names folders by position - AMB for the first, then IN1, IN2 and on</summary>
        private static string RecordingFolder(int index) => index == 0 ? "AMB" : $"IN{index}";

        /// <summary>
        /// The same sweep as on the bus, for an export to a folder - the variation files
        /// past what the program holds now
        /// </summary>
        private List<string> FindStaleVariationFiles(string saveFolder)
        {
            var result = new List<string>();
            var hardware = DeviceProgramInfo.Hardware;

            for(int i = 0; i < hardware.AvailableRecordingInfo.Count; i++)
            {
                var info = hardware.AvailableRecordingInfo[i];
                var recording = DeviceProgramInfo.Recordings.Find(r => r.KnownRecordingId == info.KnownRecordingId);
                string folder = Path.Combine(saveFolder, RecordingFolder(i));

                if(!info.SupportsVariations || recording is null || !Directory.Exists(folder)) continue;

                int keeping = recording.Variations.Count + 1;
                // Same rule as on the bus - mp3s only go when the recording has variations
                bool requireCompanionPc8 = recording.Variations.Count > 0;

                foreach(var file in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(file);
                    bool isPC8 = name.EndsWith(".PC8", StringComparison.OrdinalIgnoreCase);
                    bool isAudio = name.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);

                    string stem = Path.GetFileNameWithoutExtension(name);
                    // Only three-digit numeric names count as variations, so any other file in the
                    // folder is left alone.
                    if(stem.Length != 3 || !int.TryParse(stem, out int variation) || variation < keeping) continue;
                    if(isPC8 || (isAudio && requireCompanionPc8)) result.Add(file);
                }
            }

            return result;
        }

        /// <summary>
        /// The dialog's close animation has to have finished before files come out from under it
        /// </summary>
        private static Task DialogGoneAsync() => Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background).GetTask();

        private static bool IsAudio(FileToSave file) => file.Name.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Cuts each mp3 down to the length of its recording, plus a short tail
        /// </summary>
        private void TrimAudioToProgramLength(List<FileToSave> files)
        {
            var audioFiles = files.Where(IsAudio);

            foreach(var file in audioFiles)
            {
                int lengthMilliseconds = RecordingLengthMilliseconds(file.Path, file.Name);
                // Audio for a recording with no length, or one that can't be matched, is sent
                // untrimmed.
                if(lengthMilliseconds <= 0 || file.Contents is null) continue;

                using var mp3 = new MemoryStream();
                file.Contents.Position = 0;
                file.Contents.CopyTo(mp3);
                byte[] audio = mp3.ToArray();

                byte[] trimmed = Mp3Trimmer.ToLength(audio, lengthMilliseconds + AudioTailMilliseconds);
                // A trim that doesn't save anything keeps the original stream.
                if(trimmed.Length >= audio.Length) continue;

                file.Contents.Dispose();
                file.Contents = new MemoryStream(trimmed);
            }
        }

        private int RecordingLengthMilliseconds(string folder, string fileName)
        {
            var available = DeviceProgramInfo.Hardware.AvailableRecordingInfo;

            var index = string.Equals(folder, "AMB", StringComparison.OrdinalIgnoreCase)
                ? 0 : int.TryParse(folder.Replace("IN", "", StringComparison.OrdinalIgnoreCase), out var parsed) ? parsed : -1;
            if(index < 0 || index >= available.Count) return 0;

            // A name that isn't a number is read as variation 0, the main recording.
            int variation = int.TryParse(Path.GetFileNameWithoutExtension(fileName), out var parsedVariation)
                ? parsedVariation : 0;

            var recording = DeviceProgramInfo.Recordings
                .Find(r => r.KnownRecordingId == available[index].KnownRecordingId)?.GetVariation(variation);

            // At 30 FPS, 450 frames come to 15000 ms. The FPS is clamped to at least 1, so it
            // never divides by zero.
            return recording is null ? 0 : (int)(recording.FinalFrame * 1000L / Math.Max(1, DeviceProgramInfo.Hardware.FPS));
        }

        public async void ExportToSDCard()
        {
            WindowUtils.IsLoading = true;

            var folder = await FileDialogService.OpenFolderAsync("Select Output Folder");
            if (folder is null)
            {
                WindowUtils.IsLoading = false;
                return;
            }

            string saveFolder = folder;

            var result = DeviceProgramInfo.Hardware.SaveForSDCard(saveFolder, DeviceProgramInfo);
            result.AddRange(NortaRioDescriptorFactory.GenerateFilesForSave(DeviceProgramInfo, MasterVM.Program.ProgramName));
            TrimAudioToProgramLength(result);

            var hardware = DeviceProgramInfo.Hardware;

            int availableFirmwareVersion = FirmwareService.GetAvailableVersion(hardware);
            // This uses the last known firmware version, not a live bus answer, since a card can't
            // be asked.
            if(hardware.CurrentFirmwareVersion < availableFirmwareVersion)
            {
                bool needsForVariations = NeedsFirmwareForVariations(hardware.CurrentFirmwareVersion, availableFirmwareVersion);
                bool requiresFirmware = hardware.CurrentFirmwareVersion < hardware.MinimumFirmwareVersion || needsForVariations;

                bool includeFirmware = true;
                if(requiresFirmware)
                {
                    var reason = needsForVariations
                        ? "to play variations"
                        : "to work correctly with NortaRio";
                    var messageRequired = new TwofoldDialog
                    {
                        Message = $"The {hardware.ProductName} is on firmware version {hardware.CurrentFirmwareVersion} and needs version {availableFirmwareVersion} {reason}. The firmware has to be included to export for this device.",
                        PositiveText = "Include Firmware",
                        NegativeText = "Cancel Export"
                    };

                    var answerRequired = await messageRequired.ShowAsync();
                    // Closing the dialog without an answer cancels, just like choosing Cancel
                    // Export.
                    if(!answerRequired.HasValue || !answerRequired.Value)
                    {
                        foreach(var file in result) file.Contents?.Dispose();
                        WindowUtils.Snackbar.Show($"Export for {DeviceProgramInfo.FriendlyName} cancelled", Snackbar.DURATION_SHORT);
                        WindowUtils.IsLoading = false;
                        return;
                    }
                }
                else
                {
                    var messageOptional = new TwofoldDialog
                    {
                        Message = $"Do you want to include firmware version {availableFirmwareVersion} for the {hardware.ProductName}? The firmware you have may be out of date.",
                        PositiveText = "Yes",
                        NegativeText = "No"
                    };

                    var answerOptional = await messageOptional.ShowAsync();
                    includeFirmware = answerOptional.HasValue && answerOptional.Value;
                }
                if(includeFirmware)
                {
                    var containerStream = FirmwareService.OpenFirmware(hardware);
                    if(containerStream is null)
                    {
                        WindowUtils.Snackbar.Show($"Firmware for the {hardware.ProductName} is not available", Snackbar.DURATION_SHORT);
                    }
                    else
                    {
                        var file = new FileToSave
                        {
                            Name = hardware.FirmwareName,
                            Path = "",
                            Contents = containerStream
                        };
                        result.Add(file);
                    }
                }
            }

            // This holds the name of the file being deleted or written, so a failure can say which
            // one.
            string? portName = null;
            try
            {
                // Swept up front rather than file by file as they go - an extra variation left
                // sitting there would otherwise take over from a lower-numbered one, just as
                // it would on the bus.
                foreach(var staleFile in FindStaleVariationFiles(saveFolder))
                {
                    portName = Path.GetFileName(staleFile);
                    File.Delete(staleFile);
                }

                foreach (var file in result)
                {
                    portName = file.Name;
                    string savePath = Path.Combine(saveFolder, file.Path, file.Name);
                    Directory.CreateDirectory(Path.GetDirectoryName(savePath)!);

                    // An existing file is deleted first, so an older, longer file can't leave
                    // bytes behind.
                    if(File.Exists(savePath)) File.Delete(savePath);
                    file.Contents!.Position = 0;
                    using (var streamFile = File.Create(savePath))
                    {
                        file.Contents.CopyTo(streamFile);
                    }
                    // Each stream is let go once it is written. The catch disposes the rest, and
                    // disposing one already disposed is harmless.
                    file.Contents.Dispose();
                }
                WindowUtils.Snackbar.Show($"Export for {DeviceProgramInfo.FriendlyName} Finished", Snackbar.DURATION_SHORT);
            }
            catch(Exception e)
            {
                LoggingService.GetLogger().Error(e, $"Failed to export {portName} for {DeviceProgramInfo.FriendlyName} to {saveFolder}");

                // Everything still queued was never written, so it is let go
                foreach (var file in result) file.Contents?.Dispose();

                WindowUtils.Snackbar.Show($"Export failed, couldn't write {portName} to the SD card. Try reinserting or reformatting the card.", TimeSpan.FromSeconds(15));
            }

            // The loading flag is lowered whether the export succeeded or failed.
            WindowUtils.IsLoading = false;
        }
        #endregion

        public void Dispose()
        {
            if(_selectedRecordingChangedHandler is not null)
            {
                SharedTimelineState.SelectedRecordingChanged -= _selectedRecordingChangedHandler;
                _selectedRecordingChangedHandler = null;
            }
            if(_selectedVariationChangedHandler is not null)
            {
                SharedTimelineState.SelectedVariationChanged -= _selectedVariationChangedHandler;
                _selectedVariationChangedHandler = null;
            }
            if(_finalFrameChangedHandler is not null)
            {
                MyTimelineState.FinalFrameChanged -= _finalFrameChangedHandler;
                _finalFrameChangedHandler = null;
            }
            // Played is unsubscribed before the audio is disposed, so a late Played event can't
            // reach a disposed player.
            LiveRecordingService.Played -= OnPlayed;
            SharedTimelineState.OnCursorTimeChange -= OnSharedCursorTimeChange;
            PubSubService.Unsubscribe(PubSubService.DEVICE_BUS_PRESENCE_CHANGED, _busPresenceChangedHandler);
            PubSubService.Unsubscribe(PubSubService.BRIDGE_STATE_CHANGED, RefreshBusPresence);
            PubSubService.Unsubscribe(PubSubService.AUDIO_DECODED, _audioDecodedHandler);
            Audio.PlaybackEnded -= _audioPlaybackEndedHandler;
            Audio.Dispose();
        }

        /// <summary>
        /// While recording, writes the frame the audio has got to into the recording and shows
        /// it on the device and the MIDI pads
        /// </summary>
        private void OnPlayed()
        {
            // This only acts while recording and playing at the same time. The audio's own time
            // picks the frame.
            if(!LiveRecordingService.IsRecording || !IsPlaying || CurrentRecording is not { } recording) return;

            int frame = TimelineUtils.TimeToFrame(Audio.CurrentTimeMs, DeviceProgramInfo.Hardware.FPS);

            // Written before it is sent out, so what is previewed is what was recorded
            int previewedFrame = LiveRecordingService.WriteNow(DeviceProgramInfo, recording, Math.Max(0, frame));
            LiveStreamService.SendNow(DeviceProgramInfo, recording, previewedFrame);
            MidiPadService.ShowFrame(DeviceProgramInfo, recording, previewedFrame);
        }
    }
}
