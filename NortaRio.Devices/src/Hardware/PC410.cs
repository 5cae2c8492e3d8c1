/*
 * Describes the PC-410 prop controller to the host and moves a program between memory and an SD
 * card folder. Fixed capabilities and the user-facing config options are exposed as properties,
 * and the CFG_ keys tie those options to the EEPROM extension methods. AssembleFromSDCard reads
 * eeprom.PC4 first, which sets each recording's FinalFrame, and only then loads the flash and
 * audio files whose read length depends on it. SaveForSDCard runs the reverse path and returns a
 * list of FileToSave entries for the caller to write.
 */
using NortaRio.Contracts;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Inputs;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Save;
using NortaRio.Contracts.Utils;
using NortaRio.Devices.Hardware.Quadro._410;
using Newtonsoft.Json;

namespace NortaRio.Devices.Hardware;

public class PC410: IAbyssDevice
{
    /// <summary>
    /// These keys are shared by AvailableDeviceConfig, the saved metadata and the EEPROM reader and
    /// writer. Renaming one stops values saved under the old key from being found.
    /// </summary>
    public static string CFG_VOLUME = "Quadro.Volume";
    public static string CFG_WRITE_PROTECTED = "Quadro.WriteProtected";
    public static string CFG_MP3_MIX_MODE = "Quadro.MP3MixMode";
    public static string CFG_AMB_RESUME = "Quadro.AmbientResume";
    public static string CFG_TRIG_AFTER_AMB = "Quadro.TriggerAfterAmbient";
    public static string CFG_IN1_INVERT = "Quadro.Input1Invert";
    public static string CFG_NO_LOOP = "Quadro.NoLoop";
    public static string CFG_EO_INVERT = "Quadro.Output0Invert";
    public static string CFG_EO_MODE = "Quadro.Output0Mode";
    public static string CFG_EO_LASTACTION = "Quadro.Output0LastAction";

    public string DeviceId { get; set; }
    public int KnownHardwareID { get; } = 410;
    public string ProductName { get; } = "Elrario Quadro (PC-410)";
    public string ProductImage { get; } = "/Assets/hardware-images/PC-410.png";
    public string FirmwareName { get; } = "PC-410.BIN";
    public string FirmwareSlug { get; } = "pc-410";
    public AbyssDeviceType DeviceType { get; } = AbyssDeviceType.PropController;
    public int ModelNumber { get; } = 410;
    public int FPS { get; } = 60;
    public int DefaultAnimationLength { get; }
    public int MaxFrames { get; } = 1310000;
    public int Outputs { get; } = 4;
    public bool HasDMX { get; }
    public int DMXChannels {get; }
    public int Inputs { get; } = 1;
    public bool HasAudio { get; } = true;
    public int MinimumFirmwareVersion { get; } = 8;
    public int LatestFirmwareVersion { get; set; } = 9;
    /// <summary>
    /// Starts at 5 and is replaced by SaveForSDCard when version.txt in the target folder parses;
    /// otherwise the previous value stays.
    /// </summary>
    public int CurrentFirmwareVersion { get; set; } = 5;
    public IReadOnlyDictionary<string, string> ResourceStrings { get; } = new Dictionary<string, string>();
    public List<ConfigBase> SetupOptions { get; } = new List<ConfigBase>();
    public int MinimumVariationsFirmware { get; } = 0;

    public List<OutputInfo> OutputInfo { get; } = new List<OutputInfo>()
    {
        new OutputInfo(OutputType.Digital, "Output 1", 1, null, "#FF6000"),
        new OutputInfo(OutputType.Digital, "Output 2", 2, null, "#FF6000"),
        new OutputInfo(OutputType.Digital, "Output 3", 3, null, "#FF6000"),
        new OutputInfo(OutputType.Digital, "Output 4", 4, null, "#FF6000")
    };

