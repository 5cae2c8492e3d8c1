using System.Collections.Generic;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Save;

namespace NortaRio.Contracts.Devices
{
    public enum AbyssDeviceType
    {
        Unknown,
        PropController
    }
    /// <summary>
    /// Describes one controller model and how its programs are saved to and loaded from a memory
    /// card.
    /// </summary>
    public interface IAbyssDevice
    {
        /// <summary>
        /// Gets the known id for the device
        /// </summary>
        public int KnownHardwareID { get; }

        //General info
        /// <summary>
        /// Gets the product name
        /// </summary>
        public string ProductName { get; }
        public string FirmwareName { get; }
        /// <summary>
        /// Gets the firmware's file name
        /// </summary>
        public string FirmwareSlug { get; }
        /// <summary>
        /// Gets the product image saved into the program (even before load if possible)
        /// </summary>
        public string ProductImage { get; }
        /// <summary>
        /// Gets the device id
        /// </summary>
        public string DeviceId { get; set; }
        /// <summary>
        /// Gets the device type
        /// </summary>
        public AbyssDeviceType DeviceType { get; }
        /// <summary>
        /// Gets the model number
        /// </summary>
        public int ModelNumber { get; }
        /// <summary>
        /// Gets frames per second of the device
        /// </summary>
        public int FPS { get; }
        /// <summary>
        /// Gets max frame number
        /// </summary>
        public int MaxFrames { get; }
        /// <summary>
        /// Gets length of the animation
        /// </summary>
        public int DefaultAnimationLength { get; }
        /// <summary>
        /// Does the device have DMX controls
        /// </summary>
        public bool HasDMX { get; }
        /// <summary>
        /// How many DMX channels (latest known)
        /// </summary>
        public int DMXChannels { get; }
        /// <summary>
        /// Gets what outputs the device has
        /// </summary>
        public int Outputs { get; }
        /// <summary>
        /// Gets how many inputs it has
        /// </summary>
        public int Inputs { get; }
        /// <summary>
        /// Does it have audio support (output isn't audio related)
        /// </summary>
        public bool HasAudio { get; }
        /// <summary>
        /// The lowest firmware version this program supports
        /// </summary>
        public int MinimumFirmwareVersion { get; }
        /// <summary>
        /// Gets the current firmware version
        /// </summary>
        public int CurrentFirmwareVersion { get; set; }
        /// <summary>
        /// Gets the latest firmware version
        /// </summary>
        public int LatestFirmwareVersion { get; set; }
        /// <summary>
        /// One entry per fixed output; Outputs gives the count.
        /// </summary>
        public List<OutputInfo> OutputInfo { get; }
        /// <summary>
        /// Passed as recordingInfo to Recording.GenerateRecordingsInfo.
        /// </summary>
        public List<RecordingInfo> AvailableRecordingInfo { get; }
        /// <summary>
        /// Template options; a program holds its own entries in DeviceConfig.
        /// </summary>
        public List<ConfigBase> AvailableDeviceConfig { get; }
        /// <summary>
        /// Returns the files to write; streams in the results are left to the caller.
        /// </summary>
        public List<FileToSave> SaveForSDCard(string savePath, IDeviceProgram fullProgram);
        /// <summary>
        /// The returned bool reports whether the program could be built from the folder.
        /// </summary>
        public bool AssembleFromSDCard(IDeviceProgram program, string path);
        /// <summary>
        /// Writes into the given dictionary, adding or replacing entries, rather than returning a
        /// new one.
        /// </summary>
        public void UpsertMetadataForSaveFile(IDeviceProgram fullProgram, Dictionary<string, string> metadata);
        public void ParseMetadataFromSaveFile(IDeviceProgram program, Dictionary<string, string> metadata);
        /// <summary>
        /// index is the position of output within the program's output list.
        /// </summary>
        public void UpsertMetadataForFixedOutput(IDeviceProgram fullProgram, OutputInfo output, int index, Dictionary<string, string> metadata);
        public bool DoesFolderHaveSavedProgram(string path);
        /// <summary>
        /// Device-specific labels by KnownResourceStrings key; a missing key falls back to the default text.
        /// </summary>
        public IReadOnlyDictionary<string, string> ResourceStrings { get; }
        /// <summary>
        /// Options asked once when the device is added; empty means no setup dialog.
        /// </summary>
        public List<ConfigBase> SetupOptions { get; }
        /// <summary>
        /// The oldest firmware that plays variation files; 0 when the device has no variations.
        /// </summary>
        public int MinimumVariationsFirmware { get; }
    }
}
