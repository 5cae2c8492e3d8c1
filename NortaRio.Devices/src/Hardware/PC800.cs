/*
 * Describes an eight-output, two-input prop controller with audio and DMX, and converts a device
 * program to and from the files on its SD card. Saving builds a list of files: a fixed-offset
 * CONFIG.PC8, a three-byte-per-frame .PC8 for each recording with its 000.mp3, DMX slot lists with
 * a 20-channel frame file and a .MEM file for further channels, and numbered variation files with
 * optional audio. Reading mirrors each encoder with a parser that caps frame counts at MaxFrames
 * and ignores a trailing partial frame. Both directions rely on the order of
 * AvailableRecordingInfo to map recordings to the AMB, IN1 and IN2 names, and both refresh
 * CurrentFirmwareVersion and DeviceId from version.txt.
 */
using NortaRio.Contracts;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Inputs;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Save;
using NortaRio.Contracts.Utils;
using System.Text;

namespace NortaRio.Devices.Hardware
{
    /// <summary>
    /// Device description and SD card file codec; the constant properties below feed both the
    /// writers and the readers, so a count such as DMXChannelsInFlash shapes the file format in
    /// both directions.
    /// </summary>
    public class PC800 : IAbyssBusDevice
    {
        #region CONSTANT PROPERTIES

        public int KnownHardwareID { get; } = 800;
        public string ProductName { get; } = "Elrario Octo (PC-800)";
        public string ProductImage { get; } = "/Assets/hardware-images/PC-800.png";
        public string FirmwareName { get; } = "PC-800.BIN";
        public string FirmwareSlug { get; } = "pc-800";
        public int MinimumFirmwareVersion { get; } = 4;
        public int LatestFirmwareVersion { get; set; } = 4;
        /// <summary>
        /// Starts at 1 and is overwritten from the firmwareVersion field of version.txt whenever
        /// SaveForSDCard or AssembleFromSDCard finds and parses that file.
        /// </summary>
        public int CurrentFirmwareVersion { get; set; } = 1;
        public IReadOnlyDictionary<string, string> ResourceStrings { get; } = new Dictionary<string, string>();
        public List<ConfigBase> SetupOptions { get; } = new List<ConfigBase>();
        /// <summary>
        /// Variation files and live control are taken to need no firmware beyond the minimum one.
        /// </summary>
        public int MinimumVariationsFirmware { get; } = 4;
        public bool SupportsLiveControl { get; } = true;
        public int MinimumLiveControlFirmware { get; } = 4;
        public AbyssDeviceType DeviceType { get; } = AbyssDeviceType.PropController;
        public int ModelNumber { get; } = 800;
        /// <summary>
        /// Six digital outputs plus two analog ones; the frame codecs loop over Outputs - 2 for the
        /// bit-packed digital outputs and handle indices 6 and 7 as full bytes.
        /// </summary>
        public int Outputs { get; } = 8;
        public int Inputs { get; } = 2;
        public bool HasAudio { get; } = true;
        public int FPS { get; } = 60;
        /// <summary>
        /// Upper bound on the frames every parser here accepts; at 60 FPS, 349525 frames last about
        /// 97 minutes, and a full main frame file is 349525 × 3 = 1,048,575 bytes.
        /// </summary>
        public int MaxFrames { get; } = 349525;
        public bool HasDMX { get; } = true;
        /// <summary>
        /// Also caps how many lines AddDMXChannels reads from a slot list.
        /// </summary>
        public int DMXChannels { get; } = 512;
        /// <summary>
        /// Channels stored per frame in a DMX .PC8 file; channels past this index go to the .MEM
        /// file, which is only written when a recording has more than 20 channels.
        /// </summary>
        public int DMXChannelsInFlash { get; } = 20;

        /// <summary>
        /// Keys that tie each config entry below to the byte and bit that GetConfigFile and
        /// AssembleFromSDCard use for it, and to its save metadata entry.
        /// </summary>
        public static string CFG_WRITE_PROTECTED = "Octo.WriteProtect";
        public static string CFG_MP3_MIX_MODE = "Octo.MP3MixMode";
        public static string CFG_TRIG_AFTER_AMB = "Octo.TriggerAfterAmbient";
        public static string CFG_VOLUME = "Octo.Volume";
        public static string CFG_NO_LOOP = "Octo.InputsNoLoop";
        public static string CFG_ALTERNATE_INPUTS = "Octo.AlternateInputs";
        public static string CFG_IN1_INVERT = "Octo.Input1Invert";
        public static string CFG_IN1_INTERRUPT = "Octo.Input1Interrupt";
        public static string CFG_IN2_INVERT = "Octo.Input2Invert";
        public static string CFG_IN2_INTERRUPT = "Octo.Input2Interrupt";
        public static string CFG_LOCK_UNTIL_IN2 = "Octo.LockUntilInput2";
        public static string CFG_AMB_RESUME = "Octo.AmbientResume";
        public static string CFG_EO_MODE = "Octo.OutputZero.Mode";
        public static string CFG_EO_INVERT = "Octo.OutputZero.Invert";
        public static string CFG_EO_LASTACTION = "Octo.Output0LastAction";

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Filled from the hardwareId field of version.txt.
        /// </summary>
        public string DeviceId { get; set; }

        public int DefaultAnimationLength { get; }

