/*
 * Checks that each output's record key, the MIDI control string, is kept on three paths: writing a
 * save file to disk and parsing it back, serialising a descriptor to JSON and applying it to a
 * fresh device, and copying an OutputInfo. Each disk test writes to its own temp path and deletes
 * it in a finally block, so a failing assert leaves no file behind. The legacy cases show that a
 * missing (null) key falls back to a positional default such as D1 or D3, while an empty string
 * stays empty.
 */
using System.IO;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Devices.Hardware;
using NortaRio.SaveFiles;
using NortaRio.Contracts.Devices.Recordings;
using Newtonsoft.Json;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Save;
using Xunit;

namespace NortaRio.Devices.Tests;

public sealed class SaveFileMidiTests
{
    [Fact]
    public void MidiControlsSurviveSaving()
    {
        var program = new AbyssProgram();
        // The device program returned by AddDevice is the one the save is generated from, which
        // the asserts below rely on when they read the keys back.
        IDeviceProgram device = program.AddDevice(new PC800 { DeviceId = "octo-test" });
        device.OutputInfo[0].RecordKey = "midi:note:0";
        device.OutputInfo[1].RecordKey = "midi:cc:48";

        // The N format gives 32 hex digits with no dashes, so tests running at the same time never
        // write the same file.
        string path = Path.Combine(Path.GetTempPath(), $"midi-{Guid.NewGuid():N}.abs");

        try
        {
            // The third argument is false here; the backup tests pass true and then expect a
            // backup file beside the project.
            SaveFileHandler.SaveTo(path, program.GenerateSaveFile("test"), false);
            IDeviceProgram loaded = AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(path)).Devices[0];

            Assert.Equal("midi:note:0", loaded.OutputInfo[0].RecordKey);
            Assert.Equal("midi:cc:48", loaded.OutputInfo[1].RecordKey);
            // Output 2 was never given a key, so it must come back with its default, which for the
            // third output is D3.
            Assert.Equal("D3", loaded.OutputInfo[2].RecordKey);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ProgramsFromBeforeKeysGetTheDefaultKeys()
    {
        var old = DeviceProgram.CreateNewProgram(new PC800 { DeviceId = "octo-test" });
        var program = new AbyssProgram();
        program.AddDevice(old);

        // Editing the generated SaveFileV1 in memory before writing it mimics a file saved before
        // record keys existed.
        NortaRio.SaveFiles.V1.SaveFileV1 save = program.GenerateSaveFile("test");
        // Null marks a key that was never written, and the loader must fill in the positional
        // default for it.
        foreach (var output in save.Program.Devices[0].FixedOutputsData)
            output.RecordKey = null;
        // Empty is not the same as null: an empty key is a deliberate choice and must survive
        // loading, as asserted below for output 1.
        save.Program.Devices[0].FixedOutputsData[1].RecordKey = "";

        string path = Path.Combine(Path.GetTempPath(), $"keys-{Guid.NewGuid():N}.abs");

        try
        {
            SaveFileHandler.SaveTo(path, save, false);
            IDeviceProgram loaded = AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(path)).Devices[0];

            Assert.Equal("D1", loaded.OutputInfo[0].RecordKey);
            Assert.Equal("", loaded.OutputInfo[1].RecordKey);
            Assert.Equal("D3", loaded.OutputInfo[2].RecordKey);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Mimics reading a card: a fresh device with a different id is added, then its details are
    /// overwritten from the deserialised descriptor. The null-forgiving operator assumes the JSON
    /// always yields a descriptor.
    /// </summary>
    private static IDeviceProgram FromCard(string descriptorJson)
    {
        var program = new AbyssProgram();
        IDeviceProgram device = program.AddDevice(new PC800 { DeviceId = "card" });
        ((DeviceProgram)device).PopulateDetailsFromDescriptorFile(JsonConvert.DeserializeObject<DescriptorFile>(descriptorJson)!);
        return device;
    }

    [Fact]
    public void RecordKeysTravelOnTheSdCardDescriptor()
    {
        IDeviceProgram source = new AbyssProgram().AddDevice(new PC800 { DeviceId = "octo-test" });
        source.OutputInfo[0].RecordKey = "midi:note:56";
        source.OutputInfo[1].RecordKey = "";
        source.OutputInfo[2].RecordKey = "Q";

        // Serialising the generated descriptor to JSON and reading it back goes through the same
        // path a card file takes.
        string json = JsonConvert.SerializeObject(NortaRioDescriptorFactory.Generate(source, "Show"));
        IDeviceProgram back = FromCard(json);

        Assert.Equal("midi:note:56", back.OutputInfo[0].RecordKey);
        Assert.Equal("", back.OutputInfo[1].RecordKey);
        Assert.Equal("Q", back.OutputInfo[2].RecordKey);
        // Output 3 was left untouched, so its default D4 must come through as well.
        Assert.Equal("D4", back.OutputInfo[3].RecordKey);
    }

    [Fact]
    public void CardsFromBeforeRecordKeysKeepTheDefaults()
    {
        // descriptor written before record keys existed
        IDeviceProgram back = FromCard(
            "{\"KnownHardwareId\":800,\"ProgramName\":\"Old\",\"DeviceName\":\"Porch\",\"DescriptorVersion\":1,\n \"Outputs\":[{\"OutputId\":\"1\",\"Name\":\"Skull\",\"Color\":\"#FF0000\",\"RenderMode\":\"Digital\"}],\n \"Recordings\":[]}");

        Assert.Equal("Skull", back.OutputInfo[0].Name);
        // The descriptor JSON has no RecordKey field, so the key must keep the device's default
        // instead of becoming null or empty.
        Assert.Equal("D1", back.OutputInfo[0].RecordKey);
    }

    [Fact]
    public void FadersOnDmxChannelsSurviveSavingAndTheSdCard()
    {
        var program = new AbyssProgram();
        IDeviceProgram device = program.AddDevice(new PC800 { DeviceId = "octo-test" });
        Recording recording = device.Recordings[0];
        recording.FinalFrame = 60;
        // The frame count of 60 matches FinalFrame above; only the first channel gets a key, and
        // the second is left unset.
        recording.AddDynamicFrames(new DMXInfo("Dimmer", 1, "#FF6000") { RecordKey = "midi:cc:48" }, 60);
        recording.AddDynamicFrames(new DMXInfo("Spare", 2, "#FF6000"), 60);

        string path = Path.Combine(Path.GetTempPath(), $"midi-dmx-{Guid.NewGuid():N}.abs");

        try
        {
            SaveFileHandler.SaveTo(path, program.GenerateSaveFile("test"), false);
            Recording loaded = AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(path)).Devices[0].Recordings
                .First(r => r.KnownRecordingId == recording.KnownRecordingId);

            Assert.Equal("midi:cc:48", loaded.DynamicOutputInfo[0].RecordKey);
            // The channel created without a key loads as empty, not as null or a positional
            // default.
            Assert.Equal("", loaded.DynamicOutputInfo[1].RecordKey);
        }
        finally
        {
            File.Delete(path);
        }

        string json = JsonConvert.SerializeObject(NortaRioDescriptorFactory.Generate(device, "Show"));
        // DMX channels are added to this card device before the descriptor is applied, so there
        // are channels for the keys to land on; their placeholder names differ from the source's.
        IDeviceProgram card = new AbyssProgram().AddDevice(new PC800 { DeviceId = "card" });
        Recording onCard = card.Recordings.First(r => r.KnownRecordingId == recording.KnownRecordingId);
        onCard.AddDynamicFrames(new DMXInfo("DMX Output", 1, "#FF6000"), 60);
        onCard.AddDynamicFrames(new DMXInfo("DMX Output", 2, "#FF6000"), 60);
        ((DeviceProgram)card).PopulateDetailsFromDescriptorFile(JsonConvert.DeserializeObject<DescriptorFile>(json)!);

        Assert.Equal("midi:cc:48", onCard.DynamicOutputInfo[0].RecordKey);
        Assert.Equal("", onCard.DynamicOutputInfo[1].RecordKey);
    }

    [Fact]
    public void CopiesOfAnOutputKeepItsMidiControl()
    {
        var original = new OutputInfo(OutputType.Digital, "a", "a", null, "#FF6000") { RecordKey = "midi:note:5" };

        // The copy constructor must carry RecordKey along with the other fields.
        Assert.Equal("midi:note:5", new OutputInfo(original).RecordKey);
    }
}
