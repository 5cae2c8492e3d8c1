using NortaRio.Contracts.Devices.Inputs;

namespace NortaRio.Contracts.Devices.Recordings{
    /// <summary>
    /// Describes a recording a device offers, before any frames exist.
    /// </summary>
    public class RecordingInfo
    {
        public InputType Type { get; set; }
        /// <summary>
        /// Read-only, so the id stays fixed once built from universalId.
        /// </summary>
        public int KnownRecordingId { get; }
        public string Name { get; set; }
        /// <summary>
        /// How many recordings this input may hold, the main recording included.
        /// </summary>
        public int MaxVariations { get; set; } = 1;
        public bool SupportsVariations => MaxVariations > 1;
        public RecordingInfo(InputType type, int universalId, string name)
        {
            Type = type;
            KnownRecordingId = universalId;
            Name = name;
        }
        
    }
}
