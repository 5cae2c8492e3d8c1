/*
 * Code-behind for the Sound Editor window: it binds the shared SoundEditorViewModel to the
 * timeline, ruler and track controls, then forwards button clicks, keyboard shortcuts and file
 * drops to that view model. Every asynchronous action goes through Run, which logs any exception
 * and shows its message in a dialog. The Generate and Record helper windows are each kept to one
 * open instance. Closing is intercepted so that unsent work is confirmed once before the view
 * model is disposed.
 */
using System;
using System.ComponentModel;
using NortaRio.Logging;
using NortaRio.Services;
using NortaRio.Tools.Audio.Decoding;
using NortaRio.Tools.Common;
using NortaRio.Tools.SoundEditor.Generate;
using NortaRio.Tools.SoundEditor.Record;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace NortaRio.Tools.SoundEditor;

/// <summary>The non-modal Sound Editor window. Closing it with unsent work asks once and
/// discards the unsent edits.</summary>
public partial class SoundEditorWindow : Window
{
    /// <summary>
    /// The single view model for this window, also set as its DataContext; helper windows and key
    /// handlers all act on this same instance.
    /// </summary>
    private readonly SoundEditorViewModel _editor;
    /// <summary>
    /// Set only after the user picks Close in the confirmation dialog, so the second Close call
    /// passes straight through OnClosing.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// Null while no Generate window is open; the Closed handler resets it, which keeps at most one
    /// instance open.
    /// </summary>
    private GenerateSoundWindow? _generateWindow;
    private RecordSoundWindow? _recordWindow;

    public SoundEditorViewModel Editor => _editor;

    public SoundEditorWindow(SoundEditorViewModel editor)
    {
        _editor = editor;
        DataContext = editor;
        InitializeComponent();

        // Timeline and Ruler are named controls, so they are assigned only after
        // InitializeComponent has created them.
        editor.Attach(this);
        Timeline.Editor = editor;
        Ruler.View = editor;
        // The track headers stay level with their lanes, whichever of the two is scrolled.
        TimelineScroller.ScrollChanged += (_, _) => TrackHeadersScroller.Offset = TrackHeadersScroller.Offset.WithY(TimelineScroller.Offset.Y);
        // Each handler copies only the vertical offset across and keeps the target's own
        // horizontal offset.
        TrackHeadersScroller.ScrollChanged += (_, _) => TimelineScroller.Offset = TimelineScroller.Offset.WithY(TrackHeadersScroller.Offset.Y);

        // Tunnel routing lets the window see key presses before the focused child control does.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) => FileDrop.ShowEffect(e));
        // handledEventsToo makes OnDrop run even when a child has already handled the drop; in
        // that case the window is only activated.
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble, handledEventsToo: true);
        Closing += OnClosing;

