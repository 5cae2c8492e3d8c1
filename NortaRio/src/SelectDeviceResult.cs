/*
 * Plain holder pairing an IAbyssDevice with a name string; neither property is validated.
 */
using NortaRio.Contracts.Devices;

namespace NortaRio
{
    public class SelectDeviceResult
    {
        public string FriendlyName { get; set; }
        public IAbyssDevice Device { get; set; }
    }
}
