using NortaRio.Contracts.Audio;
using System.Collections.Generic;

namespace NortaRio.SaveFiles.V1
{
    /// <summary>
    /// One recording of a device, with its variations; collections start empty and SoundProject
    /// stays null for files written before sound projects.
    /// </summary>
    public class RecordingDataV1
    {
        public int KnownRecordingId { get; set; }
        public int FinalFrame { get; set; }
        public List<byte[]> AudioFileData { get; set; } = new List<byte[]>();
        public List<List<int>> Frames { get; set; } = new List<List<int>>();
        public List<List<int>> DynamicFrames { get; set; } = new List<List<int>>();
        public List<OutputDataV1> DynamicOutputs { get; set; } = new List<OutputDataV1>();
        public Dictionary<string, bool> LockStatus { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, string> OutputRenderModes { get; set; } = new Dictionary<string, string>();
        public SoundProjectData? SoundProject { get; set; }
        public bool IsLengthLocked { get; set; }
        public string? VariationName { get; set; }
        public List<RecordingDataV1> Variations { get; set; } = new List<RecordingDataV1>();
    }
}
