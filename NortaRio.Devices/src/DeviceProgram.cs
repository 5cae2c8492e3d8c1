using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Save;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaRio.Devices
{
    public class DeviceProgram : IDeviceProgram
    {
        public NortaRio.Contracts.Devices.IAbyssDevice Hardware { get; private set; }

        public string FriendlyName { get; set; } = "Abyss Device";

        public List<OutputInfo> OutputInfo { get; set; } = new List<OutputInfo>();

        public List<Recording> Recordings { get; set; } = new List<Recording>();

        public List<NortaRio.Contracts.Devices.ConfigOptions.ConfigBase> DeviceConfig { get; set; } = new List<NortaRio.Contracts.Devices.ConfigOptions.ConfigBase>();

        /// <summary>
        /// Create a new device program using a particular device definition.
        /// This is generally called from the factory method below.
        /// 
        /// The object should be seen as INACTIVE: it's just a device plus recordings, it hasn't been loaded with actual data yet.
        /// </summary>
        public DeviceProgram(NortaRio.Contracts.Devices.IAbyssDevice device)
        {
            // Hardware can only be set here, so a program stays bound to the device it was built
            // for.
            Hardware = device;
        }

        /// <summary>
        /// Generates a new DeviceProgram for a device, with the device's outputs, blank recordings
        /// and a copy of the device's available configuration options.
        /// </summary>
        /// <param name="device">the device to create the program for</param>
        public static DeviceProgram CreateNewProgram(NortaRio.Contracts.Devices.IAbyssDevice device)
        {
            DeviceProgram program = new DeviceProgram(device)
            {
                FriendlyName = device.ProductName
            };

            // Copies only the first device.Outputs entries of the device's OutputInfo, so that
            // list must hold at least that many.
            for (int i = 0; i < device.Outputs; i++)
            {
                program.OutputInfo.Add(new OutputInfo(device.OutputInfo[i]));
            }
            DefaultRecordKeys.AssignTo(program.OutputInfo);

            program.Recordings = Recording.GenerateRecordingsInfo(
                    device.AvailableRecordingInfo, 
                    device.Outputs,  
                    device.HasDMX ? device.DMXChannels:0, 
                    device.MaxFrames, 
                    device.DefaultAnimationLength);

            // Each config option is cloned so that editing one program's settings does not change
            // the shared device definition.
            foreach(var conf in device.AvailableDeviceConfig)
                program.DeviceConfig.Add(conf.Clone());

            return program;
        }

        /// <summary>
        /// Generate a new device program object by reading data from a previously extracted SD card.
        /// This method will figure out what recordings have been loaded and do the appropriate things
        /// (to load the output data, timeline frame data, and audio data from the path specified).
        /// The hardware specification is also required to tell us what to call the outputs, which OpenLighting
        /// DMX-512 channel the data begins at, and which recordings we want to populate (frame data lengths, where the
        /// recording assets are mapped, recording names)
        /// </summary>
        public static DeviceProgram LoadFromSDCard(string path, IAbyssDevice device)
        {
            //
            // this function exists here to allow hardware abstraction
            // every device, every version of the device, and every unknown device will extract programs differently
            // we want this class to know nothing about hardware-specific implementations
            //

            var deviceProgram = DeviceProgram.CreateNewProgram(device);

            // the hardware can call methods on the DeviceProgram object at any time,
            // and should put outputs and recordings into the correct places in its own data structures...
            if (device.AssembleFromSDCard(deviceProgram, path) == false)
                return null;
    
            return deviceProgram;
        }

        /// <summary>
        /// Applies names, colours and render modes from a descriptor onto this program; a null
        /// descriptor changes nothing.
        /// </summary>
        public void PopulateDetailsFromDescriptorFile(DescriptorFile descriptions)
        {
            if (descriptions == null)
                return;

            if (!String.IsNullOrWhiteSpace(descriptions.DeviceName))
                FriendlyName = descriptions.DeviceName;

            foreach(var output in descriptions.Outputs)
            {
                var hardwareOutput = OutputInfo.Find(o => o.HardwareId == output.OutputId);
                if (hardwareOutput != null)
                {
                    hardwareOutput.Name = output.Name;
                    hardwareOutput.Color = output.Color;

                    // parse the output type string
                    if (Enum.TryParse<OutputType>(output.RenderMode, out var renderType) && hardwareOutput.AvailableTypes.Contains(renderType))
                        hardwareOutput.DisplayType = renderType;

                    // Keys and groups are missing (null) in older descriptors and then stay as they are.
                    if (output.RecordKey != null)
                        hardwareOutput.RecordKey = output.RecordKey;
                    if (output.Metadata != null)
                        hardwareOutput.Metadata = new Dictionary<string, string>(output.Metadata);
                }
            }

            foreach(var savedRec in descriptions.Recordings)
            {
                Recording? rec = Recordings.FirstOrDefault(r => r.KnownRecordingId == savedRec.KnownRecordingID);
                if (rec != null)
                {

                    // apply DMX renaming -- other fields like frame finish time are detected automatically
                    foreach(var dynamicOutputs in rec.DynamicOutputInfo)
                    {
                        // DMX channels are matched by slot number; when several share a slot, the
                        // first one wins.
                        var renamedDmxChannel = savedRec.DynamicOutputs.FirstOrDefault(o => o.Slot == dynamicOutputs.Slot);
                        if(renamedDmxChannel != null)
                        {
                            dynamicOutputs.Name = renamedDmxChannel.Name;
                            dynamicOutputs.Color = renamedDmxChannel.Color;
                            if (renamedDmxChannel.RecordKey != null)
                                dynamicOutputs.RecordKey = renamedDmxChannel.RecordKey;
                            if (renamedDmxChannel.Metadata != null)
                                dynamicOutputs.Metadata = new Dictionary<string, string>(renamedDmxChannel.Metadata);
                        }
                    }    

                    // variation names are not on the card itself
                    for (int n = 0; n < (savedRec.VariationNames?.Count ?? 0); n++)
                    {
                        var variation = rec.GetVariation(n + 1);
                        if (variation != null)
                            variation.VariationName = savedRec.VariationNames[n];
                    }
                }
            }

        }
    }
}
