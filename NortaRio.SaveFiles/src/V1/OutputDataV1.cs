using NortaRio.Contracts;
using NortaRio.Contracts.Devices.Outputs;
using System.Collections.Generic;

namespace NortaRio.SaveFiles.V1
{
    public class OutputDataV1
    {
        /// <summary>
        /// Public fields, not properties; the default Newtonsoft serializer still writes them.
        /// </summary>
        public Dictionary<string, string> Metadata = new Dictionary<string, string>();
        public OutputType RenderMode;
        /// <summary>
        /// Default colour used when none is set or stored.
        /// </summary>
        public string Color { get; set; } = "#FF6000";
        public string Name { get; set; }
        public bool IsLocked { get; set; }
        public string HardwareId { get; set; }
        /// <summary>
        /// null in files written before keys were saved; the output then keeps its default key.
        /// </summary>
        public string? RecordKey { get; set; }
    }
}
