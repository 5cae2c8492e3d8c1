/*
 * Undo snapshots of recording state: the constructor copies values from the recording, Restore
 * writes them back into the same objects, and CaptureNow snapshots the same target again for redo.
 * Each keeps its recording (or, for variations, the main recording) as a property, which
 * TimelineHistory compares when merging parts. Restoring leaves alone what lies outside the
 * captured scope, such as variations that appeared after a DmxChannelsPart was taken.
 */
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Audio;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Services.History;

/// <summary>
/// The length of a recording.
/// </summary>
public class EndFramePart : IHistoryPart
{
	private readonly int _finalFrame;

	public EndFramePart(Recording recording)
	{
		Recording = recording;
		_finalFrame = recording.FinalFrame;
	}

	public Recording Recording { get; }

	public IHistoryPart CaptureNow() => new EndFramePart(Recording);

	public void Restore() => Recording.FinalFrame = _finalFrame;
}

/// <summary>
/// Which outputs of a recording are locked, and whether its length is.
/// </summary>
public class LockPart : IHistoryPart
{
	private readonly Dictionary<string, bool> _lockStatus;
	private readonly bool _lengthLocked;

	public LockPart(Recording recording)
	{
		Recording = recording;
		// Copied so later lock changes don't alter the snapshot; Restore clears first, so outputs
		// locked since the capture lose their entries.
		_lockStatus = new Dictionary<string, bool>(recording.LockStatus);
		_lengthLocked = recording.IsLengthLocked;
	}

	public Recording Recording { get; }

	public IHistoryPart CaptureNow() => new LockPart(Recording);

	public void Restore()
	{
		Recording.LockStatus.Clear();
		foreach (var (id, locked) in _lockStatus)
			Recording.LockStatus[id] = locked;
		Recording.IsLengthLocked = _lengthLocked;
	}
}

/// <summary>
/// The sound of a recording.
/// </summary>
public class AudioPart : IHistoryPart
{
	private readonly byte[] _audioData;
	private readonly string _localAudioFilePath;
	private readonly AudioData? _decodedAudioData;
	private readonly SoundProjectData? _soundProject;
	private readonly int? _audioFramesOnController;

	public AudioPart(Recording recording)
	{
		Recording = recording;
		// The array and the decoded data are held by reference, so Restore puts back the very same
		// objects.
		_audioData = recording.AudioData;
		_localAudioFilePath = recording.LocalAudioFilePath;
		_decodedAudioData = recording.DecodedAudioData;
		_soundProject = recording.SoundProject;
		_audioFramesOnController = recording.AudioFramesOnController;
	}

	public Recording Recording { get; }

	public IHistoryPart CaptureNow() => new AudioPart(Recording);

	public void Restore()
	{
		Recording.AudioData = _audioData;
		Recording.LocalAudioFilePath = _localAudioFilePath;
		Recording.DecodedAudioData = _decodedAudioData;
		Recording.SoundProject = _soundProject;
		Recording.AudioFramesOnController = _audioFramesOnController;
	}
}

/// <summary>
/// The DMX channels of a recording and its variations: the channel list, each one's frame rows
/// and their locks. The rows themselves are kept, not copied.
/// </summary>
public class DmxChannelsPart : IHistoryPart
{
	private readonly List<DMXInfo> _channels;
	private readonly List<(Recording Recording, List<List<int>> Rows, Dictionary<string, bool> Locks)> _variations;

	public DmxChannelsPart(Recording recording)
	{
		Recording = recording;
		_channels = recording.DynamicOutputInfo.ToList();
		// Ids of the channels at capture time; only their locks are saved, and other outputs'
		// locks are left out.
		var ids = _channels.Select(c => c.HardwareId).ToHashSet();
		// Variations added after this capture are not in the list, so Restore leaves them
		// untouched.
		_variations = recording.AllVariations
			.Select(r => (r, r.DynamicFrames.ToList(), r.LockStatus.Where(l => ids.Contains(l.Key)).ToDictionary(l => l.Key, l => l.Value)))
			.ToList();
	}

	public Recording Recording { get; }

	public IHistoryPart CaptureNow() => new DmxChannelsPart(Recording);

	public void Restore()
	{
		// Union of the channel ids now and at capture: each variation loses the locks of all of
		// them, then the saved ones are put back. For example, captured A and B with A locked, now
		// A, B and C: the locks of A, B and C are removed, then only A is set again.
		var dynamicIds = Recording.DynamicOutputInfo.Concat(_channels).Select(c => c.HardwareId).ToHashSet();
		Recording.DynamicOutputInfo.Clear();
		Recording.DynamicOutputInfo.AddRange(_channels);
		foreach (var (recording, rows, locks) in _variations)
		{
			recording.DynamicFrames.Clear();
			recording.DynamicFrames.AddRange(rows);
			foreach (var id in dynamicIds)
				recording.LockStatus.Remove(id);
			foreach (var (id, locked) in locks)
				recording.LockStatus[id] = locked;
		}
	}
}

/// <summary>
/// The variations of a main recording: which, in what order, with what numbers and names.
/// </summary>
public class VariationListPart : IHistoryPart
{
	private readonly List<(Recording Variation, int Number, string Name)> _variations;

	// takes a variation or the main recording
	public VariationListPart(Recording recording)
	{
		// Works from the main recording, so a capture taken through any variation restores the
		// whole set.
		Main = recording.MainRecording;
		_variations = Main.AllVariations.Select(v => (v, v.VariationNumber, v.VariationName)).ToList();
	}

	public Recording Main { get; }

	public IHistoryPart CaptureNow() => new VariationListPart(Main);

	public void Restore()
	{
		Main.Variations.Clear();
		foreach (var (variation, number, name) in _variations)
		{
			// When the main recording is among AllVariations it is kept out of its own Variations
			// list but still gets its number and name back.
			if (variation != Main)
				Main.Variations.Add(variation);
			variation.VariationNumber = number;
			variation.VariationName = name;
		}
	}
}
