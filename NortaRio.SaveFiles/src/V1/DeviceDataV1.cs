/*
 * Serializable record of one device in a saved program: its id, name, hardware id, metadata, fixed
 * outputs and recordings.
 */
using System.Collections.Generic;

namespace NortaRio.SaveFiles.V1
{
    public class DeviceDataV1
    {
        /// <summary>
        /// The collections start empty, so a new device has no null lists.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
        public List<OutputDataV1> FixedOutputsData { get; set; } = new List<OutputDataV1>();
        public List<RecordingDataV1> Recordings { get; set; } = new List<RecordingDataV1>();
        public int KnownHardwareId { get; set; }
        public string DeviceId { get; set; }
        public string Name { get; set; }
    }
}
