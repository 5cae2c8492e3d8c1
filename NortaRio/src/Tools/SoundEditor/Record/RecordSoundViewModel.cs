using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using NortaRio.Services.Audio;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Audio.Editing;
using NortaRio.Logging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.Tools.SoundEditor.Record
{
    /// <summary>
    /// Records from the microphone into the open project. The take goes onto the selected track,
    /// where the playhead is - which is what makes building a song up out of lines and noises
    /// possible, with the recorded part and the music lining up by ear.
    ///
    /// The microphone is only opened while this dialog is open, and nothing is recorded until the
    /// user asks to. Levels are read in the window timer rather than on the audio thread.
    /// </summary>
    public partial class RecordSoundViewModel : ObservableObject, IDisposable
    {
        /// <summary>One take, in seconds. Keeps a forgotten Stop from eating memory.</summary>
        public const double MaxTakeSeconds = 10 * 60;

        private readonly SoundEditorViewModel _editor;
        private readonly DispatcherTimer _reader;
        private MicrophoneInput? _microphone;
        private readonly List<float> _take = new();

        private double _recordAt;
        private Guid? _recordTrackId;

        /// <summary>A level at or above this on any buffer means the take clips.</summary>
        private const float TooLoudPeak = 0.99f;

        /// <summary>
        /// Static so the choice outlives this dialog and is offered first the next time Record is
        /// opened.
        /// </summary>
        private static string? _lastDevice;

        public ObservableCollection<MicrophoneDevice> Devices { get; } = new();

        [ObservableProperty] private MicrophoneDevice? _selectedDevice;
        [ObservableProperty] private bool _isRecording;
        [ObservableProperty] private double _level;
        [ObservableProperty] private bool _wasTooLoud;
        [ObservableProperty] private string _status = "";
        [ObservableProperty] private string _error = "";

        /// <summary>Raised when a take has been added, so the window can close.</summary>
        public event Action? TakeAdded;

        public RecordSoundViewModel(SoundEditorViewModel editor)
        {
            _editor = editor;
            _editor.PropertyChanged += OnEditorChanged;

            _reader = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _reader.Tick += (_, _) => ReadMicrophone();
        }

        public bool HasMicrophone => _microphone != null;

        /// <summary>You can't change microphones while recording.</summary>
        public bool CanChangeDevice => !IsRecording && Devices.Count > 0;

        public bool HasError => !string.IsNullOrEmpty(Error);

        public string RecordText => IsRecording ? "Stop" : "Record";

        public string ElapsedText => SoundEditorViewModel.FormatTime(_take.Count / (double)MicrophoneInput.SampleRate);

        /// <summary>Where the take will go, shown before recording starts.</summary>
        public string PlacementText
        {
            get
            {
                if (IsRecording) return "Recording from " + SoundEditorViewModel.FormatTime(_recordAt, true);

                var track = _editor.SelectedTrack?.Name ?? "a new track";
                return $"Goes on {track} at {_editor.PlayheadText}, or a new track if that spot is taken";
            }
        }

        public string PermissionHint
        {
            get
            {
                if (OperatingSystem.IsWindows())
                    return "No level when you speak? In Windows Settings, under Privacy & security > Microphone, turn on " +
                           "\"Let desktop apps access your microphone\".";
                if (OperatingSystem.IsMacOS())
                    return "No level when you speak? In System Settings, under Privacy & Security > Microphone, turn this program on.";
                return "No level when you speak? Check the input device and its volume in your sound settings.";
            }
        }

        public void Start()
        {
            // The list is rebuilt on every Start, so devices plugged in since last time appear.
            // Setting SelectedDevice at the end opens the chosen microphone.
            Devices.Clear();
            foreach (var device in MicrophoneInput.ListDevices()) Devices.Add(device);
            OnPropertyChanged(nameof(CanChangeDevice));

            if (Devices.Count == 0)
            {
                Error = "No microphone was found. Plug one in, then open Record again.";
                return;
            }

            // The one that was used last time, then the system's pick, then the first on the list.
            var defaultDevice = MicrophoneInput.DefaultDeviceName();
            SelectedDevice = Devices.FirstOrDefault(d => d.Name == _lastDevice)
                          ?? Devices.FirstOrDefault(d => d.Name == defaultDevice)
                          ?? Devices[0];
        }

        private void OpenMicrophone(string? name)
        {
            // Any open device and the level timer are stopped first, so two microphones are never
            // open at once. A null name, which means the selection was cleared, leaves the dialog
            // with no microphone.
            CloseMicrophone();
            Error = "";
            if (name == null) return;

            _microphone = MicrophoneInput.Open(name);
            OnPropertyChanged(nameof(HasMicrophone));

            if (_microphone == null)
            {
                Error = "That microphone couldn't be opened. It may be in use by another program, or this program may not be allowed to use it.";
                return;
            }

            // This is remembered across dialogs only once the device has actually opened, so a
            // device that failed isn't picked again next time.
            _lastDevice = name;
            _microphone.Start();
            _reader.Start();
        }

        private void CloseMicrophone()
        {
            _reader.Stop();
            _microphone?.Dispose();
            _microphone = null;
            Level = 0;
            OnPropertyChanged(nameof(HasMicrophone));
        }

        private void ReadMicrophone()
        {
            if (_microphone == null) return;

            // The device has gone - unplugged, or switched off in the sound settings. Everything in
            // the take up to now is kept; the rest of it will never come.
            if (!_microphone.IsConnected)
            {
                LostMicrophone();
                return;
            }

            var frames = _microphone.Read();
            if (frames.Length == 0) return;

            var peak = 0f;
            foreach (var frame in frames) peak = Math.Max(peak, Math.Abs(frame));

            // Dulled, so the meter doesn't twitch on every block of a quiet room.
            var shown = Math.Clamp((AudioFormat.GainToDb(peak) + 60) / 60.0, 0, 1);
            // Each tick the meter falls to 85% of its last value unless the new peak is higher. At
            // 30 ms ticks, a full-scale reading drops to about half in roughly four ticks.
            Level = Math.Max(shown, Level * 0.85);

            if (!IsRecording) return;

            _take.AddRange(frames);
            OnPropertyChanged(nameof(ElapsedText));
            if (peak >= TooLoudPeak) WasTooLoud = true;
            // At 44100 samples a second the cap is 26,460,000 samples. The check runs once per
            // timer tick, so a take can pass the cap by up to one block before it is finished.
            if (_take.Count >= MaxTakeSeconds * MicrophoneInput.SampleRate) FinishTakeAsync();
        }

        private void LostMicrophone()
        {
            // The take is finished before the microphone is closed. FinishTakeAsync reads from the
            // microphone first, and closing would set it to null.
            if (IsRecording) FinishTakeAsync();
            CloseMicrophone();
            Error = "The microphone was disconnected. Plug it back in, then open Record again.";
        }

        public async Task ToggleRecordingAsync()
        {
            if (IsRecording) await FinishTakeAsync();
            else StartRecording();
        }

        private void StartRecording()
        {
            if (_microphone == null) return;

            _editor.Stop();
            // This read is thrown away, so only sound made after Record is pressed goes into the
            // take.
            _microphone.Read(); // whatever was made while waiting - a click of the button, the room

            _take.Clear();
            // The spot and track are fixed when recording starts, so moving the playhead or
            // picking another track mid-take doesn't move the finished clip.
            _recordAt = _editor.Playhead;
            _recordTrackId = _editor.SelectedTrack?.Id;

            WasTooLoud = false;
            Error = "";
            Status = "";
            IsRecording = true;
        }

        private async Task FinishTakeAsync()
        {
            if (!IsRecording) return;

            // Samples that arrived since the last timer tick are picked up here, so the end of the
            // take isn't lost when Stop is pressed between two ticks.
            if (_microphone != null) _take.AddRange(_microphone.Read());
            IsRecording = false;

            // Anything under a tenth of a second (4410 samples at 44100 Hz) is treated as an empty
            // press of Record and then Stop, and no clip is made.
            if (_take.Count < MicrophoneInput.SampleRate / 10)
            {
                _take.Clear();
                Status = "Nothing was recorded.";
                return;
            }

            var name = NextTakeName();
            // The frames are copied out before the list is cleared. The take is treated as 44100
            // Hz mono, the same rate the elapsed time and the cap assume.
            var audio = new PcmBuffer(_take.ToArray(), MicrophoneInput.SampleRate, 1);
            _take.Clear();
            OnPropertyChanged(nameof(ElapsedText));

            try
            {
                // Built on a worker - a long take is a noticeable amount of work.
                var source = await Task.Run(() => new SoundSource(name, audio, null));
                _editor.AddRecording(source, _recordAt, _recordTrackId);
                Status = $"Added \"{name}\" at {SoundEditorViewModel.FormatTime(_recordAt, true)}.";
                TakeAdded?.Invoke();
            }
            catch (Exception e)
            {
                LoggingService.GetLogger().Error(e, "Couldn't add a microphone recording to the Sound Editor");
                Error = "The recording couldn't be added. " + e.Message;
            }
        }

        /// <summary>Numbered over whatever the project already holds, so a take never replaces another.</summary>
        private string NextTakeName()
        {
            var number = 1;
            while (_editor.Project.AllClips.Any(c => c.Name == $"Recording {number}")) number++;
            return $"Recording {number}";
        }

        private void OnEditorChanged(object? sender, PropertyChangedEventArgs e)
        {
            // PlacementText depends on the editor's playhead and selected track, so it has to be
            // refreshed when either of them changes.
            if (e.PropertyName is nameof(SoundEditorViewModel.Playhead) or nameof(SoundEditorViewModel.SelectedTrackId))
                OnPropertyChanged(nameof(PlacementText));
        }

        partial void OnSelectedDeviceChanged(MicrophoneDevice? value) => OpenMicrophone(value?.Name);

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            switch (e.PropertyName)
            {
                // These computed properties have no setters of their own, so their change notices
                // are raised from here.
                case nameof(IsRecording):
                    OnPropertyChanged(nameof(RecordText));
                    OnPropertyChanged(nameof(CanChangeDevice));
                    OnPropertyChanged(nameof(PlacementText));
                    OnPropertyChanged(nameof(ElapsedText));
                    break;
                case nameof(Error):
                    OnPropertyChanged(nameof(HasError));
                    break;
            }
        }

        public void Dispose()
        {
            _editor.PropertyChanged -= OnEditorChanged;
            // This is not awaited. The synchronous part, which collects the last samples and
            // clears IsRecording, runs before CloseMicrophone. The clip is added once the worker
            // finishes.
            if (IsRecording) FinishTakeAsync();
            CloseMicrophone();
        }
    }
}
