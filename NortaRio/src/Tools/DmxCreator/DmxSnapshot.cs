using System;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Contracts.Devices.Recordings;

namespace NortaRio.Tools.DmxCreator;

/// <summary>
/// Everything an edit may change, kept just long enough to undo it.
/// </summary>
/// <remarks>
/// The set is frames, channel metadata (names, slots, colours) and the frame count.
/// A few shapes are taken, chosen for what is being edited: layout operations
/// (templates, adding channels) copy whole <see cref="DMXInfo"/> lists and frame
/// lists; frame edits copy only the values of the affected stretch of frames.
/// </remarks>
internal sealed class DmxSnapshot
{
	private readonly List<Layout> _layouts = [];
	private readonly List<Stretch> _stretches = [];

	public DmxTarget Target { get; }
	public int FinalFrame { get; }

	/// <summary>Used before an edit has run.</summary>
	private DmxSnapshot(DmxTarget target, int finalFrame)
	{
		Target = target;
		FinalFrame = finalFrame;
	}

	/// <summary>The whole layout of the listed recordings and all of their takes.</summary>
	public static DmxSnapshot OfLayout(DmxTarget target, IEnumerable<Recording> recordings)
	{
		// With no data loaded the frame count is taken as 0.
		var snapshot = new DmxSnapshot(target, target.Data?.FinalFrame ?? 0);
		// Distinct keeps a take shared by several recordings from being copied twice.
		foreach (var recording in recordings.SelectMany(r => r.AllVariations).Distinct())
		{
			snapshot.AddLayout(recording);
		}

		return snapshot;
	}

	/// <summary>Just these channels, over <c>start .. start + length - 1</c>.</summary>
	public static DmxSnapshot OfFrames(DmxTarget target, IEnumerable<List<int>> channels, int start, int length)
	{
		var snapshot = new DmxSnapshot(target, target.Data?.FinalFrame ?? 0);
		// Distinct compares the lists by reference, so each frame list is copied once.
		foreach (var channel in channels.Distinct())
		{
			snapshot.AddStretch(channel, start, length);
		}

		return snapshot;
	}

	/// <summary>An already-taken copy. Used by an edit that takes its own values out of the
	/// frames before it writes, instead of decoding them all first.</summary>
	public static DmxSnapshot OfValues(DmxTarget target, int finalFrame, IEnumerable<(List<int> Frames, int Start, int[] Values)> stretches)
	{
		var snapshot = new DmxSnapshot(target, finalFrame);
		foreach (var (frames, start, values) in stretches)
		{
			snapshot._stretches.Add(new Stretch(frames, start, values));
		}

		return snapshot;
	}

	/// <summary>Empty. Used when every edit is collected channel by channel with <see cref="Keep"/>.</summary>
	public static DmxSnapshot Collecting(DmxTarget target) => new(target, target.Data?.FinalFrame ?? 0);

	/// <summary>Keeps a few frames, taken before anything has changed them.</summary>
	public void Keep(List<int> frames, int start, int length)
	{
		// Only the first copy of a list is kept, because later calls may come after the list has
		// already changed.
		if (_stretches.Any(s => ReferenceEquals(s.Frames, frames)))
		{
			return;
		}

		AddStretch(frames, start, length);
	}

	private void AddLayout(Recording recording)
	{
		// The lists are copied, but the DMXInfo objects in them are shared, so names, slots,
		// colours and metadata are copied separately into ChannelDetails.
		_layouts.Add(new Layout(
			recording,
			recording.DynamicOutputInfo.ToList(),
			recording.DynamicFrames.ToList(),
			recording.DynamicOutputInfo.Select(o => new ChannelDetails(
				o,
				o.Name,
				o.Slot,
				o.Color,
				new Dictionary<string, string>(o.Metadata))).ToList()));
	}

	private void AddStretch(List<int> frames, int start, int length)
	{
		// Clamping keeps GetRange in bounds: with 10 frames, start 8 and length 5 keep frames 8
		// and 9.
		start = Math.Clamp(start, 0, frames.Count);
		length = Math.Clamp(length, 0, frames.Count - start);
		_stretches.Add(new Stretch(frames, start, frames.GetRange(start, length).ToArray()));
	}

	/// <summary>The current state of the same channels and frames.</summary>
	public DmxSnapshot CaptureNow()
	{
		// The frame count is read again, because the edit may have changed it.
		var snapshot = new DmxSnapshot(Target, Target.Data?.FinalFrame ?? 0);
		foreach (var layout in _layouts)
		{
			snapshot.AddLayout(layout.Recording);
		}

		foreach (var stretch in _stretches)
		{
			// Uses the stored start and the stored length, so the new snapshot covers the same
			// frames and can be restored later.
			snapshot.AddStretch(stretch.Frames, stretch.Start, stretch.Values.Length);
		}

		return snapshot;
	}

	/// <summary>Puts every channel in this snapshot back, in its own lists.</summary>
	public void Restore()
	{
		foreach (var layout in _layouts)
		{
			var recording = layout.Recording;
			// The lists are cleared and refilled in place, so anything holding a reference to them
			// sees the restored contents.
			recording.DynamicOutputInfo.Clear();
			recording.DynamicOutputInfo.AddRange(layout.Outputs);
			recording.DynamicFrames.Clear();
			recording.DynamicFrames.AddRange(layout.Frames);

			foreach (var d in layout.Details)
			{
				d.Output.Name = d.Name;
				d.Output.Slot = d.Slot;
				d.Output.Color = d.Color;
				// A fresh dictionary keeps the snapshot's copy from being changed by later edits
				// to the output.
				d.Output.Metadata = new Dictionary<string, string>(d.Metadata);
				// Every restored channel gets a lock entry; an existing entry is left as it is.
				recording.LockStatus.TryAdd(d.Output.HardwareId, false);
			}
		}

		foreach (var stretch in _stretches)
		{
			// The bound check stops writes past the end if the list has shrunk since the snapshot
			// was taken.
			for (var i = 0; i < stretch.Values.Length && stretch.Start + i < stretch.Frames.Count; i++)
			{
				stretch.Frames[stretch.Start + i] = stretch.Values[i];
			}
		}
	}

	private sealed record ChannelDetails(DMXInfo Output, string Name, int Slot, string Color, Dictionary<string, string> Metadata);

	private sealed record Layout(
		Recording Recording,
		List<DMXInfo> Outputs,
		List<List<int>> Frames,
		List<ChannelDetails> Details);

	private sealed record Stretch(
		List<int> Frames,
		int Start,
		int[] Values);
}