    /// <summary>
    /// Order matters: the load and save loops treat index 0 as the ambient recording and each later
    /// index i as input i.
    /// </summary>
    public List<RecordingInfo> AvailableRecordingInfo { get; set; } = new List<RecordingInfo>()
    {
        new RecordingInfo(InputType.Ambient, KnownRecordingsIDs.Ambient.Id, KnownRecordingsIDs.Ambient.Name),
        new RecordingInfo(InputType.Physical, KnownRecordingsIDs.Input1.Id, KnownRecordingsIDs.Input1.Name),
    };
    /// <summary>
    /// Volume is kept as 0 to 100 and written to the EEPROM inverted. The Output Zero Mode values 0
    /// to 4 are written as a raw byte.
    /// </summary>
    public List<ConfigBase> AvailableDeviceConfig { get; } = new List<ConfigBase>()
    {
        new SliderConfig(CFG_VOLUME, "Volume", "Volume level for the sounds on the controller", 80)
            .SetMin(0).SetMax(100),
        new BoolConfig(CFG_WRITE_PROTECTED, "Write Protect", "Prevent the buttons from doing anything on the controller", false),
        new BoolConfig(CFG_MP3_MIX_MODE, "MP3 Mix Mode", "Play all the sounds in a folder when that input is activated", false),
        new BoolConfig(CFG_AMB_RESUME, "Ambient Resume", "When an input is done playing resume at last spot in ambient recording", false),
        new BoolConfig(CFG_TRIG_AFTER_AMB, "Trigger After Ambient", "When the ambient is done playing activate Input 1", false),
        new BoolConfig(CFG_NO_LOOP, "Inputs No Loop", "Prevents inputs from looping if the input trigger is held active", false),
        new BoolConfig(CFG_IN1_INVERT, "Input 1 Inverted", "Makes Input 1 trigger when LOW versus HIGH", false),
        new DropDownConfig(CFG_EO_MODE, "Output Zero Mode", "Output Zero operating mode", 0)
        .AddOption("Default", 0).AddOption("Start", 1).AddOption("End", 2).AddOption("Start & End", 3).AddOption("Strobe", 4),
        new BoolConfig(CFG_EO_INVERT, "Output Zero Invert", "Invert Ouput Zero", false),
        new BoolConfig(CFG_EO_LASTACTION, "Output Zero Last Action", "End Output 0 after the last output turns off (not when the recording ends)", false),
    };

    /// <summary>
    /// Only the config image marks a saved program; flash and audio files are not checked.
    /// </summary>
    public bool DoesFolderHaveSavedProgram(string path)
    {
        if (!File.Exists(Path.Combine(path, "eeprom.PC4"))) return false;
        return true;
    }

    public void ParseMetadataFromSaveFile(IDeviceProgram program, Dictionary<string, string> metadata)
    {
        // nothing for this one
    }

    public void UpsertMetadataForFixedOutput(IDeviceProgram fullProgram, OutputInfo output, int index, Dictionary<string, string> metadata)
    {
        // nothing for this one
    }

    public void UpsertMetadataForSaveFile(IDeviceProgram fullProgram, Dictionary<string, string> metadata)
    {
        // Defaults go in first, and the program's DeviceConfig then overwrites any matching key,
        // so the loop order decides which value wins. A config whose GetValue returns null throws
        // here.
        foreach (var item in AvailableDeviceConfig)
        {
            metadata[item.Key] = item.GetValue().ToString();
        }

        foreach(var item in fullProgram.DeviceConfig)
        {
            metadata[item.Key] = item.GetValue().ToString();
        }
    }

