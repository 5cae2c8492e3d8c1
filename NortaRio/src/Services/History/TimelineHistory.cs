using System;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Models;

namespace NortaRio.Services.History;

/// <summary>
/// The undo and redo stacks of the timeline edits.
/// </summary>
public static class TimelineHistory
{
	// the oldest steps are dropped past this many
	private const int MaxSteps = 100;

	private static readonly List<(TimelineEdit Edit, object? Key)> UndoSteps = new();
	private static readonly Stack<TimelineEdit> RedoSteps = new();

	public static event Action Changed;

	public static bool CanUndo => UndoSteps.Count > 0;

	public static bool CanRedo => RedoSteps.Count > 0;

	public static void Clear()
	{
		UndoSteps.Clear();
		RedoSteps.Clear();
		Changed?.Invoke();
	}

	/// <summary>
	/// Adds an edit pushed before (or, with parts captured earlier, after) its change. An edit
	/// with the same non-null key as the last one is merged into it, keeping the first state.
	/// </summary>
	public static void Push(TimelineEdit? edit, object? mergeKey = null)
	{
		if (edit == null || edit.Parts.Count == 0)
			return;

		RedoSteps.Clear();

		if (mergeKey != null && UndoSteps.Count > 0 && ReferenceEquals(UndoSteps[^1].Key, mergeKey))
		{
			var top = UndoSteps[^1].Edit;
			foreach (var part in edit.Parts)
				if (!top.Parts.Any(p => SameTarget(p, part)))
					top.Parts.Add(part);
			top.AddDevice(edit.Device);
			foreach (var device in edit.AllDevices())
				top.AddDevice(device);
		}
		else
		{
			UndoSteps.Add((edit, mergeKey));
			if (UndoSteps.Count > MaxSteps)
				UndoSteps.RemoveAt(0);
		}

		Changed?.Invoke();
	}

	/// <summary>
	/// Records the end of the shown recording before it moves to <paramref name="newFinalFrame"/>;
	/// the moves of one drag share <paramref name="dragKey"/> and make one step.
	/// </summary>
	public static void RecordEndMove(TimelineState state, int newFinalFrame, object dragKey)
	{
		var recording = state.ShownRecording;
		if (recording == null || recording.FinalFrame == newFinalFrame)
			return;

		var edit = new TimelineEdit("Change Length", state.DeviceProgram, recording);
		edit.Parts.Add(new EndFramePart(recording));
		Push(edit, dragKey);
	}

	public static TimelineEdit? Undo()
	{
		if (UndoSteps.Count == 0)
			return null;

		var edit = UndoSteps[^1].Edit;
		UndoSteps.RemoveAt(UndoSteps.Count - 1);
		var inverse = edit.CaptureNow();
		edit.Restore();
		RedoSteps.Push(inverse);
		Changed?.Invoke();
		return edit;
	}

	public static TimelineEdit? Redo()
	{
		if (RedoSteps.Count == 0)
			return null;

		var edit = RedoSteps.Pop();
		var inverse = edit.CaptureNow();
		edit.Restore();
		UndoSteps.Add((inverse, null));
		Changed?.Invoke();
		return edit;
	}

	// whether a part already holds the earlier state of what the other part holds
	private static bool SameTarget(IHistoryPart kept, IHistoryPart added) => (kept, added) switch
	{
		(FramesPart a, FramesPart b) => a.Covers(b),
		(EndFramePart a, EndFramePart b) => a.Recording == b.Recording,
		(LockPart a, LockPart b) => a.Recording == b.Recording,
		(AudioPart a, AudioPart b) => a.Recording == b.Recording,
		(DmxChannelsPart a, DmxChannelsPart b) => a.Recording == b.Recording,
		(VariationListPart a, VariationListPart b) => a.Main == b.Main,
		(OutputPart a, OutputPart b) => a.Output == b.Output,
		(DeviceConfigPart a, DeviceConfigPart b) => a.Device == b.Device,
		(DeviceNamePart a, DeviceNamePart b) => a.Device == b.Device,
		(DeviceListPart a, DeviceListPart b) => a.Program == b.Program,
		_ => false,
	};
}
