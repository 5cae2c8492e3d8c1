using NortaRio.Tools.Audio.Editing;
using System;
using System.Collections.Generic;

namespace NortaRio.Tools.SoundEditor;

/// <summary>
/// Undo and redo for the whole project: snapshots of the arrangement, not the audio
/// (sources are shared and never change, only clips do). An edit is often a
/// short burst of changes, so bursts of the same edit coalesce into one undo step.
/// </summary>
internal sealed class EditHistory
{
    private const int Limit = 200;

    /// <summary>Edits arriving within this window of the same target merge into one step.</summary>
    private static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// A linked list rather than a stack: past the limit we drop the OLDEST state.
    /// Removing from a stack's bottom is an O(n) rebuild on every recording call,
    /// i.e. on every mouse move during a drag.
    /// </summary>
    private readonly LinkedList<SoundProject> _undo = new();
    private readonly Stack<SoundProject> _redo = new();
    private string _lastKey;
    private DateTime _lastAt;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Snapshots the state an edit is about to replace.
    /// </summary>
    /// <param name="current">The state BEFORE the edit.</param>
    /// <param name="coalesceKey">
    /// Edits that share a key and come within a second or so of each other count as
    /// one step: every keystroke in a name box, every drag of one slider. Null
    /// means always its own step.
    /// </param>
    public void Record(SoundProject current, string coalesceKey = null)
    {
        var now = DateTime.UtcNow;
        // The window slides. Each merged edit moves _lastAt forward, so a continuous drag stays
        // one step no matter how long it lasts.
        if (coalesceKey is not null && coalesceKey == _lastKey && now - _lastAt < CoalesceWindow)
        {
            _lastAt = now;
            return;
        }

        // A null key is stored too, so the next keyed edit cannot merge into an unkeyed one.
        _lastKey = coalesceKey;
        _lastAt = now;

        // Cloned so later edits to the live project cannot alter the stored state.
        _undo.AddLast(current.Clone());
        if (_undo.Count > Limit)
        {
            // At 201 entries the oldest state is dropped, so at most 200 undo steps remain.
            _undo.RemoveFirst();
        }
        // A fresh edit starts a new branch, so the old redo states no longer apply.
        _redo.Clear();
    }

    /// <summary>The previous state (the caller keeps hold of the current one for redo).</summary>
    public SoundProject Undo(SoundProject current)
    {
        if (_undo.Last is null)
        {
            return null;
        }
        var previous = _undo.Last.Value;
        _undo.RemoveLast();
        _redo.Push(current.Clone());
        // Cleared so the next edit after an undo always records a new step instead of merging.
        _lastKey = null;
        return previous;
    }

    public SoundProject Redo(SoundProject current)
    {
        if (_redo.Count == 0)
        {
            return null;
        }
        _undo.AddLast(current.Clone());
        // Same as in Undo: the next edit starts its own step.
        _lastKey = null;
        return _redo.Pop();
    }
}
