/*
 * Checks that loading a project tolerates damaged or unknown content and that saving protects the
 * previous file. ParseProgram is fed SaveFileV1 objects edited in memory and fills a warnings
 * list: unknown devices, recordings and settings are dropped, a project with no known device
 * throws InvalidDataException, a DMX channel without a slot is dropped along with its frames, and
 * frames past the hardware limit are cut. The backup tests write real files and check what SaveTo
 * leaves beside them, and the last test opens each example project found in the repository and
 * round-trips it.
 */
using System.IO;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Devices.Hardware;
using NortaRio.SaveFiles;
using NortaRio.SaveFiles.V1;
using Xunit;
namespace NortaRio.Devices.Tests;

public sealed class SaveFileRobustnessTests
{
    /// <summary>
    /// An Octo project saved from the current code.
    /// </summary>
    private static SaveFileV1 OctoSave()
    {
        // Every recording is given a final frame of 60 before the save is generated, so each has a
        // fixed, nonzero length.
        var octo = DeviceProgram.CreateNewProgram(new PC800 { DeviceId = "octo-test" });
        foreach (Recording recording in octo.Recordings)
            recording.FinalFrame = 60;

        var program = new AbyssProgram();
        program.AddDevice(octo);
        return program.GenerateSaveFile("test");
    }

    [Fact]
    public void UnknownDeviceIsSkippedAndReported()
    {
        SaveFileV1 save = OctoSave();
        // The test expects the loader not to recognise this hardware id, and the warning must name
        // the device by its Name.
        var unknown = new DeviceDataV1 { KnownHardwareId = 99999, DeviceId = "future", Name = "Future Controller" };
        save.Program.Devices.Add(unknown);

        var warnings = new List<string>();
        AbyssProgram program = AbyssProgram.ParseProgram(save, warnings);

        // Only the known device remains after the unknown one is skipped.
        Assert.Single(program.Devices);
        Assert.Contains(warnings, s => s.Contains("Future Controller"));
    }

    [Fact]
    public void ProjectWithOnlyUnknownDevicesDoesNotOpen()
    {
        SaveFileV1 save = OctoSave();
        // Making the only device unknown leaves nothing to load, which must throw rather than open
        // an empty project.
        save.Program.Devices[0].KnownHardwareId = 99999;

        Assert.Throws<InvalidDataException>(() => AbyssProgram.ParseProgram(save));
    }

    [Fact]
    public void UnknownRecordingAndSettingAreSkipped()
    {
        SaveFileV1 save = OctoSave();
        DeviceDataV1 data = save.Program.Devices[0];
        data.Recordings.Add(new RecordingDataV1 { KnownRecordingId = 99999 });
        // An unrecognised metadata key is added next to the unknown recording.
        data.Metadata["Some.Future.Setting"] = "on";

        var warnings = new List<string>();
        AbyssProgram program = AbyssProgram.ParseProgram(save, warnings);

        Assert.Single(program.Devices);
        // Single fixes the count at exactly one warning for the two unknown items, so adding a
        // message for either of them will break this test.
        Assert.Single(warnings);
    }

    [Fact]
    public void DmxChannelWithoutSlotIsSkippedWithItsFrames()
    {
        SaveFileV1 save = OctoSave();
        RecordingDataV1 recording = save.Program.Devices[0].Recordings[0];

        // a channel whose settings were lost
        recording.DynamicOutputs.Add(new OutputDataV1 { Name = "Broken" });
        // These three frame values pair by position with the output just added, so the loader must
        // drop both together.
        recording.DynamicFrames.Add(new List<int> { 1, 1, 1 });

        var good = new OutputDataV1 { Name = "Good" };
        // The DMX.Slot metadata entry is what makes this channel loadable, while Broken above has
        // none.
        good.Metadata["DMX.Slot"] = "5";
        recording.DynamicOutputs.Add(good);
        recording.DynamicFrames.Add(new List<int> { 7, 7, 7 });

        var warnings = new List<string>();
        AbyssProgram program = AbyssProgram.ParseProgram(save, warnings);

        Recording loaded = program.Devices[0].Recordings.First(r => r.KnownRecordingId == recording.KnownRecordingId);
        DMXInfo channel = Assert.Single(loaded.DynamicOutputInfo);
        Assert.Equal("Good", channel.Name);
        // The value 7 proves that the surviving frames belong to Good rather than Broken, so the
        // frames were not shifted when Broken was removed.
        Assert.Equal(7, Assert.Single(loaded.DynamicFrames)[0]);
        Assert.Contains(warnings, s => s.Contains("Broken"));
    }

