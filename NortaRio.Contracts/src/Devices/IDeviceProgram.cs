using System.Collections.Generic;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Contracts.Devices
{
    /// <summary>
    /// An editable program for one device; its lists are filled from the device's templates.
    /// </summary>
    public interface IDeviceProgram
    {
        /// <summary>
        /// What the user thinks they are editing when working on a program
        /// </summary>
        public string FriendlyName { get; set; }
        /// <summary>
        /// Each program keeps its own list, so renaming or recoloring here leaves
        /// Hardware.OutputInfo as it is.
        /// </summary>
        public List<OutputInfo> OutputInfo { get; set; }
        public List<Recording> Recordings { get; set; }
        /// <summary>
        /// This is to set rendering targets and other settings
        /// </summary>
        public List<ConfigBase> DeviceConfig { get; set; }
        /// <summary>
        /// Read-only, so a program stays bound to the device it was created for.
        /// </summary>
        public IAbyssDevice Hardware { get; }
    }

}
