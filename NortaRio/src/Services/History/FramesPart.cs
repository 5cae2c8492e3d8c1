using System;
using System.Collections.Generic;

namespace NortaRio.Services.History;

/// <summary>
/// A run of values of one frame list.
/// </summary>
public class FramesPart : IHistoryPart
{
	private readonly List<int> _frames;
	private readonly int _start;
	private readonly int[] _values;

	internal FramesPart(List<int> frames, int start, int[] values)
	{
		_frames = frames;
		_start = start;
		_values = values;
	}

	/// <summary>
	/// The current values of <paramref name="count"/> frames from <paramref name="start"/>, taken
	/// before they are written.
	/// </summary>
	public static FramesPart Of(List<int> frames, int start, int count = 1)
	{
		int length = Math.Max(0, Math.Min(count, frames.Count - start));
		var values = new int[length];
		frames.CopyTo(start, values, 0, length);
		return new FramesPart(frames, start, values);
	}

	/// <summary>
	/// The values <paramref name="before"/> held where <paramref name="frames"/> now differs, or
	/// null when nothing changed.
	/// </summary>
	public static FramesPart? ChangedSince(List<int> frames, int[] before)
	{
		int length = Math.Min(frames.Count, before.Length);
		int first = -1, last = -1;
		for (int i = 0; i < length; i++)
		{
			if (frames[i] == before[i])
				continue;
			if (first < 0)
				first = i;
			last = i;
		}

		if (first < 0)
			return null;

		return new FramesPart(frames, first, before[first..(last + 1)]);
	}

	// whether this part holds every frame the other one holds
	internal bool Covers(FramesPart other) =>
		_frames == other._frames && _start <= other._start && other._start + other._values.Length <= _start + _values.Length;

	public IHistoryPart CaptureNow() => Of(_frames, _start, _values.Length);

	public void Restore()
	{
		for (int i = 0; i < _values.Length && _start + i < _frames.Count; i++)
			_frames[_start + i] = _values[i];
	}
}
