using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Services.History;

/// <summary>
/// What one live recording pass overwrote on a device, kept so it can be undone as one step.
/// </summary>
public class RecordingTake
{
	private readonly IDeviceProgram _device;
	private readonly Recording _recording;
	private readonly EndFramePart _end;
	// the first value each written frame had, per frame list
	private readonly Dictionary<List<int>, SortedDictionary<int, int>> _kept = new();

	public RecordingTake(IDeviceProgram device, Recording recording)
	{
		_device = device;
		_recording = recording;
		_end = new EndFramePart(recording);
	}

	// keeps the value of a frame about to be written, unless it was kept already
	public void Keep(List<int> frames, int index)
	{
		if (index < 0 || index >= frames.Count)
			return;
		if (!_kept.TryGetValue(frames, out var values))
			_kept[frames] = values = new SortedDictionary<int, int>();
		values.TryAdd(index, frames[index]);
	}

	// keeps the frames from a point on, about to be cleared
	public void KeepLeftovers(List<int> frames, int from)
	{
		for (int i = from; i < frames.Count; i++)
			Keep(frames, i);
	}

	/// <summary>
	/// The edit that undoes the take, or null when it wrote nothing.
	/// </summary>
	public TimelineEdit? ToEdit()
	{
		if (_kept.Count == 0)
			return null;

		var edit = new TimelineEdit("Record", _device, _recording);
		edit.Parts.Add(_end);
		foreach (var (frames, values) in _kept)
		{
			// one part per run of neighbouring frames
			int start = -1, previous = -1;
			var run = new List<int>();
			foreach (var (index, value) in values)
			{
				if (start >= 0 && index != previous + 1)
				{
					edit.Parts.Add(new FramesPart(frames, start, run.ToArray()));
					run.Clear();
					start = -1;
				}
				if (start < 0)
					start = index;
				run.Add(value);
				previous = index;
			}
			if (run.Count > 0)
				edit.Parts.Add(new FramesPart(frames, start, run.ToArray()));
		}
		return edit;
	}
}
