using System;
using System.Collections.Generic;

namespace NortaRio.Contracts.Save
{
    /// <summary>
    /// Serialized description of a saved program, holding output names, colors and the light
    /// channels added per recording.
    /// </summary>
    public class DescriptorFile
    {
        /// <summary>
        /// Version of the .json in case this format changes later
        /// </summary>
        public int DescriptorVersion { get; set; } = 1;
        /// <summary>
        /// Matched against the constants in KnownHardwareIDs.
        /// </summary>
        public int KnownHardwareId { get; set; }
        public string? ProgramName { get; set; }
        public string? DeviceName { get; set; }
        public List<DescriptorFile_Output> Outputs { get; set; } = new List<DescriptorFile_Output>();
        public List<DescriptorFile_RecordingInfo> Recordings { get; set; } = new List<DescriptorFile_RecordingInfo>();
    }

    public class DescriptorFile_Output
    {
        /// <summary>
        /// Kept as a string because output ids are strings in OutputInfo even when built from an
        /// int.
        /// </summary>
        public string? OutputId { get; set; }
        public string? Name { get; set; }
        public string? Color { get; set; }
        public string? RenderMode { get; set; }
        /// <summary>
        /// null in descriptors written before keys and groups; the output is then left as it is.
        /// </summary>
        public string? RecordKey { get; set; }
        public Dictionary<string, string>? Metadata { get; set; }
    }

    public class DescriptorFile_RecordingInfo
    {
        /// <summary>
        /// Matched against the ids in KnownRecordingsIDs.
        /// </summary>
        public int KnownRecordingID { get; set; }
        public List<DescriptorFile_DMXOutput> DynamicOutputs { get; set; } = new List<DescriptorFile_DMXOutput>();
        /// <summary>
        /// The name of variation n at index n-1; null in older descriptors.
        /// </summary>
        public List<string>? VariationNames { get; set; }
    }
    public class DescriptorFile_DMXOutput
    {
        public string? Name { get; set; }
        public string? Color { get; set; }
        /// <summary>
        /// Same meaning as DMXInfo.Slot.
        /// </summary>
        public int Slot { get; set; }
        /// <summary>
        /// null in descriptors written before keys and groups; the channel is then left as it is.
        /// </summary>
        public string? RecordKey { get; set; }
        public Dictionary<string, string>? Metadata { get; set; }
    }
}
