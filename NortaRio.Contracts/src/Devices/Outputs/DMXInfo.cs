using System;

namespace NortaRio.Contracts.Devices.Outputs
{
    /// <summary>
    /// A light channel: always of type Analog and removable.
    /// </summary>
    public class DMXInfo : OutputInfo
    {
        public int Slot { get; set; }
        /// <summary>
        /// Populates the DMXInfo
        /// </summary>
        /// <param name="name">The Name of the output (eg. Ring 1)</param>
        /// <param name="slot">What dmx slot it is bound to</param>
        public DMXInfo(string name, int slot, string color = "#FF6000") : base(OutputType.Analog, name, Guid.NewGuid().ToString(), color: color)
        {
            Slot = slot;
            IsRemovable = true;
        }
    }
}
