/*
 * Wraps one SoundTrack for a track row in the editor, writing edits straight to the track. Each
 * change records an undo step on the owning SoundEditorViewModel first, then raises property
 * change notifications.
 */
using NortaRio.Tools.Audio.Editing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.Tools.SoundEditor;

public partial class TrackRowViewModel : ObservableObject
{
    private readonly SoundEditorViewModel _editor;

    [ObservableProperty]
    private bool _isSelected;

    public SoundTrack Track { get; }

    public TrackRowViewModel(SoundEditorViewModel editor, SoundTrack track)
    {
        _editor = editor;
        Track = track;
    }

    public string Name
    {
        get => Track.Name;
        set
        {
            // An unchanged name returns early so that no undo entry is recorded. The undo key is
            // made from the track id.
            if (value == Track.Name) return;
            _editor.RecordUndo($"track-name:{Track.Id}");
            Track.Name = value;
            OnPropertyChanged();
        }
    }

    public bool Muted
    {
        get => Track.Muted;
        set => Change(() => Track.Muted = value);
    }

    public bool Solo
    {
        get => Track.Solo;
        set => Change(() => Track.Solo = value);
    }

    public double GainDb
    {
        get => Track.GainDb;
        set
        {
            if (value == Track.GainDb) return;
            _editor.RecordUndo($"track-gain:{Track.Id}");
            Track.GainDb = value;
            // GainText is derived from GainDb, so it is raised together with GainDb.
            _editor.NotifyProjectChanged(false);
            OnPropertyChanged();
            OnPropertyChanged(nameof(GainText));
        }
    }

    public string GainText => ClipInspectorViewModel.FormatDb(Track.GainDb);

    public void Select()
    {
        _editor.SelectedTrackId = Track.Id;
    }

    public void Remove()
    {
        _editor.RemoveTrack(Track);
    }

    /// <summary>
    /// Muted and Solo go through this helper with a null undo key. It has no equality check, so
    /// setting the same value still records undo and notifies.
    /// </summary>
    private void Change(System.Action apply)
    {
        _editor.RecordUndo(null);
        apply();
        _editor.NotifyProjectChanged(false);
        // An empty property name tells bindings that every property of this row may have changed.
        OnPropertyChanged(string.Empty);
    }
}
