using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Models;
using Newtonsoft.Json;
using System.Linq;

namespace NortaRio.Services;

/// <summary>Pads and trims the currently shown recording's variations as numbers move.</summary>
public static class VariationService
{
	/// <summary>Fits the frames to the variation just asked for and announces it.</summary>
	public static void Show(AbyssProgram program, int number)
	{
		FitFramesToWhatIsShown(program, number);
		SharedTimelineState.AnnounceVariation(number);
	}

	public static void FitFramesToWhatIsShown(AbyssProgram program, int shownNumber = 0)
	{
		// Only the variation of the recording the editor is showing is padded; all others are trimmed.
		var shown = SharedTimelineState.SelectedRecording?.KnownRecordingId;
		foreach (var device in program.Devices)
		{
			foreach (var recording in device.Recordings)
			{
				foreach (var variation in recording.Variations)
				{
					// Only the shown variation is padded to the hardware's MaxFrames; every other
					// one is trimmed, so only one variation stays padded.
					if (recording.KnownRecordingId == shown && variation.VariationNumber == shownNumber)
					{
						variation.PadFramesToLength(device.Hardware.MaxFrames);
					}
					else
					{
						variation.TrimFramesToLength();
					}
				}
			}
		}
	}

	public static int MostVariations(AbyssProgram program)
	{
		// The number follows the shown recording's variation count on each device.
		var shownRecordingId = SharedTimelineState.SelectedRecording?.KnownRecordingId;
		// Starts at 1 so a program with no matching recording still offers one variation.
		var largestVariationCount = 1;
		foreach (var device in program.Devices)
		{
			var recording = device.Recordings.FirstOrDefault(r => r.KnownRecordingId == shownRecordingId);
			// Count + 1 allows one more variation than exist. Example: recordings with 2 and 4
			// variations give 5.
			if (recording != null && recording.Variations.Count + 1 > largestVariationCount)
			{
				largestVariationCount = recording.Variations.Count + 1;
			}
		}
		return largestVariationCount;
	}
}
