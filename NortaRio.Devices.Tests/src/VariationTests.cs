/*
 * Exercises recording variations on a PC800 device: numbering and renumbering, DMX channel lists
 * shared with the base recording, trimming and padding of frames, round trips through a save file
 * and a card folder, and the exact bytes of a written variation file. The helpers build a fresh
 * device whose recordings end at frame 60, find its Input1 recording and add blank variations to
 * it. Other helpers write the device to a temporary save file or card folder, which is deleted in
 * a finally block. Each test builds its own device, so tests share no state.
 */
using NortaRio.Contracts;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Contracts.Save;
using NortaRio.Devices.Hardware;
using NortaRio.SaveFiles;
using Xunit;

namespace NortaRio.Devices.Tests;

public class VariationTests
{
	/// <summary>
	/// Every recording gets FinalFrame 60, the base length that the mix-mode test expects a
	/// variation without frame data to copy.
	/// </summary>
	private static IDeviceProgram NewOcto()
	{
		var device = DeviceProgram.CreateNewProgram(new PC800() { DeviceId = "octo-test" });
		foreach (var recording in device.Recordings)
		{
			recording.FinalFrame = 60;
		}
		return device;
	}

	private static Recording Input1(IDeviceProgram device)
		=> device.Recordings.First(r => r.KnownRecordingId == KnownRecordingsIDs.Input1.Id);

	/// <summary>
	/// The numbering test shows that AddVariation gives numbers 1, 2, 3 in call order. The
	/// variation is filled with exactly `length` blank frames.
	/// </summary>
	private static Recording AddBlankVariation(Recording recording, int length)
	{
		var variation = recording.AddVariation();
		variation.FinalFrame = length;
		variation.FillWithBlankFrames(length);
		return variation;
	}

	private static AbyssProgram SaveAndLoad(AbyssProgram program)
	{
		// The "N" Guid format gives a unique name without dashes, so temporary files from
		// different runs do not collide.
		var path = Path.Combine(Path.GetTempPath(), $"variations-{Guid.NewGuid():N}.abs");
		try
		{
			SaveFileHandler.SaveTo(path, program.GenerateSaveFile("test"));
			return AbyssProgram.ParseProgram(SaveFileHandler.LoadFrom(path));
		}
		finally
		{
			File.Delete(path);
		}
	}

	private static string WriteToFolder(IDeviceProgram device)
	{
		var folder = Path.Combine(Path.GetTempPath(), $"variations-card-{Guid.NewGuid():N}");
		Directory.CreateDirectory(folder);
		foreach (var file in device.Hardware.SaveForSDCard(folder, device))
		{
			// file.Path is a subfolder such as IN1 or AMB. File.Create does not create missing
			// directories, so the folder is made first.
			var target = Path.Combine(folder, file.Path, file.Name);
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			// The stream is rewound because CopyTo starts at the current position. A stream left
			// at its end would copy nothing.
			file.Contents.Position = 0;
			using (var output = File.Create(target))
			{
				file.Contents.CopyTo(output);
			}
			// This method owns the returned streams and disposes each one once it has been copied.
			file.Contents.Dispose();
		}
		return folder;
	}

	[Fact]
	public void VariationsAreNumberedInOrderAndRenumberedWhenOneGoes()
	{
		var input1 = Input1(NewOcto());
		var one = AddBlankVariation(input1, 30);
		var two = AddBlankVariation(input1, 30);
		var three = AddBlankVariation(input1, 30);
		Assert.Equal([1, 2, 3], input1.Variations.Select(v => v.VariationNumber));
		Assert.Same(two, input1.GetVariation(2));
		// On a variation, number 0 returns the base recording, so numbers from 1 upward are the
		// variations.
		Assert.Same(input1, two.GetVariation(0));

		// Removing number 1 shifts the later variations down: two becomes 1, three becomes 2, and
		// GetVariation(3) then returns null.
		input1.RemoveVariation(one);
		Assert.Equal(1, two.VariationNumber);
		Assert.Equal(2, three.VariationNumber);
		Assert.Null(input1.GetVariation(3));
	}

	[Fact]
	public void DmxChannelsAreAddedToAndRemovedFromEveryVariation()
	{
		var input1 = Input1(NewOcto());
		var variation = AddBlankVariation(input1, 30);
		// A channel added through either the variation or the base appears on both, because both
		// hold the same DynamicOutputInfo. After these two additions, each has two channel lists.
		variation.AddDynamicFrames(new DMXInfo("Red", 1, "#FF6000"), 100);
		input1.AddDynamicFrames(new DMXInfo("Green", 2, "#FF6000"), 100);
		Assert.Same(input1.DynamicOutputInfo, variation.DynamicOutputInfo);
		Assert.Equal(2, input1.DynamicFrames.Count);
		Assert.Equal(2, variation.DynamicFrames.Count);
		// The variation's channel lists are sized to its own 30 frames, not to the 100 that was
		// requested.
		Assert.Equal(30, variation.DynamicFrames[1].Count);

		variation.DynamicFrames[1][5] = 77;
		// Clearing channel 0 on the base also removes it from the variation. The 77 written at
		// channel 1 is now found at channel 0, so the remaining lists shift down instead of being
		// rebuilt.
		input1.ClearDynamicFrame(0);
		Assert.Single(input1.DynamicOutputInfo);
		Assert.Single(variation.DynamicFrames);
		Assert.Equal(77, variation.DynamicFrames[0][5]);
	}

