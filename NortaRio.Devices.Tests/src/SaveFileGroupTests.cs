using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Devices.Hardware;
using NortaRio.SaveFiles;

namespace NortaRio.Devices.Tests;

/// <summary>
/// Groups only work if they survive everything a show goes through: being arranged, being
/// saved and reloaded, and being written to the front panel's own SD card.
/// </summary>
public class SaveFileGroupTests
{
    /// <summary>
    /// An Octo whose recordings all run for 60 frames.
    /// </summary>
    private static IDeviceProgram NewOcto(PC800? hardware = null)
    {
        var device = hardware ?? new PC800 { DeviceId = "octo-test" };
        var device1 = DeviceProgram.CreateNewProgram(device);
        foreach (var recording in device1.Recordings)
        {
            recording.FinalFrame = 60;
        }
        return device1;
    }

    /// <summary>
    /// Save the show and read it back through the same path an SD card takes.
    /// </summary>
    private static AbyssProgram SaveAndLoad(AbyssProgram program)
    {
        // A fresh GUID per call keeps parallel test runs from sharing or overwriting one temporary
        // file.
        var path = Path.Combine(Path.GetTempPath(), $"groups-{Guid.NewGuid():N}.abs");
        try
        {
            SaveFileHandler.SaveTo(path, program.GenerateSaveFile("test"), false);
            return AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(path), null);
        }
        finally
        {
            // The file is deleted even when saving or parsing throws, so failed runs leave nothing
            // in the temp folder.
            File.Delete(path);
        }
    }

    private static DMXInfo Channel(string name, int slot, string? group = null)
    {
        var channel = new DMXInfo(name, slot, "#FF6000");
        if (group is not null)
        {
            // The group id doubles as its display name here; tests that need a distinct name call
            // OutputGroups.Set directly.
            OutputGroups.Set(channel, group, group);
        }
        return channel;
    }

    [Fact]
    public void GroupsOnDmxChannelsSurviveSaving()
    {
        var device = NewOcto();
        var recording = device.Recordings[0];

        recording.AddDynamicFrames(Channel("Par · Red", slot: 1, group: "Par"), 60);
        recording.AddDynamicFrames(Channel("Par · Green", slot: 2, group: "Par"), 60);
        recording.AddDynamicFrames(Channel("Loose", slot: 3), 60);

        // A non-zero frame on the second channel checks that reloading keeps frames paired with
        // their own channel, not just the channel list.
        recording.DynamicFrames[1][10] = 200;

        var program = new AbyssProgram();
        program.AddDevice(device);

        // The recording is found by KnownRecordingId rather than by position, so the test does not
        // depend on recordings keeping their order through a save.
        var reloaded = SaveAndLoad(program).Devices[0].Recordings.First(r => r.KnownRecordingId == recording.KnownRecordingId);

        Assert.Equal(3, reloaded.DynamicOutputInfo.Count);
        Assert.Equal("Par", OutputGroups.IdOf(reloaded.DynamicOutputInfo[0]));
        Assert.Equal("Par", OutputGroups.IdOf(reloaded.DynamicOutputInfo[1]));
        Assert.Null(OutputGroups.IdOf(reloaded.DynamicOutputInfo[2]));
        // The middle channel's slot is checked because a reorder of grouped channels would show up
        // as slot 1 or 3 here.
        Assert.Equal(2, reloaded.DynamicOutputInfo[1].Slot);
        Assert.Equal(200, reloaded.DynamicFrames[1][10]);

        // The slot must come back through DMXInfo.Slot, not as a leftover metadata entry, so group
        // metadata cannot carry a stale slot copy beside the real one.
        Assert.False(reloaded.DynamicOutputInfo[0].Metadata.ContainsKey("DMX.Slot"));
    }

    [Fact]
    public void GroupsOnRegularOutputsSurviveSaving()
    {
        var device = NewOcto();
        OutputGroups.Set(device.OutputInfo[0], "rgb-1", "RGB Port 1");
        OutputGroups.Set(device.OutputInfo[1], "rgb-1", "RGB Port 1");
        OutputGroups.Set(device.OutputInfo[2], "rgb-1", "RGB Port 1");

        var program = new AbyssProgram();
        program.AddDevice(device);

        var reloaded = SaveAndLoad(program).Devices[0];
        var arranged = OutputGroups.Arrange(reloaded.OutputInfo);
        var group = Assert.Single(arranged, e => e.IsGroup);
        Assert.Equal("RGB Port 1", group.Name);
        Assert.Equal(new List<int> { 0, 1, 2 }, group.Indexes);
        // Three outputs fold into one group entry, so the arranged list is two shorter than the
        // raw outputs; a count equal to OutputInfo.Count would mean the group was listed alongside
        // its members.
        Assert.Equal(reloaded.OutputInfo.Count - 2, arranged.Count);
    }

    [Fact]
    public void GroupsTheHardwareDefinesReachTheProgram()
    {
        // A group the product ships, rather than one someone made: it belongs to the
        // hardware, not to any show.
        var hardware = new PC800 { DeviceId = "octo-test" };
        OutputGroups.Set(hardware.OutputInfo[6], "port", "LED Port");
        OutputGroups.Set(hardware.OutputInfo[7], "port", "LED Port");

        var device = NewOcto(hardware);
        Assert.Equal("port", OutputGroups.IdOf(device.OutputInfo[6]));
        Assert.Equal("LED Port", Assert.Single(OutputGroups.Arrange(device.OutputInfo), g => g.IsGroup).Name);

        // And it is a copy: renaming it in one show would otherwise rename it in every
        // show sharing that hardware.
        OutputGroups.Set(device.OutputInfo[6], "port", "Renamed");
        // Renaming through the program's output must leave the hardware's own output untouched,
        // which only holds if CreateNewProgram copies the group rather than sharing the object.
        Assert.Equal("LED Port", OutputGroups.NameOf(hardware.OutputInfo[6]));
    }

    [Fact]
    public void GroupsTravelOnTheSdCardDescriptor()
    {
        var device = NewOcto();
        var recording = device.Recordings[0];
        recording.AddDynamicFrames(Channel("Par · Red", slot: 5, group: "Par"), 60);
        OutputGroups.Set(device.OutputInfo[0], "rgb", "RGB");

        var descriptor = NortaRioDescriptorFactory.Generate(device, "Show");
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(descriptor);

        // The descriptor is read back into a fresh device with a matching DMX channel.
        var onCard = NewOcto();
        // The card-side channel starts with the generic name and no group; only the descriptor can
        // supply "Par · Red" and "Par", and it is matched by slot 5 to the channel written above.
        onCard.Recordings[0].AddDynamicFrames(new DMXInfo("DMX Output", slot: 5, "#FF6000"), 60);

        ((DeviceProgram)onCard).PopulateDetailsFromDescriptorFile(
            Newtonsoft.Json.JsonConvert.DeserializeObject<Contracts.Save.DescriptorFile>(json)!);

        Assert.Equal("Par", OutputGroups.IdOf(onCard.Recordings[0].DynamicOutputInfo[0]));
        Assert.Equal("Par · Red", onCard.Recordings[0].DynamicOutputInfo[0].Name);
        Assert.Equal("rgb", OutputGroups.IdOf(onCard.OutputInfo[0]));
    }

    [Fact]
    public void DescriptorsFromBeforeMetadataStillLoad()
    {
        // Cards written before DynamicOutput had a Metadata field must still read.
        var device = NewOcto();
        var recording = device.Recordings.First(r => r.KnownRecordingId == 1);
        recording.AddDynamicFrames(new DMXInfo("DMX Output", slot: 5, "#FF6000"), 60);

        // This JSON has no Metadata on its outputs or dynamic outputs, so a reader that requires
        // the field would throw here instead of filling in names.
        var descriptor = Newtonsoft.Json.JsonConvert.DeserializeObject<Contracts.Save.DescriptorFile>("""
            {"KnownHardwareId":800,"ProgramName":"Old","DeviceName":"Porch","DescriptorVersion":1,
             "Outputs":[{"OutputId":"1","Name":"Skull","Color":"#FF0000","RenderMode":"Digital"}],
             "Recordings":[{"KnownRecordingID":1,"DynamicOutputs":[{"Name":"Fog","Color":"#FFFFFF","Slot":5}]}]}
            """);

        ((DeviceProgram)device).PopulateDetailsFromDescriptorFile(descriptor!);

        Assert.Equal("Skull", device.OutputInfo[0].Name);
        Assert.Equal("Fog", recording.DynamicOutputInfo[0].Name);
        // A missing Metadata field must read as no group, never as an empty or default group id.
        Assert.Null(OutputGroups.IdOf(recording.DynamicOutputInfo[0]));
    }

    /// <summary>
    /// Finds one of the example shows: walk up from the build output to the repository,
    /// so the test does not hard-code where the test run happens to sit.
    /// </summary>
    private static string? ExampleFile(string name)
    {
        // Walks toward the filesystem root; Parent becomes null at the root, which ends the loop
        // and yields null.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "Tests", name);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    [Theory]
    [InlineData("DMX128_Light.abs")]
    [InlineData("LotsOfDMX.abs")]
    public void OldProgramsWithDmxLoadAndShowUngrouped(string name)
    {
        var path = ExampleFile(name);
        if (path is null)
        {
            // A missing example passes silently rather than failing, so this test only guards
            // anything where the files exist.
            return; // example shows are not part of every checkout
        }

        var program = AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(path), null);

        // A show full of old DMX channels which nobody ever grouped.
        var channels = program.Devices.SelectMany(d => d.Recordings).SelectMany(r => r.DynamicOutputInfo).ToList();
        // Guards against the example quietly containing no DMX channels, which would make every
        // check below pass vacuously.
        Assert.NotEmpty(channels);

        // Showing them must work; "no groups" is just one arrangement.
        foreach (var device in program.Devices)
        {
            Assert.DoesNotContain(OutputGroups.Arrange(device.OutputInfo), e => e.IsGroup);
            foreach (var recording in device.Recordings)
            {
                var entries = OutputGroups.Arrange(recording.DynamicOutputInfo);
                Assert.DoesNotContain(entries, e => e.IsGroup);
                // With no groups, arranging must keep a one-to-one list: one entry per channel,
                // none dropped or merged.
                Assert.Equal(recording.DynamicOutputInfo.Count, entries.Count);
            }
        }

        // And re-saving them must keep every channel as it was.
        var roundTripped = SaveAndLoad(program);
        var after = roundTripped.Devices.SelectMany(d => d.Recordings).SelectMany(r => r.DynamicOutputInfo).ToList();
        // Compares the whole sequence in order, so reordering or losing a channel on re-save fails
        // as well as renaming it.
        Assert.Equal(
            channels.Select(c => (c.Name, c.Slot)),
            after.Select(c => (c.Name, c.Slot)));
    }

    [Fact]
    public void OldDmxCreatorFixturesLoadAsGroups()
    {
        var path = ExampleFile("TestWithDMXCreator.abs");
        if (path is null)
        {
            return;
        }

        var program = AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(path), null);

        var groups = program.Devices
            .SelectMany(d => d.Recordings)
            .SelectMany(r => OutputGroups.Arrange(r.DynamicOutputInfo))
            .Where(e => e.IsGroup)
            .ToList();

        Assert.NotEmpty(groups);
        // A group of one would not be a real fixture grouping, so each loaded group must hold at
        // least two channels.
        Assert.All(groups, g => Assert.True(g.Indexes.Count > 1));
        Assert.All(groups, g => Assert.False(string.IsNullOrWhiteSpace(g.Name)));
    }
}
