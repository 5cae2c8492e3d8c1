using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Save;
using NortaRio.Devices;
using NortaRio.SaveFiles.V1;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaRio
{
    /// <summary>
    /// AbyssProgram is the central object of NortaRio.
    /// It contains Programs for one or more devices, and the list of recordings available amongst those devices.
    /// </summary>
    public class AbyssProgram
    {
        /// <summary>
        /// Defaults to "Untitled Project" until set; a loaded save replaces it with the stored
        /// name.
        /// </summary>
        public string ProgramName { get; set; } = "Untitled Project";
        public List<IDeviceProgram> Devices { get; set; } = new List<IDeviceProgram>();
        public List<NortaRio.Contracts.Devices.Recordings.RecordingInfo> AvailableRecordings { get; set; } = new List<NortaRio.Contracts.Devices.Recordings.RecordingInfo>();

        /// <summary>
        /// Creates and adds a device to the program.
        /// </summary>
        /// <param name="device">device type (from HardwareFactory.cs)</param>
        /// <param name="nickname">(optional) a nickname for the device</param>
        public IDeviceProgram AddDevice(NortaRio.Contracts.Devices.IAbyssDevice device, string nickname = null)
        {
            // The new program starts with the device's outputs, blank recordings and cloned
            // config; the nickname only overrides the product name when it is not blank.
            var program = DeviceProgram.CreateNewProgram(device);

            if (!String.IsNullOrWhiteSpace(nickname))
                program.FriendlyName = nickname;

            AddDevice(program);

            return program;
        }

        /// <summary>
        /// Adds the program for a created device to the global program
        /// </summary>
        /// <param name="device">A already-created device program</param>
        public AbyssProgram AddDevice(IDeviceProgram device)
        {
            // The device is added even if it is already in the list; there is no duplicate check
            // here.
            Devices.Add(device);

            // also search for any recordings missing from global recordings
            // we'll just trust they are all exactly the same thing

            for (int i = 0; i < device.Hardware.AvailableRecordingInfo.Count; i++)
            {
                var rec = device.Hardware.AvailableRecordingInfo[i];
                // Recordings are matched by KnownRecordingId only, so a second device offering the
                // same id adds nothing and the first device's info is kept.
                if (AvailableRecordings.Where(x => x.KnownRecordingId == rec.KnownRecordingId).Any() == false)
                    AvailableRecordings.Add(rec);
            }
            

            return this;
        }

        /// <summary>
        /// Builds a version 1 save file from the current state; nothing on this object is changed.
        /// </summary>
        public SaveFileV1 GenerateSaveFile(string programVersion)
        {
            ProgramDataV1 programData = new ProgramDataV1() { Name = ProgramName };

            foreach (var device in Devices)
            {
                var deviceData = new DeviceDataV1()
                {
                    Name = device.FriendlyName,
                    KnownHardwareId = device.Hardware.KnownHardwareID,
                    DeviceId = device.Hardware.DeviceId
                };

                // add all device configurations
                device.Hardware.UpsertMetadataForSaveFile(device, deviceData.Metadata);

                // now process outputs and recordings
                Dictionary<string, string> fixedOutputRenderModes = new Dictionary<string, string>();

                for (int i = 0; i < device.OutputInfo.Count; i++)
                {
                    var output = device.OutputInfo[i];

                    var outputData = new OutputDataV1()
                    {
                        Name = output.Name,
                        Color = output.Color,
                        RenderMode = output.DisplayType,
                        HardwareId = output.HardwareId
                    };

                    device.Hardware.UpsertMetadataForFixedOutput(device, output, i, outputData.Metadata);

                    deviceData.FixedOutputsData.Add(outputData);

                    // Keyed by HardwareId, so two fixed outputs sharing a HardwareId make Add
                    // throw and abort the save.
                    fixedOutputRenderModes.Add(output.HardwareId, output.DisplayType.ToString());
                }

                // next, the recordings and their dynamic outputs

                foreach (var deviceRecording in device.Recordings)
                {
                    var recData = new RecordingDataV1()
                    {
                        KnownRecordingId = deviceRecording.KnownRecordingId,
                        FinalFrame = deviceRecording.FinalFrame,
                    };

                    if (device.Hardware.HasAudio)
                    {
                        // if we have audio data in the object, we should use it
                        // otherwise, the recording *may* still be on the disk,
                        // so if we have a valid file path, we should read it into the object.

                        if (deviceRecording.AudioData != null)
                            recData.AudioFileData.Add(deviceRecording.AudioData);
                        else if (!string.IsNullOrWhiteSpace(deviceRecording.LocalAudioFilePath))
                            recData.AudioFileData.Add(System.IO.File.ReadAllBytes(deviceRecording.LocalAudioFilePath));
                    }

                    // Each frame list is cut to FinalFrame entries so the save holds only used
                    // frames; loading pads them back out to MaxFrames.
                    recData.Frames = deviceRecording.Frames.Select(innerList => innerList.Take(deviceRecording.FinalFrame).ToList()).ToList();
                    recData.DynamicFrames = deviceRecording.DynamicFrames.Select(innerList => innerList.Take(deviceRecording.FinalFrame).ToList()).ToList();
                    recData.LockStatus = deviceRecording.LockStatus;

                    // Every recording of this device shares this one dictionary instance rather
                    // than a copy.
                    recData.OutputRenderModes = fixedOutputRenderModes;

                    // dynamic output names and colors...
                    foreach (var dynamicOutput in deviceRecording.DynamicOutputInfo)
                    {
                        var outputData = new OutputDataV1()
                        {
                            Name = dynamicOutput.Name,
                            Color = dynamicOutput.Color,
                            RenderMode = dynamicOutput.DisplayType,
                        };
                        // The slot is kept as a string in metadata under "DMX.Slot"; loading
                        // parses it back with Int32.Parse, so the key must stay the same on both
                        // sides.
                        outputData.Metadata.Add("DMX.Slot", dynamicOutput.Slot.ToString());
                        recData.DynamicOutputs.Add(outputData);
                    }

                    deviceData.Recordings.Add(recData);
                }

                programData.Devices.Add(deviceData);
            }

            var saveFile = new SaveFileV1()
            {
                Program = programData,
                SaveDate = DateTime.Now,
                NortaRioVersion = programVersion
            };

            return saveFile;
        }

        /// <summary>
        /// Rebuilds a project from a version 1 save. Only data whose ids match the freshly created
        /// device (outputs by HardwareId, recordings by KnownRecordingId) is applied; anything else
        /// in the file is dropped.
        /// </summary>
        public static AbyssProgram ParseProgram(SaveFileV1 saveFile)
        {
            // we must always use HardwareFactory to generate the initial program
            // so our new program can contain additional objects & data if we've updated our hardware devices.

            var data = saveFile.Program;
            var program = new AbyssProgram()
            {
                ProgramName = data.Name,
            };

            // start with all devices, and recordings
            foreach (var deviceData in data.Devices)
            {
                // generate a new hardware and device program (this is the point of change for new code updates)
                var hardware = HardwareFactory.GetHardware(deviceData.KnownHardwareId, deviceData.DeviceId);
                // GetHardware returns null for an unknown KnownHardwareId, and AddDevice would
                // then fail on the null device.
                var device = program.AddDevice(hardware);
                device.FriendlyName = deviceData.Name;

                // parse metadata into hardware specific instructions
                hardware.ParseMetadataFromSaveFile(device, deviceData.Metadata);

                // also, any other device configuration settings will also be available in the metadata dictionary.
                foreach (var metadata in deviceData.Metadata)
                {
                    // find this setting in the program
                    var deviceSettingConfig = device.DeviceConfig.FirstOrDefault(x => x.Key == metadata.Key);

                    // Metadata keys that match no config option are skipped; the same dictionary
                    // was already passed to the hardware above.
                    if (deviceSettingConfig != null)
                        deviceSettingConfig.SetValueFromStr(metadata.Value);
                }

                // next, we need to start processing the fixed outputs that were saved into this file.

                for (int i = 0; i < deviceData.FixedOutputsData.Count; i++)
                {
                    var savedOutput = deviceData.FixedOutputsData[i];

                    // we shouldn't assume the fixed output has the same channel order as it was stored
                    // (and that's why we use the hardware ID to find the output).

                    var output = device.OutputInfo.FirstOrDefault(x => x.HardwareId == savedOutput.HardwareId);
                    if (output != null)
                    {

                        output.Name = savedOutput.Name;
                        output.Color = savedOutput.Color;
                        output.DisplayType = savedOutput.RenderMode;

                    }
                }

                // now, all of the data related to the recordings in the program

                for (int i = 0; i < deviceData.Recordings.Count; i++)
                {
                    var savedRec = deviceData.Recordings[i];
                    var deviceRec = device.Recordings.FirstOrDefault(r => r.KnownRecordingId == savedRec.KnownRecordingId);
                    if (deviceRec != null)
                    {
                        deviceRec.FinalFrame = savedRec.FinalFrame;
                        deviceRec.LockStatus = savedRec.LockStatus;

                        // Only the first audio entry is used even when the list holds more.
                        if (hardware.HasAudio && savedRec.AudioFileData.Count > 0)
                            deviceRec.AudioData = savedRec.AudioFileData[0]; // load the first audio file in the list

                        // because the frame data is stripped before saving, we need to pad it out one extra time here.
                        deviceRec.Frames = savedRec.Frames.Select(innerList =>
                        {
                            // Pads with zeros up to MaxFrames, e.g. 120 saved frames with
                            // MaxFrames 600 gets 480 zeros; a list longer than MaxFrames gives a
                            // negative count and Repeat throws.
                            innerList.AddRange(Enumerable.Repeat(0, hardware.MaxFrames - innerList.Count));
                            return innerList;
                        }).ToList();
                        deviceRec.DynamicFrames = savedRec.DynamicFrames.Select(innerList =>
                        {
                            innerList.AddRange(Enumerable.Repeat(0, hardware.MaxFrames - innerList.Count));
                            return innerList;
                        }).ToList();

                        // Saved dynamic outputs are appended to whatever the new recording already
                        // holds, and a missing "DMX.Slot" key throws.
                        foreach (var dynamicOutput in savedRec.DynamicOutputs)
                        {
                            var dmxInfo = new NortaRio.Contracts.Devices.Outputs.DMXInfo(dynamicOutput.Name, Int32.Parse(dynamicOutput.Metadata["DMX.Slot"]), dynamicOutput.Color);
                            dmxInfo.DisplayType = dynamicOutput.RenderMode;
                            deviceRec.DynamicOutputInfo.Add(dmxInfo);
                        }
                    }
                }
            }

            return program;
        }
    }
}
