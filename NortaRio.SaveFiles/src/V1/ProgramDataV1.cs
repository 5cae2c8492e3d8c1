/*
 * A saved program: its name, its devices and the id of the selected recording.
 */
using System.Collections.Generic;

namespace NortaRio.SaveFiles.V1
{
    public class ProgramDataV1
    {
        public List<DeviceDataV1> Devices { get; set; } = new List<DeviceDataV1>();
        public string Name { get; set; }
        public int SelectedRecordingId { get; set; }
    }
}