    [Fact]
    public void FramesLongerThanTheHardwareAreCut()
    {
        SaveFileV1 save = OctoSave();
        var octo = new PC800();
        RecordingDataV1 recording = save.Program.Devices[0].Recordings[0];
        // Fifty frames more than MaxFrames, with FinalFrame raised to match.
        recording.Frames[0] = Enumerable.Repeat(1, octo.MaxFrames + 50).ToList();
        recording.FinalFrame = octo.MaxFrames + 50;

        AbyssProgram program = AbyssProgram.ParseProgram(save);

        Recording loaded = program.Devices[0].Recordings.First(r => r.KnownRecordingId == recording.KnownRecordingId);
        Assert.Equal(octo.MaxFrames, loaded.Frames[0].Count);
        // FinalFrame is clamped as well, so it cannot point past the cut frame list.
        Assert.Equal(octo.MaxFrames, loaded.FinalFrame);
    }

    [Fact]
    public void SavingKeepsThePreviousFileAsABackup()
    {
        string path = Path.Combine(Path.GetTempPath(), $"backup-{Guid.NewGuid():N}.abs");
        // The backup path is taken from GetBackupPath rather than built here, so the test looks
        // where SaveTo writes.
        string backup = SaveFileHandler.GetBackupPath(path);

        try
        {
            SaveFileV1 first = OctoSave();
            first.Program.Name = "First";
            // With true, the second SaveTo must keep the first file's contents at the backup path.
            SaveFileHandler.SaveTo(path, first, true);

            SaveFileV1 second = OctoSave();
            second.Program.Name = "Second";
            SaveFileHandler.SaveTo(path, second, true);

            Assert.Equal("Second", SaveFileHandler.LoadFrom(path).Program.Name);
            Assert.Equal("First", SaveFileHandler.LoadFrom(backup).Program.Name);
            // A successful save must leave no .saving file behind.
            Assert.False(File.Exists(path + ".saving"));
        }
        finally
        {
            File.Delete(path);
            File.Delete(backup);
            // File.Delete does nothing for a missing file, so cleaning up files that a save may or
            // may not create cannot throw.
            File.Delete(path + ".json");
        }
    }

    [Fact]
    public void SavingOverAnUnreadableFileKeepsTheGoodBackup()
    {
        string path = Path.Combine(Path.GetTempPath(), $"backup-{Guid.NewGuid():N}.abs");
        string backup = SaveFileHandler.GetBackupPath(path);

        try
        {
            // A damaged project next to a good backup, as after Open Backup.
            SaveFileV1 good = OctoSave();
            good.Program.Name = "Good";
            // The two-argument SaveTo writes the good project directly at the backup path.
            SaveFileHandler.SaveTo(backup, good);
            // Three arbitrary bytes make a project file that cannot be parsed.
            File.WriteAllBytes(path, [1, 2, 3]);

            // Saving with backup on must not replace the good backup with the unreadable file.
            SaveFileHandler.SaveTo(path, OctoSave(), true);

            Assert.Equal("Good", SaveFileHandler.LoadFrom(backup).Program.Name);
        }
        finally
        {
            File.Delete(path);
            File.Delete(backup);
        }
    }

    [Fact]
    public void EveryExampleProjectOpens()
    {
        // With no example folder found, the test passes without checking anything.
        string? folder = ExampleFolder();
        if (folder is null)
            return;

        foreach (string file in Directory.GetFiles(folder, "*.abs"))
        {
            var warnings = new List<string>();
            AbyssProgram program = AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(file), warnings);
            Assert.NotEmpty(program.Devices);
            // Example projects must open with no warnings at all, so a loader change that warns on
            // them fails here.
            Assert.Empty(warnings);

            string path = Path.Combine(Path.GetTempPath(), $"example-{Guid.NewGuid():N}.abs");
            try
            {
                // saving and opening again keeps what matters
                SaveFileHandler.SaveTo(path, program.GenerateSaveFile("test"), false);
                // The same warnings list is reused; it is still empty here, so the next assert
                // catches only warnings from reopening.
                AbyssProgram again = AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(path), warnings);

                Assert.Empty(warnings);
                // Compares every frame value of every recording, fixed frames then dynamic ones,
                // flattened into one ordered sequence; names and keys are not compared.
                Assert.Equal(
                    program.Devices.SelectMany(d => d.Recordings).SelectMany(r => r.Frames.Concat(r.DynamicFrames)).SelectMany(f => f),
                    again.Devices.SelectMany(d => d.Recordings).SelectMany(r => r.Frames.Concat(r.DynamicFrames)).SelectMany(f => f));
            }
            finally
            {
                File.Delete(path);
                File.Delete(path + ".json");
            }
        }
    }

    /// <summary>
    /// Walks up to the repository's Tests folder.
    /// </summary>
    private static string? ExampleFolder()
    {
        // The search starts at the folder the test binaries run from and climbs one parent at a
        // time.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory != null)
        {
            string candidate = Path.Combine(directory.FullName, "Tests");
            // A Tests folder only counts if it holds Quadro.abs, so an unrelated folder named
            // Tests is passed over.
            if (File.Exists(Path.Combine(candidate, "Quadro.abs")))
                return candidate;

            directory = directory.Parent;
        }

        // Reaching the file system root without a match returns null, which makes the example test
        // skip its checks.
        return null;
    }
}
