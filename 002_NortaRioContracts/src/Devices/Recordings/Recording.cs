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
        public List<DMXInfo> DynamicOutputInfo { get; set; } = new List<DMXInfo>();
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
            LockStatus.Remove(DynamicOutputInfo[index].HardwareId); //No longer needed
            DynamicOutputInfo.RemoveAt(index);
            DynamicFrames.RemoveAt(index);
        }
        /// <summary>
        /// Adds one zeroed frame row for the new channel and starts it unlocked.
        /// </summary>
        public void AddDynamicFrames(DMXInfo output, int maxFrames)
        {
            DynamicOutputInfo.Add(output);
            DynamicFrames.Add(Enumerable.Repeat(0, maxFrames).ToList());
            LockStatus[output.HardwareId] = false;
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