        // When the window opens, online state is refreshed and the chosen recording is loaded,
        // both through Run so that failures are reported.
        Opened += (_, _) => Run(_editor.RefreshOnlineAsync);
        Opened += (_, _) => LoadChosenRecording();
        // Targets are refreshed on every activation, so changes made while another window had
        // focus are picked up.
        Activated += (_, _) => _editor.RefreshTargets();
    }

    /// <summary>Design-time only.</summary>
    public SoundEditorWindow() : this(new SoundEditorViewModel(new DesignToolHost())) { }

    public void LoadChosenRecording() => Run(_editor.LoadChosenRecordingAsync);

    private void Import_Click(object? sender, RoutedEventArgs e) => Run(async () =>
    {
        // The final true allows several files to be picked; a null result means the dialog was
        // cancelled, and nothing is imported.
        var files = await FileDialogService.OpenFileAsync("Import Sounds", "Audio Files", AudioImporter.SupportedPatterns, true);
        if (files != null)
        {
            await _editor.ImportFilesAsync(files);
        }
    });

    private void LoadFromTarget_Click(object? sender, RoutedEventArgs e) => Run(_editor.LoadFromTargetAsync);

    private void ReopenProject_Click(object? sender, RoutedEventArgs e) => Run(_editor.ReopenProjectAsync);

    private void Generate_Click(object? sender, RoutedEventArgs e)
    {
        // A second click brings the existing window forward instead of opening another one.
        if (_generateWindow != null)
        {
            _generateWindow.Activate();
            return;
        }

        _generateWindow = new GenerateSoundWindow(new GenerateSoundViewModel(_editor));
        _generateWindow.Closed += (_, _) => _generateWindow = null;
        _generateWindow.Show(this);
    }

    private void Record_Click(object? sender, RoutedEventArgs e)
    {
        if (_recordWindow != null)
        {
            _recordWindow.Activate();
            return;
        }

        _recordWindow = new RecordSoundWindow(new RecordSoundViewModel(_editor));
        _recordWindow.Closed += (_, _) => _recordWindow = null;
        _recordWindow.Show(this);
    }

    private void Play_Click(object? sender, RoutedEventArgs e) => Run(_editor.TogglePlayAsync);

    private void Cut_Click(object? sender, RoutedEventArgs e) => _editor.CutAtPlayhead();

    private void Duplicate_Click(object? sender, RoutedEventArgs e) => _editor.DuplicateSelected();

    private void Delete_Click(object? sender, RoutedEventArgs e) => _editor.DeleteSelected();

    private void Undo_Click(object? sender, RoutedEventArgs e) => _editor.Undo();

    private void Redo_Click(object? sender, RoutedEventArgs e) => _editor.Redo();

    private void ZoomIn_Click(object? sender, RoutedEventArgs e) => _editor.ZoomIn();

    private void ZoomOut_Click(object? sender, RoutedEventArgs e) => _editor.ZoomOut();

    private void ZoomFit_Click(object? sender, RoutedEventArgs e) => _editor.ZoomToFit();

    private void Clear_Click(object? sender, RoutedEventArgs e) => Run(_editor.ClearAsync);

    private void AddTrack_Click(object? sender, RoutedEventArgs e) => _editor.AddTrack();

    private void RemoveTrack_Click(object? sender, RoutedEventArgs e)
    {
        // The remove button sits inside a track row template, so its DataContext is that row's
        // view model.
        if ((sender as Control)?.DataContext is TrackRowViewModel track)
        {
            track.Remove();
        }
    }

    private void TrackRow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if ((sender as Control)?.DataContext is TrackRowViewModel track)
        {
            track.Select();
        }
    }

    private void ResetEffects_Click(object? sender, RoutedEventArgs e) => _editor.Inspector.ResetEffects();

    private void Apply_Click(object? sender, RoutedEventArgs e) => Run(_editor.ApplyToTargetAsync);

    private void ExportMp3_Click(object? sender, RoutedEventArgs e) => Run(_editor.ExportMp3Async);

    private void ExportWav_Click(object? sender, RoutedEventArgs e) => Run(_editor.ExportWavAsync);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox stay with it, and while the editor is busy every shortcut is
        // ignored.
        if (e.Source is TextBox || _editor.IsBusy)
        {
            return;
        }

        // Both Control and Meta count as the command modifier, so the shortcuts match Ctrl on
        // Windows and Linux and Cmd on macOS.
        var command = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        switch (e.Key)
        {
            case Key.Space when !command:
                Run(_editor.TogglePlayAsync);
                break;
            case Key.Delete or Key.Back when !command:
                _editor.DeleteSelected();
                break;
            case Key.C when !command:
                _editor.CutAtPlayhead();
                break;
            case Key.D when command:
                _editor.DuplicateSelected();
                break;
            // This case must come before plain command+Z, because that case would also match
            // Shift+command+Z and undo instead of redo.
            case Key.Z when command && shift:
                _editor.Redo();
                break;
            case Key.Z when command:
                _editor.Undo();
                break;
            case Key.Y when command:
                _editor.Redo();
                break;
            // Home stops playback, then moves both the playhead and the view back to zero seconds.
            case Key.Home:
                _editor.Stop();
                _editor.Playhead = 0;
                _editor.ScrollSeconds = 0;
                break;
            // Escape stops playback first and clears the clip selection only when nothing is
            // playing.
            case Key.Escape:
                if (_editor.IsPlaying)
                {
                    _editor.Stop();
                }
                else
                {
                    _editor.SelectedClipId = null;
                }

                break;
            default:
                // Unmatched keys return without setting Handled, so they continue on to other
                // controls.
                return;
        }

        e.Handled = true;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // The Space release is also marked handled outside text boxes, so controls do not react to
        // a key that already toggled playback.
        if (e.Key == Key.Space && e.Source is not TextBox)
        {
            e.Handled = true;
        }
    }

    /// <summary>A file dragged onto the window is imported as a new clip; a drop that was already
    /// handled is ignored here.</summary>
    private void OnDrop(object? sender, DragEventArgs e)
    {
        Activate();
        if (!e.Handled)
        {
            var paths = FileDrop.LocalPaths(e);
            if (paths.Count > 0)
            {
                Run(() => _editor.ImportFilesAsync(paths));
            }
        }
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // The prompt is skipped after confirmation, when there is no unsent work, or on
        // application shutdown; every path that lets the window close disposes the view model.
        if (_closeConfirmed || !_editor.HasUnsentWork || e.CloseReason == WindowCloseReason.ApplicationShutdown)
        {
            _editor.Dispose();
            return;
        }

        // Cancel is set before the await because the close decision is read as soon as this
        // handler yields; a confirmed Close then re-enters with _closeConfirmed set.
        e.Cancel = true;
        var close = await ConfirmDialog.AskAsync(this, "Close the Sound Editor?",
            "This sound hasn't been applied to a recording or exported, and will be lost.",
            "Close", "Keep Editing");
        if (close)
        {
            _closeConfirmed = true;
            Close();
        }
    }

    private async void Run(Func<System.Threading.Tasks.Task> action)
    {
        // The method is async void, so any exception from the action is caught here, logged, and
        // shown to the user with its message rather than left to escape to the dispatcher.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Sound Editor action failed");
            await ConfirmDialog.TellAsync(this, "Something went wrong", ex.Message);
        }
    }
}