	[Fact]
	public void TrimmingKeepsOnlyWhatPlaysAndPaddingFillsBackOut()
	{
		var input1 = Input1(NewOcto());
		var variation = AddBlankVariation(input1, 30);
		variation.PadFramesToLength(1000);
		// Index 29 is the last playing frame of a 30-frame variation. Trimming back to FinalFrame
		// keeps it, and padding back to 1000 leaves it in place.
		variation.Frames[2][29] = 255;

		variation.TrimFramesToLength();
		Assert.Equal(30, variation.Frames[2].Count);

		variation.PadFramesToLength(1000);
		Assert.Equal(1000, variation.Frames[2].Count);
		Assert.Equal(255, variation.Frames[2][29]);
	}

	[Fact]
	public void VariationsSurviveSaving()
	{
		var program = new AbyssProgram();
		var device = program.AddDevice(new PC800() { DeviceId = "octo-test" });
		var input1 = Input1(device);
		input1.FinalFrame = 60;
		// The channel is added before the variations exist, yet first.DynamicFrames[0] is usable
		// below, so variations added later also get existing channels.
		input1.AddDynamicFrames(new DMXInfo("Dimmer", 1, "#FF6000"), device.Hardware.MaxFrames);
		var first = AddBlankVariation(input1, 40);
		first.VariationName = "Scream";
		first.Frames[0][10] = 255;
		first.DynamicFrames[0][12] = 128;
		first.AudioData = [1, 2, 3];
		var second = AddBlankVariation(input1, 25);
		second.Frames[7][3] = 90;

		var reloaded = SaveAndLoad(program);
		var loadedInput1 = Input1(reloaded.Devices[0]);
		Assert.Equal(2, loadedInput1.Variations.Count);

		var loadedFirst = loadedInput1.GetVariation(1);
		Assert.Equal("Scream", loadedFirst.VariationName);
		Assert.Equal(40, loadedFirst.FinalFrame);
		Assert.Equal(255, loadedFirst.Frames[0][10]);
		Assert.Equal(128, loadedFirst.DynamicFrames[0][12]);
		Assert.Equal(new byte[] { 1, 2, 3 }, loadedFirst.AudioData);
		// After loading, the base and its variation again share one DynamicOutputInfo instance.
		Assert.Same(loadedInput1.DynamicOutputInfo, loadedFirst.DynamicOutputInfo);

		var loadedSecond = loadedInput1.GetVariation(2);
		Assert.Equal(25, loadedSecond.FinalFrame);
		Assert.Equal(90, loadedSecond.Frames[7][3]);
		// A variation saved without audio loads with AudioData null, not an empty array.
		Assert.Null(loadedSecond.AudioData);
	}

	[Fact]
	public void VariationFileHasTheHeaderAndFramesTheFirmwareReads()
	{
		var device = NewOcto();
		var input1 = Input1(device);
		input1.AddDynamicFrames(new DMXInfo("Red", 10, "#FF6000"), device.Hardware.MaxFrames);
		input1.AddDynamicFrames(new DMXInfo("Green", 11, "#FF6000"), device.Hardware.MaxFrames);
		var variation = AddBlankVariation(input1, 3);
		variation.Frames[0][1] = 255;
		variation.Frames[6][1] = 200;
		variation.DynamicFrames[1][2] = 42;
		variation.AudioData = [9];

		// With an empty folder, the files come back as in-memory streams, and this test reads them
		// directly.
		var files = device.Hardware.SaveForSDCard(string.Empty, device);
		// The first Input1 variation is written as IN1/001.PC8, with its audio saved beside it as
		// 001.mp3.
		var file = files.Single(f => f.Path == "IN1" && f.Name == "001.PC8");
		Assert.Contains(files, f => f.Path == "IN1" && f.Name == "001.mp3");

		var bytes = ((MemoryStream)file.Contents).ToArray();
		// These asserts fix the header bytes at set offsets and the total length at 31. Any change
		// to the layout will fail here.
		Assert.Equal("PC8V"u8.ToArray(), bytes[0..4]);
		Assert.Equal(1, bytes[4]);
		Assert.Equal(16, bytes[5]);
		Assert.Equal(2, BitConverter.ToUInt16(bytes, 6));
		Assert.Equal(3u, BitConverter.ToUInt32(bytes, 8));
		Assert.Equal(1u, BitConverter.ToUInt32(bytes, 12));
		Assert.Equal(31, bytes.Length);
		// Frame data starts at offset 21. The last byte, at 30, is checked against the 42 written
		// to the second DMX channel at frame 2.
		var frameStart = 21;
		Assert.Equal(129, bytes[frameStart]);
		Assert.Equal(200, bytes[frameStart + 1]);
		Assert.Equal(42, bytes[30]);

		// SaveForSDCard hands its streams to the caller, so the test disposes them.
		foreach (var saved in files)
			saved.Contents.Dispose();
	}

