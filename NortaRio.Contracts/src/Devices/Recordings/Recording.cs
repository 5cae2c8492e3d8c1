using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio.Contracts.Devices.Recordings
{
    /// <summary>
    /// One timed recording: a list of frame values per fixed output plus per-channel light frames
    /// and audio.
    /// </summary>
    public class Recording
    {
        public int KnownRecordingId { get; set; }
        /// <summary>
        /// The frames that are in the recording
        /// </summary>
        public List<List<int>> Frames { get; set; } = new List<List<int>>();
        /// <summary>
        /// The farthest frame in the recording to play
        /// </summary>
        public int FinalFrame { get; set; }
        /// <summary>
        /// The path on this PC to the original audiofile that was loaded (QOL thing)
        /// </summary>
        public string LocalAudioFilePath { get; set; } = string.Empty;
        /// <summary>
        /// The raw audio data
        /// </summary>
        public byte[] AudioData { get; set; }
        public AudioData? DecodedAudioData { get; set; }
        /// <summary>
        /// The sound editor's project for exactly this AudioData; cleared when the audio is replaced.
        /// </summary>
        public SoundProjectData? SoundProject { get; set; }
        /// <summary>
        /// When set, nothing may move the recording past FinalFrame.
        /// </summary>
        public bool IsLengthLocked { get; set; }
        /// <summary>
        /// FinalFrame when the audio was last sent to the device; null when never sent.
        /// </summary>
        public int? AudioFramesOnController { get; set; }
        private List<DMXInfo> _dynamicOutputInfo = new List<DMXInfo>();
        /// <summary>
        /// Variations share their main recording's channel list.
        /// </summary>
        public List<DMXInfo> DynamicOutputInfo { get => MainRecording._dynamicOutputInfo; set => MainRecording._dynamicOutputInfo = value; }
        /// <summary>
        /// dynamic DMX data. List<int> => OutputNumber, List<int> => Frames
        /// </summary>
        public List<List<int>> DynamicFrames { get; set; } = new List<List<int>>();
        public Dictionary<string, bool> LockStatus { get; set; } = new Dictionary<string, bool>();
        /// <summary>
        /// DynamicOutputInfo, DynamicFrames and LockStatus must stay in step, so all three are
        /// updated together.
        /// </summary>
        public void ClearDynamicFrame(int index)
        {
            // An index past the end is ignored; a negative index still throws.
            if (index >= DynamicOutputInfo.Count) { return; }
            // Removing the lock entry first needs the HardwareId before the output is dropped from
            // the list.
            foreach (var recording in AllVariations)
            {
                recording.LockStatus.Remove(DynamicOutputInfo[index].HardwareId); //No longer needed
                if (index < recording.DynamicFrames.Count) recording.DynamicFrames.RemoveAt(index);
            }
            DynamicOutputInfo.RemoveAt(index);
        }
        /// <summary>
        /// Adds one zeroed frame row for the new channel and starts it unlocked; the main recording
        /// gets maxFrames, every variation a row as long as its own frames.
        /// </summary>
        public void AddDynamicFrames(DMXInfo output, int maxFrames)
        {
            DynamicOutputInfo.Add(output);
            foreach (var recording in AllVariations)
            {
                int length = !recording.IsVariation ? maxFrames : recording.Frames.Count > 0 ? recording.Frames[0].Count : recording.FinalFrame;
                recording.DynamicFrames.Add(Enumerable.Repeat(0, length).ToList());
                recording.LockStatus[output.HardwareId] = false;
            }
        }

        private Recording? _mainRecording;
        private List<Recording> _variations = new List<Recording>();
        /// <summary>
        /// The recording that owns the variations; a main recording is its own.
        /// </summary>
        public Recording MainRecording => _mainRecording ?? this;
        public bool IsVariation => _mainRecording != null;
        /// <summary>
        /// The variations in order, without the main recording; the same list from every member.
        /// </summary>
        public List<Recording> Variations => MainRecording._variations;
        /// <summary>
        /// The main recording first, then its variations.
        /// </summary>
        public IEnumerable<Recording> AllVariations => new[] { MainRecording }.Concat(Variations);
        /// <summary>
        /// 0 for the main recording; a variation's 1-based place in the list.
        /// </summary>
        public int VariationNumber { get; set; }
        public string VariationName { get; set; } = "";
        public string VariationLabel => string.IsNullOrWhiteSpace(VariationName) ? VariationNumber.ToString("000") : VariationName;

        /// <summary>
        /// 0 is the main recording, 1..Count the variations; any other number gives null.
        /// </summary>
        public Recording? GetVariation(int number)
        {
            if (number == 0) return MainRecording;
            return number >= 1 && number <= Variations.Count ? Variations[number - 1] : null;
        }

        /// <summary>
        /// Appends an empty variation sharing the main recording's DMX channels; the caller gives it
        /// its length and frames.
        /// </summary>
        public Recording AddVariation()
        {
            var main = MainRecording;
            var variation = new Recording { KnownRecordingId = main.KnownRecordingId, _mainRecording = main };
            main._variations.Add(variation);
            variation.VariationNumber = main._variations.Count;
            return variation;
        }

        /// <summary>
        /// The removed variation keeps its owner, so undo can put it back.
        /// </summary>
        public void RemoveVariation(Recording variation)
        {
            Variations.Remove(variation);
            RenumberVariations();
        }

        public void RenumberVariations()
        {
            for (int i = 0; i < Variations.Count; i++)
                Variations[i].VariationNumber = i + 1;
        }

        /// <summary>
        /// Copies frames, length, audio, sound project and locks; identity, name and the shared
        /// channel list stay.
        /// </summary>
        public void CopyFrom(Recording source)
        {
            Frames = source.Frames.Select(row => row.ToList()).ToList();
            DynamicFrames = source.DynamicFrames.Select(row => row.ToList()).ToList();
            FinalFrame = source.FinalFrame;
            AudioData = source.AudioData;
            LocalAudioFilePath = source.LocalAudioFilePath;
            DecodedAudioData = source.DecodedAudioData;
            SoundProject = source.SoundProject;
            LockStatus = new Dictionary<string, bool>(source.LockStatus);
            IsLengthLocked = source.IsLengthLocked;
        }

        /// <summary>
        /// One zero row of length per output of the main recording and per DMX channel.
        /// </summary>
        public void FillWithBlankFrames(int length)
        {
            Frames = MainRecording.Frames.Select(_ => Enumerable.Repeat(0, length).ToList()).ToList();
            DynamicFrames = DynamicOutputInfo.Select(_ => Enumerable.Repeat(0, length).ToList()).ToList();
        }

        /// <summary>
        /// Extends every row with zeros up to length, keeping its values.
        /// </summary>
        public void PadFramesToLength(int length)
        {
            foreach (var row in Frames.Concat(DynamicFrames))
                if (row.Count < length) row.AddRange(Enumerable.Repeat(0, length - row.Count));
        }

        /// <summary>
        /// Cuts every row to FinalFrame entries.
        /// </summary>
        public void TrimFramesToLength()
        {
            foreach (var row in Frames.Concat(DynamicFrames))
                if (row.Count > FinalFrame) row.RemoveRange(FinalFrame, row.Count - FinalFrame);
        }
        /// <summary>
        /// Builds one empty recording per entry, each with outputs rows of maxFrames zeros; with 2
        /// entries, 4 outputs and 100 frames that is 8 rows of 100.
        /// </summary>
        static public List<Recording> GenerateRecordingsInfo(List<RecordingInfo> recordingInfo, int outputs, int dynamicChannels, int maxFrames, int defaultLength) {
            List<Recording> list = new List<Recording>();
            for (int i = 0; i < recordingInfo.Count; i++)
            {
                RecordingInfo item = recordingInfo[i];
                Recording recording = new Recording
                {
                    FinalFrame = defaultLength,
                    KnownRecordingId = item.KnownRecordingId,
                };
                // dynamicChannels is not used here, so no light-channel rows are created.
                for (int j = 0; j < outputs; j++)
                {
                    recording.Frames.Add(Enumerable.Repeat(0, maxFrames).ToList());
                }
                
                list.Add(recording);
            }

            return list;
        }

        /// <summary>
        /// An id with no entry counts as unlocked.
        /// </summary>
        public bool IsLocked(string hardwareId)
        {
            return LockStatus.ContainsKey(hardwareId) && LockStatus[hardwareId];
        }
        /// <summary>
        /// The first toggle of an unknown id locks it; returns the new state.
        /// </summary>
        public bool ToggleLock(string hardwareId)
        {
            if (LockStatus.ContainsKey(hardwareId))
            {
                LockStatus[hardwareId] = !LockStatus[hardwareId];
            }
            else
            {
                LockStatus[hardwareId] = true;
            }
            return LockStatus[hardwareId];
        }
    }
}
