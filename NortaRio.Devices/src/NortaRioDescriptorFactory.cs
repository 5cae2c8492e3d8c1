/*
 * Builds, writes and reads the ".NortaRio" descriptor JSON. It holds a device program's names,
 * colors, render modes, record keys and metadata for fixed outputs and per-recording DMX channels,
 * plus variation names, but no frames or audio. Generate copies these from the program, and
 * GenerateForSave serializes the result into an in-memory stream. Load reads the file back from a
 * directory, and PopulateDetailsFromDescriptorFile applies it by matching output ids, recording
 * ids and DMX slots.
 */
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Save;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NortaRio.Devices
{
    public static class NortaRioDescriptorFactory
    {
        public static DescriptorFile Generate(IDeviceProgram deviceProgram, string programName)
        {
            var descriptorInfo = new DescriptorFile()
            {
                ProgramName = programName,
                DeviceName = deviceProgram.FriendlyName,
                KnownHardwareId = deviceProgram.Hardware.KnownHardwareID
            };

            foreach (var output in deviceProgram.OutputInfo)
            {
                // OutputId carries the HardwareId, which PopulateDetailsFromDescriptorFile uses to
                // find the output again. RenderMode is stored as the enum name and parsed back
                // with Enum.TryParse.
                descriptorInfo.Outputs.Add(new DescriptorFile_Output()
                {
                    OutputId = output.HardwareId,
                    Name = output.Name,
                    Color = output.Color,
                    RenderMode = output.DisplayType.ToString(),
                    RecordKey = output.RecordKey,
                    Metadata = new Dictionary<string, string>(output.Metadata)
                });
            }

            foreach (var recording in deviceProgram.Recordings)
            {
                var newRecording = new DescriptorFile_RecordingInfo();
                newRecording.KnownRecordingID = recording.KnownRecordingId;
                // Names are kept in variation order, because loading gives entry n to
                // GetVariation(n + 1).
                newRecording.VariationNames = recording.Variations.Select(v => v.VariationName).ToList();

                foreach (var dynOutput in recording.DynamicOutputInfo)
                {
                    // Slot is what loading matches DMX channels on; no HardwareId is written for
                    // them here.
                    newRecording.DynamicOutputs.Add(new DescriptorFile_DMXOutput()
                    {
                        Name = dynOutput.Name,
                        Color = dynOutput.Color,
                        Slot = dynOutput.Slot,
                        RecordKey = dynOutput.RecordKey,
                        Metadata = new Dictionary<string, string>(dynOutput.Metadata)
                    });
                }

                descriptorInfo.Recordings.Add(newRecording);
            }

            return descriptorInfo;
        }

        /// <summary>
        /// The descriptor files that go on the card beside the device's own files.
        /// </summary>
        public static List<FileToSave> GenerateFilesForSave(IDeviceProgram deviceProgram, string programName)
            => [GenerateForSave(deviceProgram, programName)];

        public static FileToSave GenerateForSave(IDeviceProgram deviceProgram, string programName)
        {
            // This name must match the one Load combines with the card directory.
            var file = new FileToSave()
            {
                Name = ".NortaRio",
                Path = "",
                Contents = new MemoryStream()
            };

            // create the .NortaRio file to be saved in this Abyss project
            var descriptorInfo = Generate(deviceProgram, programName);
            // leaveOpen keeps the MemoryStream usable after both writers are disposed, so the
            // caller can read Contents; its Position is left at the end of the JSON.
            using (var sw = new StreamWriter(file.Contents, leaveOpen: true))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(writer, descriptorInfo);
                writer.Flush();
            }

            return file;
        }

        public static DescriptorFile Load(string path)
        {
            var projectFilePath = System.IO.Path.Combine(path, ".NortaRio");
            // A missing file gives null, as do unreadable or malformed contents below;
            // PopulateDetailsFromDescriptorFile treats null as nothing to apply.
            if (!File.Exists(projectFilePath))
                return null;

            try
            {
                // FileShare.ReadWrite lets the read go ahead while another handle has the file
                // open for writing.
                using var fs = new FileStream(projectFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs);
                using (JsonReader reader = new JsonTextReader(sr))
                {
                    var serializer = new JsonSerializer();
                    return serializer.Deserialize<DescriptorFile>(reader);
                }
            }
            catch(Exception)
            {
                return null;
            }
        }
    }
}
