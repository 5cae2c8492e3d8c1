using System.Collections.Generic;

namespace NortaRio.Tools.DmxCreator;

/// <remarks>
/// An edit tool changes the working copy, so the working copy is what an edit
/// undoes: channel names, slots, colours and metadata as well as the frames.
/// Restoring a snapshot is in place: the existing lists are cleared and refilled.
/// </remarks>
internal sealed class DmxEditHistory
{
	/// <summary>
	/// Once more than this many before-snapshots are held, the oldest is dropped first.
	/// </summary>
	private const int Limit = 100;

	private readonly LinkedList<DmxSnapshot> _undo = new();
	private readonly Stack<DmxSnapshot> _redo = new();

	public bool CanUndo => _undo.Count > 0;
	public bool CanRedo => _redo.Count > 0;

	/// <summary>Fixes a before-snapshot. Any redo branch is discarded.</summary>
	public void Record(DmxSnapshot before)
	{
		// The newest snapshot is at the end, and Undo takes from the end.
		_undo.AddLast(before);
		if (_undo.Count > Limit)
		{
			_undo.RemoveFirst();
		}

		// A new edit makes the redo branch stale, so it is dropped.
		_redo.Clear();
	}

	/// <summary>Return the snapshot that now holds.</summary>
	public DmxSnapshot? Undo()
	{
		var node = _undo.Last;
		if (node is null)
		{
			return null;
		}

		_undo.RemoveLast();
		var before = node.Value;
		// The current state is captured before restoring, so Redo can return to it; it covers the
		// same channels and frames as the snapshot.
		_redo.Push(before.CaptureNow());
		before.Restore();
		return before;
	}

	public DmxSnapshot? Redo()
	{
		if (!_redo.TryPop(out var snapshot))
		{
			return null;
		}

		// Mirrors Undo: the current state goes back onto the undo list before the redo snapshot is
		// restored, and Limit is not applied here.
		_undo.AddLast(snapshot.CaptureNow());
		snapshot.Restore();
		return snapshot;
	}

	public void Clear()
	{
		_undo.Clear();
		_redo.Clear();
	}
}