	[Fact]
	public void VariationsComeBackOffTheCardWithTheirNames()
	{
		var device = NewOcto();
		var input1 = Input1(device);
		input1.AddDynamicFrames(new DMXInfo("Red", 10, "#FF6000"), device.Hardware.MaxFrames);
		var variation = AddBlankVariation(input1, 20);
		variation.VariationName = "Scream";
		variation.Frames[1][4] = 255;
		variation.DynamicFrames[0][6] = 99;
		variation.AudioData = [5, 6];

		var folder = WriteToFolder(device);
		try
		{
			var loaded = DeviceProgram.LoadFromSDCard(folder, new PC800() { DeviceId = "card" });
			// The variation name is checked only after a descriptor generated from the original
			// device has been applied.
			loaded.PopulateDetailsFromDescriptorFile(NortaRioDescriptorFactory.Generate(device, "Show"));
			var loadedVariation = Input1(loaded).GetVariation(1);
			Assert.Single(Input1(loaded).Variations);
			Assert.Equal("Scream", loadedVariation.VariationName);
			Assert.Equal(20, loadedVariation.FinalFrame);
			Assert.Equal(255, loadedVariation.Frames[1][4]);
			Assert.Equal(99, loadedVariation.DynamicFrames[0][6]);
			Assert.Equal(new byte[] { 5, 6 }, loadedVariation.AudioData);
		}
		finally
		{
			Directory.Delete(folder, true);
		}
	}

	[Fact]
	public void AmbientVariationsGoInTheAmbFolderAndComeBack()
	{
		var device = NewOcto();
		// Ambient variations are written under AMB instead of IN1, as the File.Exists checks below
		// show.
		var ambient = device.Recordings.First(r => r.KnownRecordingId == KnownRecordingsIDs.Ambient.Id);
		var variation = AddBlankVariation(ambient, 15);
		variation.Frames[3][2] = 255;
		variation.AudioData = [7];

		var folder = WriteToFolder(device);
		try
		{
			Assert.True(File.Exists(Path.Combine(folder, "AMB", "001.PC8")));
			Assert.True(File.Exists(Path.Combine(folder, "AMB", "001.mp3")));

			var loaded = DeviceProgram.LoadFromSDCard(folder, new PC800() { DeviceId = "card" });
			var loadedAmbient = loaded.Recordings.First(r =>
				r.KnownRecordingId == KnownRecordingsIDs.Ambient.Id);
			var loadedVariation = loadedAmbient.GetVariation(1);
			Assert.Equal(15, loadedVariation.FinalFrame);
			Assert.Equal(255, loadedVariation.Frames[3][2]);
			Assert.Equal(new byte[] { 7 }, loadedVariation.AudioData);
		}
		finally
		{
			Directory.Delete(folder, true);
		}
	}

	[Fact]
	public void ExtraSoundsWithNoRecordingsAreVariationsUnlessInMixMode()
	{
		// The same card layout is loaded twice, once with mix mode off and once with it on.
		foreach (var mixMode in new[] { false, true })
		{
			var device = NewOcto();
			device.SetBoolConfig(PC800.CFG_MP3_MIX_MODE, mixMode);
			var input1 = Input1(device);
			input1.AudioData = [1];
			var folder = WriteToFolder(device);
			try
			{
				// These overwrite 001.mp3 and add 002.mp3 in IN1. Input1 has no variations, so no
				// PC8 file pairs with them.
				File.WriteAllBytes(Path.Combine(folder, "IN1", "001.mp3"), [2]);
				File.WriteAllBytes(Path.Combine(folder, "IN1", "002.mp3"), [3]);

				var loaded = DeviceProgram.LoadFromSDCard(folder, new PC800() { DeviceId = "card" });
				var loadedInput1 = Input1(loaded);
				// In mix mode the extra sounds are not turned into variations. Otherwise each
				// becomes one, and variation 2 takes the bytes [3]. With no frame file, its length
				// is copied from the base recording's FinalFrame.
				if (mixMode)
				{
					Assert.Empty(loadedInput1.Variations);
				}
				else
				{
					Assert.Equal(2, loadedInput1.Variations.Count);
					Assert.Equal(new byte[] { 3 }, loadedInput1.GetVariation(2).AudioData);
					Assert.Equal(loadedInput1.FinalFrame, loadedInput1.GetVariation(2).FinalFrame);
				}
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