        /// <summary>
        /// Options offered for this device with their defaults. Volume ranges 0 to 100, default 80,
        /// and is stored inverted at config offset 90; the Output Zero Mode value 0 to 4 is written
        /// as a raw byte at offset 50.
        /// </summary>
        public List<ConfigBase> AvailableDeviceConfig { get; } = new List<ConfigBase>() {
            new SliderConfig(CFG_VOLUME, "Volume", "Volume level for the sounds on the controller", 80).SetMin(0).SetMax(100),
            new BoolConfig(CFG_WRITE_PROTECTED, "Write Protect", "Prevent the buttons from doing anything on the controller", false),
            new BoolConfig(CFG_MP3_MIX_MODE, "MP3 Mix Mode", "Play all the sounds in a folder when that input is activated", false),
            new BoolConfig(CFG_AMB_RESUME, "Ambient Resume", "When an input is done playing resume at last spot in ambient recording", false),
            new BoolConfig(CFG_TRIG_AFTER_AMB, "Trigger After Ambient", "When the ambient is done playing activate Input 1", false),
            new BoolConfig(CFG_NO_LOOP, "Inputs No Loop", "Prevents inputs from looping if the input trigger is held active", false),
            new BoolConfig(CFG_ALTERNATE_INPUTS, "Alternate Inputs", "Each time the controller is triggered it will play the next input", false),
            new BoolConfig(CFG_IN1_INVERT, "Input 1 Inverted", "Makes Input 1 trigger when LOW versus HIGH", false),
            new BoolConfig(CFG_IN1_INTERRUPT, "Input 1 Interruptible", "Makes Input 1 able to be interrupted by another input", false),
            new BoolConfig(CFG_IN2_INVERT, "Input 2 Inverted", "Makes Input 2 trigger when LOW versus HIGH", false),
            new BoolConfig(CFG_IN2_INTERRUPT, "Input 2 Interruptible", "Other inputs will interrupt Input 2 playing", false),
            new BoolConfig(CFG_LOCK_UNTIL_IN2, "Lock Until Input 2", "Once Input 1 is finished playing the controller will be locked until Input 2 is triggered", false),
            new DropDownConfig(CFG_EO_MODE, "Output Zero Mode", "Output Zero operating mode", 0).AddOption("Default", 0).AddOption("Start", 1).AddOption("End", 2).AddOption("Start & End", 3).AddOption("Strobe", 4),
            new BoolConfig(CFG_EO_INVERT, "Output Zero Invert", "Invert Ouput Zero", false),
            new BoolConfig(CFG_EO_LASTACTION, "Output Zero Last Action", "End Output 0 after the last output turns off (not when the recording ends)", false),
        };

        /// <summary>
        /// Outputs 1 to 6 are digital and pack into one bit each per frame; outputs 7 and 8 are
        /// analog and keep a full byte level in the second and third frame bytes.
        /// </summary>
        public List<OutputInfo> OutputInfo { get; } = new List<OutputInfo>() {
            new OutputInfo(OutputType.Digital, "Output 1", 1, null, "#FF6000"),
            new OutputInfo(OutputType.Digital, "Output 2", 2, null, "#FF6000"),
            new OutputInfo(OutputType.Digital, "Output 3", 3, null, "#FF6000"),
            new OutputInfo(OutputType.Digital, "Output 4", 4, null, "#FF6000"),
            new OutputInfo(OutputType.Digital, "Output 5", 5, null, "#FF6000"),
            new OutputInfo(OutputType.Digital, "Output 6", 6, null, "#FF6000"),
            new OutputInfo(OutputType.Analog, "Output 7", 7, new List<OutputType>() { OutputType.Digital }, "#FF6000"),
            new OutputInfo(OutputType.Analog, "Output 8", 8, new List<OutputType>() { OutputType.Digital }, "#FF6000"),
        };

        /// <summary>
        /// The order matters: index 0 maps to the AMB file names and folder, and index i above 0
        /// maps to IN{i}, both when saving and when reading variations.
        /// </summary>
        public List<RecordingInfo> AvailableRecordingInfo { get; set; } = new List<RecordingInfo>() {
            new RecordingInfo(InputType.Ambient, KnownRecordingsIDs.Ambient.Id, KnownRecordingsIDs.Ambient.Name) { MaxVariations = 1000 },
            new RecordingInfo(InputType.Physical, KnownRecordingsIDs.Input1.Id, KnownRecordingsIDs.Input1.Name) { MaxVariations = 1000 },
            new RecordingInfo(InputType.Physical, KnownRecordingsIDs.Input2.Id, KnownRecordingsIDs.Input2.Name) { MaxVariations = 1000 },
        };

        /// <summary>
        /// Captures the named groups productName, firmwareVersion, firmwareDate, abyssBusVersion
        /// and hardwareId; only firmwareVersion and hardwareId are used, and the Model Number line
        /// must literally read PC-800.
        /// </summary>
        public static string VersionTxtTemplate = @"^(?<productName>.+?)\s*\r?\n
    Model \s+ Number:\sPC-800\s*\r?\n
    Firmware \s+ Version:\s*(?<firmwareVersion>.+?)\s*\r?\n
    Firmware \s+ Date:\s*(?<firmwareDate>.+?)\s*\n
    AbyssBus \s+ Version:\s*(?<abyssBusVersion>.+?)\s*\r?\n
    Unique \s+ Identifier:\s*(?<hardwareId>.+?)\s*$";

        #endregion

        #region SAVING