    public bool AssembleFromSDCard(IDeviceProgram program, string path)
    {
        var cfgFilePath = Path.Combine(path, "eeprom.PC4");
        // Returns false only when the config image is missing. Absent flash files, audio files or
        // recordings are skipped, and the method still returns true.
        if (!File.Exists(cfgFilePath)) return false;

        // Must run before the loop, because it sets each recording's FinalFrame and
        // ReadRecordingFile uses that as its frame count.
        this.ReadEEPROMFile(program, cfgFilePath);

        for (var i = 0; i < AvailableRecordingInfo.Count; i++)
        {
            // Worked case: i = 0 gives flash2.PC4 and AMB/000.mp3 for the ambient slot, and i = 1
            // gives flash1.PC4 and IN1/000.mp3.
            var index = i == 0 ? 2 : 1;
            var subFolder = i == 0 ? "AMB" : $"IN{i}";
            var recordingFilePath = Path.Combine(path, $"flash{index}.PC4");
            if (!File.Exists(recordingFilePath)) continue;

            var recording = program.Recordings.FirstOrDefault(r => r.KnownRecordingId == AvailableRecordingInfo[i].KnownRecordingId);
            if (recording == null) continue;

            this.ReadRecordingFile(recording, recordingFilePath);

            var audioFilePath = Path.Combine(path, subFolder, "000.mp3");
            if (File.Exists(audioFilePath))
            {
                recording.AudioData = File.ReadAllBytes(audioFilePath);
            }
        }

        return true;
    }

    public List<FileToSave> SaveForSDCard(string savePath, IDeviceProgram fullProgram)
    {
        // Reads version.txt from savePath; any failure leaves CurrentFirmwareVersion unchanged.
        _ParseVersionAndHardwareId(savePath);
        var list = new List<FileToSave>();
        // The config image always comes first in the returned list, ahead of each recording's
        // flash file and optional audio.
        list.Add(this.GetEEPROMFile(fullProgram));

        for (var i = 0; i < AvailableRecordingInfo.Count; i++)
        {
            var recording = fullProgram.Recordings.FirstOrDefault(r => r.KnownRecordingId == AvailableRecordingInfo[i].KnownRecordingId);
            if (recording == null) continue;

            var index = i == 0 ? 2 : 1;
            var subFolder = i == 0 ? "AMB" : $"IN{i}";

            var file = new FileToSave()
            {
                Name = $"flash{index}.PC4",
                Path = "",
                Contents = this.GetStreamForRecording(recording)
            };
            list.Add(file);

            // Audio is added when either in-memory data or a local path exists, and GetAudioFile
            // prefers the data.
            if (!string.IsNullOrWhiteSpace(recording.LocalAudioFilePath) || recording.AudioData != null)
            {
                list.Add(GetAudioFile(recording.LocalAudioFilePath, subFolder, recording.AudioData));
            }
        }

        return list;
    }

    /// <summary>
    /// Returns a 000.mp3 entry in the given folder, with in-memory data taking priority over
    /// filePath. Otherwise a read-only FileStream is opened at once, which throws if the file is
    /// missing and stays open inside the returned entry, so whoever writes the files must dispose
    /// its Contents.
    /// </summary>
    private FileToSave GetAudioFile(string filePath, string folder, byte[]? data = null)
    {
        var file = new FileToSave()
        {
            Name = "000.mp3",
            Path = folder
        };

        if (data != null)
        {
            file.Contents = new MemoryStream(data);
        }
        else
        {
            file.Contents = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        return file;
    }

    /// <summary>
    /// Pattern passed to VersionFileParsing, with named groups firmwareVersion and firmwareDate: a
    /// PC-410 first line, then a version line and a date line.
    /// </summary>
    public static string OldVersionTxtTemplate = """
        ^PC-410\r?\n
            FIRMWARE \s+ VERSION:\s*(?<firmwareVersion>.+?)\s*\r?\n
            FIRMWARE \s+ DATE:\s*(?<firmwareDate>.+?)\s*$
        """;


    private void _ParseVersionAndHardwareId(string path)
    {
        try
        {
            var results = VersionFileParsing.Parse(OldVersionTxtTemplate, Path.Combine(path, "version.txt"));
            if (results.ContainsKey("firmwareVersion"))
            {
                // Text that is not a whole number makes int.Parse throw FormatException, which the
                // catch below swallows.
                CurrentFirmwareVersion = int.Parse(results["firmwareVersion"]);
            }
        }
        catch (Exception)
        {
            // either the file wasn't written or failed to parse
        }
    }
}
