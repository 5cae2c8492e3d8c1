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
                        HardwareId = output.HardwareId,
                        RecordKey = output.RecordKey,
                        Metadata = new Dictionary<string, string>(output.Metadata)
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
                        SoundProject = deviceRecording.SoundProject,
                        IsLengthLocked = deviceRecording.IsLengthLocked,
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
                            HardwareId = dynamicOutput.HardwareId,
                            RecordKey = dynamicOutput.RecordKey,
                            Metadata = new Dictionary<string, string>(dynamicOutput.Metadata)
                        };
                        // The slot is kept as a string in metadata under "DMX.Slot"; loading
                        // parses it back and leaves out a channel without it, so the key must stay
                        // the same on both sides.
                        outputData.Metadata["DMX.Slot"] = dynamicOutput.Slot.ToString();
                        recData.DynamicOutputs.Add(outputData);
                    }

                    // Variations share the main recording's DMX channels, so only their frames,
                    // sound and names are kept.
                    foreach (var variation in deviceRecording.Variations)
                    {
                        var variationData = new RecordingDataV1()
                        {
                            KnownRecordingId = variation.KnownRecordingId,
                            FinalFrame = variation.FinalFrame,
                            VariationName = variation.VariationName,
                            SoundProject = variation.SoundProject,
                            IsLengthLocked = variation.IsLengthLocked,
                            LockStatus = variation.LockStatus,
                            Frames = variation.Frames.Select(innerList => innerList.Take(variation.FinalFrame).ToList()).ToList(),
                            DynamicFrames = variation.DynamicFrames.Select(innerList => innerList.Take(variation.FinalFrame).ToList()).ToList(),
                        };
                        if (device.Hardware.HasAudio && variation.AudioData != null)
                            variationData.AudioFileData.Add(variation.AudioData);
                        else if (device.Hardware.HasAudio && !string.IsNullOrWhiteSpace(variation.LocalAudioFilePath))
                            variationData.AudioFileData.Add(System.IO.File.ReadAllBytes(variation.LocalAudioFilePath));
                        recData.Variations.Add(variationData);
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
        /// device (outputs by HardwareId, recordings by KnownRecordingId) is applied; unknown
        /// devices, recordings and DMX channels without a slot are skipped and reported in
        /// warnings, unknown settings are skipped silently. A file whose devices are all unknown
        /// throws InvalidDataException.
        /// </summary>
        public static AbyssProgram ParseProgram(SaveFileV1 saveFile, ICollection<string>? warnings = null)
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
                // GetHardware returns null for an unknown KnownHardwareId; such a device is skipped.
                if (hardware == null)
                {
                    warnings?.Add($"The device \"{deviceData.Name}\" is of a kind this version does not know (hardware {deviceData.KnownHardwareId}) and was left out.");
                    continue;
                }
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
                        // A null key comes from a file written before keys were saved.
                        if (savedOutput.RecordKey != null)
                            output.RecordKey = savedOutput.RecordKey;
                        output.Metadata = new Dictionary<string, string>(savedOutput.Metadata);

                    }
                }

                // now, all of the data related to the recordings in the program

                for (int i = 0; i < deviceData.Recordings.Count; i++)
                {
                    var savedRec = deviceData.Recordings[i];
                    var deviceRec = device.Recordings.FirstOrDefault(r => r.KnownRecordingId == savedRec.KnownRecordingId);
                    if (deviceRec != null)
                    {
                        deviceRec.FinalFrame = Math.Min(savedRec.FinalFrame, hardware.MaxFrames);
                        deviceRec.LockStatus = savedRec.LockStatus;
                        deviceRec.SoundProject = savedRec.SoundProject;
                        deviceRec.IsLengthLocked = savedRec.IsLengthLocked;

                        // Only the first audio entry is used even when the list holds more.
                        if (hardware.HasAudio && savedRec.AudioFileData.Count > 0)
                            deviceRec.AudioData = savedRec.AudioFileData[0]; // load the first audio file in the list

                        // because the frame data is stripped before saving, we need to pad it out one extra time here.
                        // Rows past the device's outputs are dropped and missing rows stay blank.
                        deviceRec.Frames = savedRec.Frames.Take(deviceRec.Frames.Count).Select(innerList =>
                        {
                            // Pads with zeros up to MaxFrames, e.g. 120 saved frames with
                            // MaxFrames 600 gets 480 zeros; a longer list is cut to MaxFrames.
                            if (innerList.Count > hardware.MaxFrames)
                                innerList.RemoveRange(hardware.MaxFrames, innerList.Count - hardware.MaxFrames);
                            innerList.AddRange(Enumerable.Repeat(0, hardware.MaxFrames - innerList.Count));
                            return innerList;
                        }).Concat(deviceRec.Frames.Skip(savedRec.Frames.Count)).ToList();

                        // A channel without a readable "DMX.Slot" is skipped together with its
                        // frame row.
                        var skipped = new HashSet<int>();
                        for (int d = 0; d < savedRec.DynamicOutputs.Count; d++)
                        {
                            var dynamicOutput = savedRec.DynamicOutputs[d];
                            if (!dynamicOutput.Metadata.TryGetValue("DMX.Slot", out var slotText) || !Int32.TryParse(slotText, out var slot))
                            {
                                skipped.Add(d);
                                warnings?.Add($"The DMX channel \"{dynamicOutput.Name}\" of \"{device.FriendlyName}\" has no DMX slot and was left out.");
                                continue;
                            }
                            var dmxInfo = new NortaRio.Contracts.Devices.Outputs.DMXInfo(dynamicOutput.Name, slot, dynamicOutput.Color);
                            dmxInfo.DisplayType = dynamicOutput.RenderMode;
                            // The saved id keeps the channel's lock state matched.
                            if (!string.IsNullOrEmpty(dynamicOutput.HardwareId))
                                dmxInfo.HardwareId = dynamicOutput.HardwareId;
                            if (dynamicOutput.RecordKey != null)
                                dmxInfo.RecordKey = dynamicOutput.RecordKey;
                            dmxInfo.Metadata = dynamicOutput.Metadata.Where(m => m.Key != "DMX.Slot").ToDictionary(m => m.Key, m => m.Value);
                            deviceRec.DynamicOutputInfo.Add(dmxInfo);
                        }
                        deviceRec.DynamicFrames = savedRec.DynamicFrames.Where((innerList, index) => !skipped.Contains(index)).Select(innerList =>
                        {
                            if (innerList.Count > hardware.MaxFrames)
                                innerList.RemoveRange(hardware.MaxFrames, innerList.Count - hardware.MaxFrames);
                            innerList.AddRange(Enumerable.Repeat(0, hardware.MaxFrames - innerList.Count));
                            return innerList;
                        }).ToList();

                        // Variations are kept at their own length, sharing the channels above.
                        foreach (var savedVariation in savedRec.Variations)
                        {
                            var variation = deviceRec.AddVariation();
                            variation.FinalFrame = Math.Min(savedVariation.FinalFrame, hardware.MaxFrames);
                            variation.VariationName = savedVariation.VariationName ?? "";
                            variation.LockStatus = savedVariation.LockStatus;
                            variation.SoundProject = savedVariation.SoundProject;
                            variation.IsLengthLocked = savedVariation.IsLengthLocked;
                            if (hardware.HasAudio && savedVariation.AudioFileData.Count > 0)
                                variation.AudioData = savedVariation.AudioFileData[0];
                            variation.Frames = savedVariation.Frames.Take(deviceRec.Frames.Count).ToList();
                            variation.DynamicFrames = savedVariation.DynamicFrames.Where((innerList, index) => !skipped.Contains(index)).ToList();
                            variation.PadFramesToLength(variation.FinalFrame);
                            variation.TrimFramesToLength();
                        }
                    }
                    else
                    {
                        warnings?.Add($"A recording of \"{device.FriendlyName}\" this version does not know (recording {savedRec.KnownRecordingId}) was left out.");
                    }
                }
            }

            // Nothing could be opened from a file that does hold devices.
            if (data.Devices.Count > 0 && program.Devices.Count == 0)
                throw new System.IO.InvalidDataException("None of the devices in this project are known to this version.");

            return program;
        }
    }
}