        /// <summary>
        /// Builds every file for the card. CONFIG.PC8 comes first; then, for each recording the
        /// program holds, come its main frame file at the card root, its 000.mp3 in the recording
        /// folder, its DMX files and its numbered variations. A RecordingInfo with no matching
        /// recording in the program adds no files.
        /// </summary>
        public List<FileToSave> SaveForSDCard(string savePath, IDeviceProgram fullProgram)
        {
            // Refreshes CurrentFirmwareVersion and DeviceId from the card's version.txt before the
            // files are built; a failure there does not stop the save.
            _ParseVersionAndHardwareId(savePath);

            List<FileToSave> ret = new List<FileToSave>();

            ret.Add(GetConfigFile(fullProgram));
            for (int i = 0; i < AvailableRecordingInfo.Count; i++)
            {
                Recording recording = fullProgram.Recordings.FirstOrDefault(r => r.KnownRecordingId == AvailableRecordingInfo[i].KnownRecordingId);
                if (recording != null)
                {
                    // Index 0 is the ambient recording, and Input1 and Input2 become IN1 and IN2,
                    // so one name serves as both the root file stem and the sound folder.
                    string folder = i == 0 ? "AMB" : $"IN{i}";

                    //recording
                    FileToSave file = new FileToSave()
                    {
                        Name = $"{folder}.PC8",
                        Path = "",
                        Contents = GetStreamForRecording(recording),
                    };
                    ret.Add(file);

                    //audio
                    if (!string.IsNullOrWhiteSpace(recording.LocalAudioFilePath) || recording.AudioData != null)
                    {
                        // GetAudioFile uses AudioData when it is present and otherwise opens the
                        // local file, so either source is enough.
                        ret.Add(GetAudioFile(recording.LocalAudioFilePath, folder, recording.AudioData));
                    }

                    // DMX files are only written for recordings with at least one dynamic channel.
                    if (recording.DynamicOutputInfo.Count > 0)
                    {
                        // AMB becomes DMXAMB, IN1 becomes DMX1 and IN2 becomes DMX2, the names
                        // AssembleFromSDCard looks for.
                        string dmxFolder = "DMX" + folder.Replace("IN", "");
                        //channels
                        file = new FileToSave()
                        {
                            Name = $"{dmxFolder}.txt",
                            Path = "",
                            Contents = new MemoryStream()
                        };
                        // leaveOpen is true, so disposing the writer leaves the MemoryStream open
                        // for the caller to read.
                        using (TextWriter writer = new StreamWriter(file.Contents, (Encoding)null, -1, true))
                        {
                            foreach (DMXInfo d in recording.DynamicOutputInfo)
                            {
                                // One slot number per line, in channel order; the reader turns
                                // line n back into dynamic channel n, so this order must match the
                                // columns of the DMX frame files.
                                writer.WriteLine(d.Slot);
                                writer.Flush();
                            }
                        }
                        ret.Add(file);

                        //flash recording
                        file = new FileToSave()
                        {
                            Name = $"{dmxFolder}.PC8",
                            Path = "",
                            Contents = GetStreamForDMXRecording(recording)
                        };
                        ret.Add(file);

                        // The first 20 channels always go into the .PC8 file and only the channels
                        // beyond need the .MEM file; for example, 25 channels give a .MEM holding
                        // 5 channels per frame.
                        if (recording.DynamicOutputInfo.Count > DMXChannelsInFlash)
                        {
                            //expanded recording
                            file = new FileToSave()
                            {
                                Name = $"{dmxFolder}.MEM",
                                Path = "",
                                Contents = GetStreamForDMXExpandedRecording(recording)
                            };
                            ret.Add(file);
                        }
                    }

                    // variations: NNN.PC8 (and NNN.mp3) in the recording's sound folder
                    foreach (Recording variation in recording.Variations)
                    {
                        // Zero-padded to three digits, so variation 7 is saved as 007.PC8 in the
                        // recording folder, beside the main 000.mp3.
                        string number = variation.VariationNumber.ToString("000");
                        // Same audio rule as for the main recording; the result is also stored as
                        // the audio flag in the variation header.
                        bool hasAudio = !string.IsNullOrWhiteSpace(variation.LocalAudioFilePath) || variation.AudioData != null;
                        ret.Add(new FileToSave()
                        {
                            Name = $"{number}.PC8",
                            Path = folder,
                            Contents = GetStreamForVariation(variation, hasAudio)
                        });
                        if (hasAudio)
                        {
                            FileToSave audio = GetAudioFile(variation.LocalAudioFilePath, folder, variation.AudioData);
                            // Renamed from 000.mp3 so the variation's audio sits beside its
                            // NNN.PC8 under the same number.
                            audio.Name = $"{number}.mp3";
                            ret.Add(audio);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads version.txt in the given folder through VersionFileParsing with
        /// VersionTxtTemplate. Any exception, such as a missing file or a non-numeric version, is
        /// swallowed; a value set before the failure stays, and the rest keep their previous
        /// values.
        /// </summary>
        void _ParseVersionAndHardwareId(string path)
        {
            try
            {
                Dictionary<string, string> versionInfo = VersionFileParsing.Parse(VersionTxtTemplate, Path.Combine(path, "version.txt"));

                if (versionInfo.ContainsKey("firmwareVersion"))
                {
                    CurrentFirmwareVersion = int.Parse(versionInfo["firmwareVersion"]);
                }

                if (versionInfo.ContainsKey("hardwareId"))
                {
                    DeviceId = versionInfo["hardwareId"];
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Encodes the main frame file as three bytes per frame for frames 0 to FinalFrame - 1. The
        /// first byte packs outputs 1 to 6 as bits 0 to 5 plus the Bits.BIT8 flag; the second and
        /// third bytes are the levels of outputs 7 and 8. For example, outputs 1 and 3 on give bits
        /// 0b000101 plus the flag.
        /// </summary>
        private Stream GetStreamForRecording(Recording recording)
        {
            MemoryStream stream = new MemoryStream();

            for (int i = 0; i < recording.FinalFrame; i++)
            {
                byte first = 0;
                for (byte o = 0; o < 6; o++)
                {
                    //a non-zero number means output is active
                    if (recording.Frames[o][i] > 0)
                    {
                        // Any level above zero counts as on, so the exact level of outputs 1 to 6
                        // is lost and reads back as 255.
                        first |= (byte)(1 << o);
                    }
                }
                Bits.SetBit(ref first, Bits.BIT8); //BIT7 = 0, BIT8 = 1

                // The cast keeps only the low 8 bits of the stored level.
                byte second = (byte)recording.Frames[6][i];
                byte third = (byte)recording.Frames[7][i];

                stream.WriteByte(first);
                stream.WriteByte(second);
                stream.WriteByte(third);
            }

            return stream;
        }

        /// <summary>
        /// A variation file: "PC8V", version 1, header length 16, UInt16 DMX channel count, UInt32
        /// frame count and UInt32 audio flag, then per frame the 3 bytes of the main file followed
        /// by one byte per DMX channel.
        /// </summary>
        private Stream GetStreamForVariation(Recording variation, bool hasAudio)
        {
            MemoryStream stream = new MemoryStream();
            // The channel count comes from DynamicOutputInfo but the values come from
            // DynamicFrames, so both lists must hold the same channels in the same order.
            int channels = variation.DynamicOutputInfo.Count;

            // Header bytes: magic at 0 to 3, format version at 4, header length at 5, channel
            // count at 6 and 7, frame count at 8 to 11, audio flag at 12 to 15; 4 + 1 + 1 + 2 + 4
            // + 4 = 16, the header length written. BitConverter uses the machine's byte order.
            stream.Write(Encoding.ASCII.GetBytes("PC8V"), 0, 4);
            stream.WriteByte(1);
            stream.WriteByte(16);
            stream.Write(BitConverter.GetBytes((ushort)channels), 0, 2);
            stream.Write(BitConverter.GetBytes((uint)variation.FinalFrame), 0, 4);
            stream.Write(BitConverter.GetBytes(hasAudio ? 1u : 0u), 0, 4);

            // Reuses the main encoder so the fixed-output bytes match a main .PC8 frame exactly;
            // frame i starts at offset i × 3 of this array.
            byte[] fixedFrames = ((MemoryStream)GetStreamForRecording(variation)).ToArray();
            // Each frame takes 3 + channels bytes, so 10 frames with 2 channels give 16 + 10 × 5 =
            // 66 bytes in total.
            for (int i = 0; i < variation.FinalFrame; i++)
            {
                stream.Write(fixedFrames, i * 3, 3);
                for (int o = 0; o < channels; o++)
                {
                    stream.WriteByte((byte)variation.DynamicFrames[o][i]);
                }
            }

            return stream;
        }

        /// <summary>
        /// Encodes the DMX .PC8 with exactly 20 bytes per frame whatever the channel count. Slots
        /// past the recording's channels are written as zero, and channels past 20 are left for the
        /// .MEM file; for example, 3 channels give 3 values followed by 17 zeros in each frame.
        /// </summary>
        private Stream GetStreamForDMXRecording(Recording recording)
        {
            MemoryStream stream = new MemoryStream();

            // This local hides the 512-channel DMXChannels property; here it is the recording's
            // channel count.
            int DMXChannels = recording.DynamicOutputInfo.Count;

            for (int i = 0; i < recording.FinalFrame; i++)
            {
                for (int o = 0; o < DMXChannelsInFlash; o++)
                {
                    int val = 0;
                    if (o < DMXChannels)
                    {
                        val = recording.DynamicFrames[o][i];
                    }

                    stream.WriteByte((byte)val);
                }
            }

            return stream;
        }

        /// <summary>
        /// Encodes the .MEM file as a two-byte count of channels past the first 20, then that many
        /// bytes per frame, taken from dynamic channel 20 onward. SaveForSDCard only calls it when
        /// a recording has more than 20 channels, so the count is at least 1.
        /// </summary>
        private Stream GetStreamForDMXExpandedRecording(Recording recording)
        {
            MemoryStream stream = new MemoryStream();

            int DMXChannels = recording.DynamicOutputInfo.Count - DMXChannelsInFlash;
            stream.Write(BitConverter.GetBytes((ushort)DMXChannels), 0, 2);

            for (int i = 0; i < recording.FinalFrame; i++)
            {
                for (int o = 0; o < DMXChannels; o++)
                {
                    stream.WriteByte((byte)recording.DynamicFrames[DMXChannelsInFlash + o][i]);
                }
            }

            return stream;
        }

        /// <summary>
        /// Describes an audio file named 000.mp3 in the given folder, which callers rename for
        /// variations. In-memory data wins over the path; otherwise a read-only FileStream is
        /// opened at once, so a missing file throws here.
        /// </summary>
        private FileToSave GetAudioFile(string filePath, string folder, byte[] data = null)
        {
            // /AMB/000.MP3 or /IN1/000.MP3 or /IN2/000.MP3
            FileToSave audioFile = new FileToSave()
            {
                Name = "000.mp3",
                Path = folder
            };
            if (data != null)
            {
                audioFile.Contents = new MemoryStream(data);
            }
            else
            {
                audioFile.Contents = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            return audioFile;
        }

        /// <summary>
        /// Builds CONFIG.PC8 by writing bytes at fixed offsets 0, 1, 30, 50, 60, 110 and 90. Moving
        /// the position past the end of a MemoryStream and then writing fills the gap with zeros,
        /// so the file ends up 111 bytes long with every unused byte zero. AssembleFromSDCard reads
        /// the same offsets, so any offset changed here must change there as well.
        /// </summary>
        private FileToSave GetConfigFile(IDeviceProgram program)
        {
            FileToSave configFile = new FileToSave()
            {
                Name = "CONFIG.PC8",
                Path = "",
                Contents = new MemoryStream()
            };
            configFile.Contents.WriteByte(0);

            //Byte 1
            byte byteOne = Bits.Assemble(
                program.GetBoolConfig(CFG_WRITE_PROTECTED),
                false,
                program.GetBoolConfig(CFG_MP3_MIX_MODE), 
                program.GetBoolConfig(CFG_TRIG_AFTER_AMB),
                false,
                false,
                false,
                false
                );

            configFile.Contents.WriteByte(byteOne);

            //Bytes 2, 3, 4
            configFile.Contents.Position = 20;
            //Bytes 5, 6, 7
            configFile.Contents.Position = 30;
            
            //Byte 8
            byte byteEight = Bits.Assemble(
                program.GetBoolConfig(CFG_IN1_INVERT),
                program.GetBoolConfig(CFG_NO_LOOP),
                program.GetBoolConfig(CFG_IN2_INVERT),
                program.GetBoolConfig(CFG_ALTERNATE_INPUTS),
                program.GetBoolConfig(CFG_IN1_INTERRUPT),
                program.GetBoolConfig(CFG_IN2_INTERRUPT),
                program.GetBoolConfig(CFG_LOCK_UNTIL_IN2),
                false
                );

            // Written at offset 30, the byte AssembleFromSDCard reads as configFile[30].
            configFile.Contents.WriteByte(byteEight);



            //Byte 9
            configFile.Contents.Position = 50;
            // The dropdown value, 0 to 4 for the options above, is stored as a raw byte.
            configFile.Contents.WriteByte((byte)program.GetDropDownConfig(CFG_EO_MODE));

            //Byte 10
            configFile.Contents.Position = 60;
            byte byteTen = Bits.Assemble(
                program.GetBoolConfig(CFG_EO_INVERT),
                program.GetBoolConfig(CFG_EO_LASTACTION),
                false,
                false,
                false,
                false,
                false,
                false
                );

            // Written at offset 60 and read back from configFile[60].
            configFile.Contents.WriteByte(byteTen);



            //Byte 15
            configFile.Contents.Position = 110;
            byte byteFifteen = Bits.Assemble(
                program.GetBoolConfig(CFG_AMB_RESUME),
                false,
                false,
                false,
                false,
                false,
                false,
                false
                );

            // Offset 110 is the last byte position written, so it sets the file length to 111.
            configFile.Contents.WriteByte(byteFifteen);

            configFile.Contents.Position = 90;
            // Volume is stored inverted: a volume of 80 is written as 20, and reading subtracts
            // from 100 again. Writing at 90 after 110 only overwrites a zero already in the
            // stream.
            configFile.Contents.WriteByte((byte)(100 - program.GetSliderConfig(CFG_VOLUME)));

            return configFile;
        }

        #endregion

        #region SAVE METADATA

        /// <summary>
        /// Collects every config key and value as strings. The device's own AvailableDeviceConfig
        /// values go in first, then the program's DeviceConfig entries overwrite any shared key, so
        /// the program's values win and keys found only in the device list keep the device value.
        /// </summary>
        public void UpsertMetadataForSaveFile(IDeviceProgram fullProgram, Dictionary<string, string> metadata)
        {
            foreach (ConfigBase config in AvailableDeviceConfig)
            {
                metadata[config.Key] = config.GetValue().ToString();
            }

            foreach (ConfigBase config in fullProgram.DeviceConfig)
            {
                metadata[config.Key] = config.GetValue().ToString();
            }
        }

        public void ParseMetadataFromSaveFile(IDeviceProgram program, Dictionary<string, string> metadata)
        {

        }

        public void UpsertMetadataForFixedOutput(IDeviceProgram fullProgram, OutputInfo output, int index, Dictionary<string, string> metadata)
        {

        }

        #endregion

        #region READING

        /// <summary>
        /// A folder counts as holding a saved program when CONFIG.PC8 exists in it; no other file
        /// is checked.
        /// </summary>
        public bool DoesFolderHaveSavedProgram(string path)
        {
            string file = Path.Combine(path, "CONFIG.PC8");
            if (!File.Exists(file))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the program from a card folder in a fixed order: config bytes, main frame files
        /// with their 000.mp3, DMX channel lists and frames, removal of placeholder channels,
        /// numbered variations, and finally version.txt. The DMX step follows the main frames
        /// because it only lengthens FinalFrame, and variations take the parent's FinalFrame as
        /// their starting length. Missing optional files are skipped, and it returns true unless an
        /// exception escapes.
        /// </summary>
        public bool AssembleFromSDCard(IDeviceProgram program, string path)
        {
            // CONFIG.PC8 must exist and hold at least 111 bytes, since offsets up to 110 are
            // indexed directly.
            byte[] configFile = File.ReadAllBytes(Path.Combine(path, "CONFIG.PC8"));

            //Byte 2
            bool[] arrByteTwo = Bits.Dissassemble(configFile[1]);
            // Flag [1] of this byte is not read; the writer always stores false there.
            program.SetBoolConfig(CFG_WRITE_PROTECTED, arrByteTwo[0]);
            program.SetBoolConfig(CFG_MP3_MIX_MODE, arrByteTwo[2]);
            program.SetBoolConfig(CFG_TRIG_AFTER_AMB, arrByteTwo[3]);

            //Byte 31
            bool[] arrByteThirtyOne = Bits.Dissassemble(configFile[30]);
            program.SetBoolConfig(CFG_IN1_INVERT, arrByteThirtyOne[0]);
            program.SetBoolConfig(CFG_NO_LOOP, arrByteThirtyOne[1]);
            program.SetBoolConfig(CFG_IN2_INVERT, arrByteThirtyOne[2]);
            program.SetBoolConfig(CFG_ALTERNATE_INPUTS, arrByteThirtyOne[3]);
            program.SetBoolConfig(CFG_IN1_INTERRUPT, arrByteThirtyOne[4]);
            program.SetBoolConfig(CFG_IN2_INTERRUPT, arrByteThirtyOne[5]);
            program.SetBoolConfig(CFG_LOCK_UNTIL_IN2, arrByteThirtyOne[6]);

            //Byte 51
            byte byteFiftyOne = configFile[50];
            program.SetDropDownConfig(CFG_EO_MODE, byteFiftyOne);

            //Byte 61
            bool[] arrByteSixtyOne = Bits.Dissassemble(configFile[60]);
            program.SetBoolConfig(CFG_EO_INVERT, arrByteSixtyOne[0]);
            program.SetBoolConfig(CFG_EO_LASTACTION, arrByteSixtyOne[1]);

            //Byte 111
            bool[] arrByteOneEleven = Bits.Dissassemble(configFile[110]);
            program.SetBoolConfig(CFG_AMB_RESUME, arrByteOneEleven[0]);

            //Byte 91
            byte byteNinetyOne = configFile[90];
            // Undoes the inversion from GetConfigFile: a stored 20 becomes volume 80.
            program.SetSliderConfig(CFG_VOLUME, 100 - byteNinetyOne);


            #region RECORDINGS

            string amb = Path.Combine(path, "AMB.PC8");
            // A main recording is only loaded when both its frame file and a matching recording in
            // the program exist; the sound is optional.
            if (File.Exists(amb))
            {
                byte[] file = File.ReadAllBytes(amb);
                Recording r = program.Recordings.Find(r => r.KnownRecordingId == KnownRecordingsIDs.Ambient.Id);
                if (r != null)
                {
                    // Sets the digital and analog outputs and FinalFrame from the three-byte
                    // frames.
                    ParseProgramFile(program, r, file);

                    //sound
                    string audioFilePath = Path.Combine(path, "AMB", "000.mp3");
                    if (File.Exists(audioFilePath))
                    {
                        // Loaded into AudioData, the source GetAudioFile prefers when the program
                        // is saved again.
                        r.AudioData = File.ReadAllBytes(audioFilePath);
                    }
                }
            }

            string in1 = Path.Combine(path, "IN1.PC8");
            if (File.Exists(in1))
            {
                byte[] file = File.ReadAllBytes(in1);
                Recording r = program.Recordings.Find(r => r.KnownRecordingId == KnownRecordingsIDs.Input1.Id);
                if (r != null)
                {
                    ParseProgramFile(program, r, file);

                    //sound
                    string audioFilePath = Path.Combine(path, "IN1", "000.mp3");
                    if (File.Exists(audioFilePath))
                    {
                        r.AudioData = File.ReadAllBytes(audioFilePath);
                    }
                }
            }

            string in2 = Path.Combine(path, "IN2.PC8");
            if (File.Exists(in2))
            {
                byte[] file = File.ReadAllBytes(in2);
                Recording r = program.Recordings.Find(r => r.KnownRecordingId == KnownRecordingsIDs.Input2.Id);
                if (r != null)
                {
                    ParseProgramFile(program, r, file);

                    //sound
                    string audioFilePath = Path.Combine(path, "IN2", "000.mp3");
                    if (File.Exists(audioFilePath))
                    {
                        r.AudioData = File.ReadAllBytes(audioFilePath);
                    }
                }
            }

            #endregion

            #region DMX Recordings

            string dmxamb = Path.Combine(path, "DMXAMB.PC8");
            if (File.Exists(dmxamb))
            {
                Recording r = program.Recordings.Find(r => r.KnownRecordingId == KnownRecordingsIDs.Ambient.Id);
                if (r != null)
                {
                    // Frames are only read when the slot list exists, because AddDMXChannels
                    // creates the channels the parsers fill; without it the DMX frame file is
                    // ignored.
                    if (AddDMXChannels(r, path, "DMXAMB.txt", "DMX1.txt"))
                    {
                        byte[] file = File.ReadAllBytes(dmxamb);
                        // Fills at most the first 20 channels; the .MEM file below fills the rest
                        // when the list created more than 20.
                        ParseDMXProgramFile(program, r, file);

                        //parse the extra recording if it exists
                        string extraFile = Path.Combine(path, "DMXAMB.MEM");
                        if (File.Exists(extraFile))
                        {
                            ParseDMXExpandedProgramFile(program, r, File.ReadAllBytes(extraFile));
                        }
                    }
                }
            }

            string dmx1 = Path.Combine(path, "DMX1.PC8");
            if (File.Exists(dmx1))
            {
                Recording r = program.Recordings.Find(r => r.KnownRecordingId == KnownRecordingsIDs.Input1.Id);
                if (r != null)
                {
                    if (AddDMXChannels(r, path, "DMX1.txt", "DMX1.txt"))
                    {
                        byte[] file = File.ReadAllBytes(dmx1);
                        ParseDMXProgramFile(program, r, file);

                        //parse the extra recording if it exists
                        string extraFile = Path.Combine(path, "DMX1.MEM");
                        if (File.Exists(extraFile))
                        {
                            ParseDMXExpandedProgramFile(program, r, File.ReadAllBytes(extraFile));
                        }
                    }
                }
            }

            string dmx2 = Path.Combine(path, "DMX2.PC8");
            if (File.Exists(dmx2))
            {
                Recording r = program.Recordings.Find(r => r.KnownRecordingId == KnownRecordingsIDs.Input2.Id);
                if (r != null)
                {
                    if (AddDMXChannels(r, path, "DMX2.txt", "DMX1.txt"))
                    {
                        byte[] file = File.ReadAllBytes(dmx2);
                        ParseDMXProgramFile(program, r, file);

                        //parse the extra recording if it exists
                        string extraFile = Path.Combine(path, "DMX2.MEM");
                        if (File.Exists(extraFile))
                        {
                            ParseDMXExpandedProgramFile(program, r, File.ReadAllBytes(extraFile));
                        }
                    }
                }
            }

            // Lines without a slot only held a data column; their placeholder channels go now.
            foreach (Recording r in program.Recordings)
            {
                // Counts down so that removing channel c does not shift the indices still to be
                // checked.
                for (int c = r.DynamicOutputInfo.Count - 1; c >= 0; c--)
                {
                    if (r.DynamicOutputInfo[c].Slot < 0)
                        r.ClearDynamicFrame(c);
                }
            }

            #endregion

            #region Variations

            // Extra numbered files beside 000.mp3 are variations: NNN.PC8 holds frames, and an
            // NNN.mp3 alone is a silent-frames variation unless MP3 Mix Mode plays it as a mix sound.
            bool mixMode = program.GetBoolConfig(CFG_MP3_MIX_MODE);
            // The folder and recording are chosen per index exactly as SaveForSDCard names them.
            for (int i = 0; i < AvailableRecordingInfo.Count; i++)
            {
                string folder = Path.Combine(path, i == 0 ? "AMB" : $"IN{i}");
                Recording r = program.Recordings.Find(r => r.KnownRecordingId == AvailableRecordingInfo[i].KnownRecordingId);
                // Recordings without a folder on the card get no variations.
                if (r == null || !Directory.Exists(folder))
                    continue;

                var frameFiles = new SortedDictionary<int, string>();
                var audioFiles = new SortedDictionary<int, string>();
                foreach (string found in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileNameWithoutExtension(found);
                    // Only three-character numeric names from 001 upward count; 000 is the main
                    // audio and is skipped here.
                    if (name.Length != 3 || !int.TryParse(name, out int number) || number < 1)
                        continue;
                    if (Path.GetExtension(found).Equals(".PC8", StringComparison.OrdinalIgnoreCase))
                        frameFiles[number] = found;
                    else if (Path.GetExtension(found).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                        audioFiles[number] = found;
                }

                // The union of two sorted key sets is not itself sorted, so Order sorts it. With
                // mix mode off, 001.PC8, 001.mp3 and 002.mp3 give variation 1 with frames and
                // audio and variation 2 with blank frames and audio; with mix mode on, only
                // variation 1 is created, still with its 001.mp3.
                foreach (int number in frameFiles.Keys.Union(mixMode ? [] : audioFiles.Keys).Order())
                {
                    Recording variation = r.AddVariation();
                    // Starts as blank frames as long as the parent, which an audio-only variation
                    // keeps; a frame file then replaces the length with its own.
                    variation.FinalFrame = r.FinalFrame;
                    variation.FillWithBlankFrames(variation.FinalFrame);
                    if (frameFiles.TryGetValue(number, out string frameFile))
                        ParseVariationFile(variation, File.ReadAllBytes(frameFile));
                    if (audioFiles.TryGetValue(number, out string audioFile))
                        variation.AudioData = File.ReadAllBytes(audioFile);
                }
            }

            #endregion

            // Same refresh of CurrentFirmwareVersion and DeviceId as at the start of
            // SaveForSDCard, run here once the program is filled.
            _ParseVersionAndHardwareId(path);

            return true;
        }

        /// <summary>
        /// Decodes a main frame file. Only whole three-byte frames are read, capped at MaxFrames,
        /// so a 10-byte file gives 3 frames and its last byte is ignored. Digital outputs come back
        /// as 0 or 255, outputs 7 and 8 keep their byte levels, and a file shorter than one frame
        /// leaves the recording, FinalFrame included, untouched.
        /// </summary>
        private void ParseProgramFile(IDeviceProgram program, Recording recording, byte[] file)
        {
            int count = Math.Min(file.Length / 3, MaxFrames);
            if (count == 0)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                int offset = i * 3;

                byte output7Level = file[offset + 1];
                byte output8Level = file[offset + 2];

                bool[] outputs = Bits.Dissassemble(file[offset]);

                for (int o = 0; o < Outputs - 2; o++)
                {
                    // Index o matches the bit 1 << o set by the writer; flags past index 5,
                    // including the writer's extra flag bit, are not read.
                    recording.Frames[o][i] = outputs[o] ? 255 : 0;
                }

                recording.Frames[6][i] = output7Level;
                recording.Frames[7][i] = output8Level;
            }

            // The writer emits exactly FinalFrame frames.
            recording.FinalFrame = count;
        }

        /// <summary>
        /// Reads a variation file written by GetStreamForVariation.
        /// </summary>
        private void ParseVariationFile(Recording variation, byte[] file)
        {
            // A file shorter than the 16-byte header or without the PC8V magic is ignored, leaving
            // the blank frames the caller set up.
            if (file.Length < 16 || Encoding.ASCII.GetString(file, 0, 4) != "PC8V")
                return;

            // The header length is taken from byte 5 rather than assumed, so frame data starts
            // wherever the file says; byte 4, the format version, is not read.
            int headerLength = file[5];
            int channels = BitConverter.ToUInt16(file, 6);
            int stride = 3 + channels;
            // The frame count is the smallest of the stored count, MaxFrames and the whole frames
            // that fit after the header; a 66-byte file with 2 channels gives (66 - 16) / 5 = 10
            // frames.
            int frames = (int)Math.Min(Math.Min(BitConverter.ToUInt32(file, 8), (uint)MaxFrames), (uint)((file.Length - headerLength) / stride));

            variation.FinalFrame = frames;
            variation.FillWithBlankFrames(frames);
            for (int i = 0; i < frames; i++)
            {
                int offset = headerLength + i * stride;
                bool[] outputs = Bits.Dissassemble(file[offset]);
                for (int o = 0; o < Outputs - 2; o++)
                {
                    variation.Frames[o][i] = outputs[o] ? 255 : 0;
                }
                variation.Frames[6][i] = file[offset + 1];
                variation.Frames[7][i] = file[offset + 2];
                // Stored channels beyond the variation's own dynamic channels are passed over by
                // the stride, and channels the file lacks stay blank.
                for (int c = 0; c < Math.Min(channels, variation.DynamicFrames.Count); c++)
                {
                    variation.DynamicFrames[c][i] = file[offset + 3 + c];
                }
            }
        }

        /// <summary>
        /// Decodes a DMX .PC8 with its fixed 20-byte frames, filling only as many channels as the
        /// slot list created, up to 20. FinalFrame only grows: a DMX file longer than the main
        /// recording extends it, and a shorter one leaves the later channel frames as they were.
        /// </summary>
        private void ParseDMXProgramFile(IDeviceProgram program, Recording recording, byte[] file)
        {
            int length = file.Length;
            //a recording can only have 20 channels on the flash chip
            int DMXChannels = Math.Min(recording.DynamicFrames.Count, DMXChannelsInFlash);
            // A 200-byte file gives 10 frames whether the recording has 3 channels or 20.
            int frames = Math.Min(length / DMXChannelsInFlash, MaxFrames);
            if (frames == 0)
            {
                return;
            }

            int offset = 0;
            for (int i = 0; i < frames; i++)
            {
                int index = i * DMXChannelsInFlash;
                for (int o = 0; o < DMXChannels; o++)
                {
                    recording.DynamicFrames[o][i] = file[index + o];
                }
                offset += DMXChannelsInFlash;
            }

            if (frames > recording.FinalFrame)
            {
                recording.FinalFrame = frames;
            }
        }

        /// <summary>
        /// Decodes a .MEM file into dynamic channels 20 and up. The two-byte header gives the
        /// stored channel count, and each frame holds that many bytes, of which only as many as the
        /// recording has room for are kept; for example, 5 stored channels and a 23-channel
        /// recording keep 3 bytes and skip 2 in each frame.
        /// </summary>
        private void ParseDMXExpandedProgramFile(IDeviceProgram program, Recording recording, byte[] file)
        {
            int length = file.Length;

            //no point if we don't have enough channels in memory
            if (recording.DynamicFrames.Count <= DMXChannelsInFlash)
            {
                return;
            }

            //the file starts with a two-byte channel count
            if (length < 2)
            {
                return;
            }

            ushort storedDMXChannels = BitConverter.ToUInt16(file, 0);
            if (storedDMXChannels == 0)
            {
                return;
            }
            //max channels this recording can support
            int maxExtraDMX = recording.DynamicFrames.Count - DMXChannelsInFlash;
            //no point if we cant add the extra channels
            if (maxExtraDMX <= 0)
            {
                return;
            }
            //read until we find the max defined DMX channels, or read in the max number the recording can support
            int dmxToRead = Math.Min((int)storedDMXChannels, maxExtraDMX);

            // Frames are whole rows after the header: a 52-byte file with 5 channels gives (52 -
            // 2) / 5 = 10 frames.
            int frameCount = Math.Min((length - 2) / storedDMXChannels, MaxFrames);
            if (frameCount == 0)
            {
                return;
            }

            int offset = 2;
            for (int i = 0; i < frameCount; i++)
            {
                for (int o = 0; o < storedDMXChannels; o++)
                {
                    if (o >= dmxToRead)
                    {
                        // just move the offset
                        offset++;
                    }
                    else
                    {
                        //we have to account for the initial 20-channels,
                        recording.DynamicFrames[DMXChannelsInFlash + o][i] = file[offset];
                        //move to the next byte/frame
                        offset++;
                    }
                }
            }

            // As for the 20-channel file, FinalFrame is only ever lengthened here.
            if (frameCount > recording.FinalFrame)
            {
                recording.FinalFrame = frameCount;
            }
        }

        /// <summary>
        /// Creates one dynamic channel per line of the slot list, each with MaxFrames frames of
        /// storage. Line n becomes channel n, which keeps the columns of the DMX frame files
        /// aligned, and blank or unparsable lines get slot -1 placeholders. Returns false only when
        /// the list file is missing.
        /// </summary>
        private bool AddDMXChannels(Recording recording, string folder, string file, string backupFile)
        {
            string intensitiesFile = Path.Combine(folder, file);
            if (!File.Exists(intensitiesFile))
            {
                return false;
            }

            string[] lines = File.ReadAllLines(intensitiesFile);

            // No local hides the property in this method, so at most 512 lines are read.
            int channels = Math.Min(lines.Length, DMXChannels);
            for (int i = 0; i < channels; i++)
            {
                try
                {

                    // A blank line still holds its data column, so it gets a placeholder channel
                    // (slot -1) that AssembleFromSDCard removes once the frames are read.
                    if (string.IsNullOrWhiteSpace(lines[i].Trim()))
                    {
                        //do not parse empty properties
                        recording.AddDynamicFrames(new DMXInfo("DMX Output", -1, "#FF6000"), MaxFrames);
                        continue;
                    }

                    // A line that does not parse gets a placeholder in the catch below, so the
                    // later channels stay on their own data columns.
                    int num = int.Parse(lines[i]);
                    DMXInfo info = new DMXInfo("DMX Output", num, "#FF6000");

                    recording.AddDynamicFrames(info, MaxFrames);
                }
                catch (Exception)
                {
                    recording.AddDynamicFrames(new DMXInfo("DMX Output", -1, "#FF6000"), MaxFrames);
                }
            }

            return true;
        }

        #endregion
    }
}
