/*
 * Describes a one-input, two-output prop controller with audio and moves its programs to and from
 * an SD card folder. The card holds CONFIG.PC2, IN1.PC2, and audio at AMB/000.mp3 and IN1/000.mp3.
 * AssembleFromSDCard reads the config first, then the Input 1 frames and any audio, into
 * recordings the program already holds. SaveForSDCard first tries to read version.txt into
 * CurrentFirmwareVersion and then builds an in-memory list of files for the caller to write. The
 * CFG_ keys name the device options and also serve as the metadata keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NortaRio.Contracts;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.ConfigOptions;
using NortaRio.Contracts.Devices.Inputs;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Save;
using NortaRio.Contracts.Utils;
using NortaRio.Devices.Hardware.Duo._210;

namespace NortaRio.Devices.Hardware;

public class PC210 : IAbyssDevice
{
    // Config Options
    public static string CFG_WRITE_PROTECTED = "Duo.WriteProtected";
    /// <summary>
    /// These keys are the dictionary keys that UpsertMetadataForSaveFile writes, so renaming one
    /// changes what saved metadata contains.
    /// </summary>
    public static string CFG_IN1_INVERT      = "Duo.Input1Invert";
    public static string CFG_NO_LOOP         = "Duo.NoLoop";
    public static string CFG_EO_INVERT       = "Duo.Output0Invert";
    public static string CFG_EO_MODE         = "Duo.Output0Mode";
    public static string CFG_EO_LASTACTION   = "Duo.Output0LastAction";
    
    // Version TXT Template
    public static string OldVersionTxtTemplate =
        """
        ^PC-210\r?\n
            Firmware \s+ Version:\s*(?<firmwareVersion>.+?)\s*\r?\n
            Firmware \s+ Date:\s*(?<firmwareDate>.+?)\s*$
        """;
    
    // Abyss Device
    public string DeviceId { get; set; }
    public int KnownHardwareID { get; } = 210;
    public string ProductName { get; } = "Aamon Duo (PC-210)";
    public string ProductImage { get; } = "/Assets/hardware-images/PC-210.png";
    public string FirmwareName { get; } = "PC-210.BIN";
    public string FirmwareSlug { get; } = "pc-210";
    public AbyssDeviceType DeviceType { get; } = AbyssDeviceType.PropController;
    public int ModelNumber { get; } = 210;
    public int FPS { get; } = 60;
    public int DefaultAnimationLength { get; }
    /// <summary>
    /// At the 60 FPS above, this is 5,623 seconds of frames.
    /// </summary>
    public int MaxFrames { get; } = 337_400;
    public int Outputs { get; } = 2;
    public int Inputs { get; } = 1;
    public bool HasAudio { get; } = true;
    public bool HasDMX { get; } = false;
    public int DMXChannels { get; } = 0;
    public int MinimumFirmwareVersion { get; } = 1;
    public int LatestFirmwareVersion { get; set; } = 1;
    public int CurrentFirmwareVersion { get; set; } = 1;
    public IReadOnlyDictionary<string, string> ResourceStrings { get; } = new Dictionary<string, string>();
    public List<ConfigBase> SetupOptions { get; } = [];
    public int MinimumVariationsFirmware { get; } = 0;
    /// <summary>
    /// Both outputs are excluded from the ambient recording, so on this device ambient carries
    /// audio but no output frames.
    /// </summary>
    public List<OutputInfo> OutputInfo { get; } = 
    [
        new OutputInfo(OutputType.Digital, "Output 1", 1, color: "#FF6000")
            .ExcludeFromRecordings(KnownRecordingsIDs.Ambient.Id),
        new OutputInfo(OutputType.Digital, "Output 2", 2, color: "#FF6000")
            .ExcludeFromRecordings(KnownRecordingsIDs.Ambient.Id),
    ];
    /// <summary>
    /// Order matters: SaveForSDCard maps index 0 to the AMB folder and index i to IN{i}, so Input 1
    /// must stay at index 1.
    /// </summary>
    public List<RecordingInfo> AvailableRecordingInfo { get; set; } =
    [
        new RecordingInfo(InputType.Ambient, KnownRecordingsIDs.Ambient.Id, KnownRecordingsIDs.Ambient.Name),
        new RecordingInfo(InputType.Physical, KnownRecordingsIDs.Input1.Id, KnownRecordingsIDs.Input1.Name),
    ];
    /// <summary>
    /// The drop-down stores the integer value of each EOMode, not its label.
    /// </summary>
    public List<ConfigBase> AvailableDeviceConfig { get; } = [
        new BoolConfig(CFG_WRITE_PROTECTED, "Write Protect", "Prevent the buttons from doing anything on the controller"),
        new BoolConfig(CFG_NO_LOOP, "Input No Loop", "Prevents the controller from looping if the input trigger is held active"),
        new BoolConfig(CFG_IN1_INVERT, "Input 1 Inverted", "Makes Input 1 trigger when LOW versus HIGH"),
        new DropDownConfig(CFG_EO_MODE, "Output Zero Mode", "Output Zero operating mode")
            .AddOption("Default", (int)EOMode.DEFAULT)
            .AddOption("Start", (int)EOMode.START)
            .AddOption("End", (int)EOMode.END)
            .AddOption("Start & End", (int)EOMode.STARTEND)
            .AddOption("Strobe", (int)EOMode.STROBE),
        new BoolConfig(CFG_EO_INVERT, "Output Zero Invert", "Invert Ouput Zero"),
        new BoolConfig(CFG_EO_LASTACTION, "Output Zero Last Action", "End Output 0 after the last output turns off (not when the recording ends)"),
    ];
    
    /// <summary>
    /// Only CONFIG.PC2 is checked, so this can return true for a folder that AssembleFromSDCard
    /// then rejects for a missing IN1.PC2.
    /// </summary>
    public bool DoesFolderHaveSavedProgram(string path)
    {
        if (!File.Exists(Path.Combine(path, "CONFIG.PC2")))
        {
            return false;
        }

        return true;
    }

    public void ParseMetadataFromSaveFile(IDeviceProgram program, Dictionary<string, string> metadata)
    {
        
    }
    public void UpsertMetadataForFixedOutput(IDeviceProgram fullProgram, OutputInfo output, int index, Dictionary<string, string> metadata)
    {
        
    }
    /// <summary>
    /// The device defaults are written first and the program's own config second, so a key present
    /// in both ends with the program's value.
    /// </summary>
    public void UpsertMetadataForSaveFile(IDeviceProgram fullProgram, Dictionary<string, string> metadata)
    {
        foreach (var cfg in AvailableDeviceConfig)
        {
            metadata[cfg.Key] = cfg.GetValue().ToString();
        }

        foreach (var cfg in fullProgram.DeviceConfig)
        {
             metadata[cfg.Key] = cfg.GetValue().ToString();
        }
    }
    /// <summary>
    /// Returns false if CONFIG.PC2, IN1.PC2 or an Input 1 recording is missing. The config is read
    /// before the later checks, so the program may already be changed when false is returned.
    /// </summary>
    public bool AssembleFromSDCard(IDeviceProgram program, string path)
    {
        var configFile = Path.Combine(path, "CONFIG.PC2");
        if (!File.Exists(configFile)) return false;
        
        this.ReadEEPROMFile(program, configFile);

        var inputFolder = "IN1";
        var inputFile = Path.Combine(path, "IN1.PC2");
        if (!File.Exists(inputFile)) return false;

        // Only the Input 1 frames are loaded from the card; the ambient recording gets only its
        // sound.
        var input = program.Recordings.FirstOrDefault(r => r.KnownRecordingId == KnownRecordingsIDs.Input1.Id);
        if (input == null) return false;
        this.ReadRecordingFile(input, inputFile);
        
        // Missing audio is not an error; the recording keeps whatever AudioData it had.
        var input1Audio = Path.Combine(path, inputFolder, "000.mp3");
        if (File.Exists(input1Audio))
        {
            input.AudioData = File.ReadAllBytes(input1Audio);
        }

        // Ambient has no frame file on the card; only its audio is loaded, and a missing ambient
        // recording or file is skipped.
        var ambient = program.Recordings.FirstOrDefault(r => r.KnownRecordingId == KnownRecordingsIDs.Ambient.Id);
        var ambientAudio = Path.Combine(path, "AMB", "000.mp3");
        if (ambient != null && File.Exists(ambientAudio))
        {
            ambient.AudioData = File.ReadAllBytes(ambientAudio);
        }

        return true;
    }
    
    public List<FileToSave> SaveForSDCard(string savePath, IDeviceProgram fullProgram)
    {
        // Runs before any file is built; if version.txt is missing or unreadable,
        // CurrentFirmwareVersion keeps its previous value.
        _ParseVersionAndHardwareId(savePath);
        var files = new List<FileToSave>();

        files.Add(this.GetEEPROMFile(fullProgram));
        
        for (int i = 0; i < AvailableRecordingInfo.Count; i++)
        {
            var recording = fullProgram.Recordings.FirstOrDefault(r => r.KnownRecordingId == AvailableRecordingInfo[i].KnownRecordingId);
            if (recording != null)
            {
                // For example, i = 0 gives "AMB" and i = 1 gives "IN1", matching the folders
                // AssembleFromSDCard reads.
                var folder = i == 0 ? "AMB" : $"IN{i}";
                var fileInMemory = new FileToSave()
                {
                    Name = $"{folder}.PC2",
                    Path = "",
                    Contents = this.GetStreamForRecording(recording)
                };
                // The card holds frames for Input 1 only (the outputs are excluded from the
                // ambient recording), so the ambient frames are not written over IN1.PC2.
                if (i > 0)
                    files.Add(fileInMemory);

                // Audio is written for the ambient recording too, even though its frame file is
                // not.
                if (!string.IsNullOrWhiteSpace(recording.LocalAudioFilePath) || recording.AudioData != null)
                {
                    files.Add(GetAudioFile(recording.LocalAudioFilePath, folder, recording.AudioData));
                }
            }
        }
        
        return files;
    }

    /// <summary>
    /// In-memory data takes precedence over filePath. The returned stream is left open, and whoever
    /// writes the file must dispose it.
    /// </summary>
    private FileToSave GetAudioFile(string filePath, string folder, byte[] data = null)
    {
        FileToSave fileInMemory = new FileToSave
        {
            Name = "000.mp3",
            Path = folder,
        };

        if (data != null)
        {
            fileInMemory.Contents = new MemoryStream(data);
        }
        else
        {
            // With no data, filePath must name a readable file; otherwise the FileStream
            // constructor throws here, inside SaveForSDCard.
            fileInMemory.Contents = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        return fileInMemory;
    }
    private void _ParseVersionAndHardwareId(string path)
    {
        try
        {
            var versionFile = Path.Combine(path, "version.txt");
            // The template captures firmwareVersion and firmwareDate, but only firmwareVersion is
            // used.
            var parsedVersion = VersionFileParsing.Parse(OldVersionTxtTemplate, versionFile);
            if (parsedVersion.ContainsKey("firmwareVersion"))
            {
                // int.Parse accepts only a whole number; a value such as "1.2" throws, and the
                // catch below leaves the version unchanged.
                CurrentFirmwareVersion = int.Parse(parsedVersion["firmwareVersion"]);
            }
        }
        catch (System.Exception)
        {
        
        }
    }
}
