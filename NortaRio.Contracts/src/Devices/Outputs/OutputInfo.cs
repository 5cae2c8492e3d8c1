using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaRio.Contracts.Devices.Outputs
{
    /// <summary>
    /// One output of a device, with its hardware identity and how it is shown.
    /// </summary>
    public class OutputInfo
    {
        /// <summary>
        /// What name the item should display to the end user
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// The name attached to the hardware
        /// </summary>
        public string HardwareName { get; set; } = "";
        /// <summary>
        /// The hardware-attached id
        /// </summary>
        public string HardwareId { get; set; } = "";
        /// <summary>
        /// The hardware output type
        /// </summary>
        public OutputType Type { get; set; }
        /// <summary>
        /// The display output that gets rendered (might be different from the type!)
        /// </summary>
        public OutputType DisplayType { get; set; }
        /// <summary>
        /// These are fields, not properties, which matters to serializers that read only
        /// properties.
        /// </summary>
        public bool IsRemovable = false;
        public List<OutputType> AvailableTypes = new List<OutputType>();
        /// <summary>
        /// Any recordings to exclude from the output
        /// </summary>
        public List<int> ExcludedRecordings = new List<int>();
        public string Color { get; set; } = "#FF6000";
        /// <summary>
        /// The key that records into this output live; "" means no key.
        /// </summary>
        public string RecordKey { get; set; } = "";
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// HardwareName starts equal to the shown Name; the primary type is always first in
        /// AvailableTypes.
        /// </summary>
        public OutputInfo(OutputType t, string name, string hardwareId, List<OutputType>? otherRenderTypes = null, string color = "#FF6000")
        {
            Type = t;
            DisplayType = t;
            Name = name;
            HardwareName = name;
            HardwareId = hardwareId;
            AvailableTypes.Add(t);
            if(otherRenderTypes is not null)
            {
                AvailableTypes.AddRange(otherRenderTypes);
            }
            Color = color;
        }
        /// <summary>
        /// The int id is turned into its decimal text, so 3 becomes "3".
        /// </summary>
        public OutputInfo(OutputType t, string name, int hardwareId, List<OutputType>? otherRenderTypes = null, string color = "#FF6000") : this(t, name, hardwareId.ToString(), otherRenderTypes, color) { }
        /// <summary>
        /// Both lists are copied so the copy can change them on its own; IsRemovable is not copied
        /// and falls back to false.
        /// </summary>
        public OutputInfo(OutputInfo other)
        {
            Type = other.Type;
            DisplayType = other.DisplayType;
            Name = other.Name;
            HardwareName = other.HardwareName;
            HardwareId = other.HardwareId;
            Color = other.Color;
            AvailableTypes = other.AvailableTypes.ToList();
            ExcludedRecordings = other.ExcludedRecordings.ToList();
            RecordKey = other.RecordKey;
            Metadata = new Dictionary<string, string>(other.Metadata);
        }

        /// <summary>
        /// Duplicate ids are not filtered and the call can be chained.
        /// </summary>
        public OutputInfo ExcludeFromRecordings(params int[] recordings)
        {
            ExcludedRecordings.AddRange(recordings);
            return this;
        }
    }
}
