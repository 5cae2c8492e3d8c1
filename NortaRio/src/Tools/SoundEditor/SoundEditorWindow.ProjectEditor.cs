/*
 * Window code-behind for the sound editor that turns keyboard shortcuts, file drops and menu
 * clicks into calls on the SoundEditorViewModel created in the constructor. Every handler first
 * checks that DataContext is still that view model and does nothing otherwise. Pickers come from
 * the window's TopLevel storage provider, and only local file paths are passed on. Ctrl+Shift+S,
 * Export Project with no saved path, and Export Project As all share SaveProjectAsync. The view
 * model is disposed when the window closes.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NortaRio.Tools.Common;
using NortaRio.Tools.Common.Controls;
using NortaRio.Tools.Common.Drop;
using NortaRio.Tools.SaveFiles.Readers;
using NortaRio.Tools.SoundEditor.Timeline;

namespace NortaRio.Tools.SoundEditor;

public partial class SoundEditorWindow : Window
{
    public SoundEditorWindow()
    {
        InitializeComponent();
        // The callback given here only calls ShowEffect; importing the dropped files happens in
        // Window_Drop.
        FileDrop.Enable(this, (_, e) => FileDrop.ShowEffect(e));
        DataContext = new SoundEditorViewModel();
        // Disposing on Closed ties the view model's lifetime to this window.
        Closed += (_, _) =>
        {
            if (DataContext is SoundEditorViewModel viewModel)
            {
                viewModel.Dispose();
            }
        };
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a text box stay with it, so Space, arrows, Delete/Backspace and the Ctrl
        // shortcuts edit text rather than the timeline.
        if (e.Source is TextBox)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Space:
                TogglePlayback();
                e.Handled = true;
                break;
            case Key.Right:
                // Shift gives the finer step: Shift+Right skips 5 instead of 30, and Left mirrors
                // both values as negatives.
                Skip(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 5 : 30);
                e.Handled = true;
                break;
            case Key.Left:
                Skip(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -5 : -30);
                e.Handled = true;
                break;
            case Key.Delete:
            case Key.Back:
                if (DataContext is SoundEditorViewModel del)
                {
                    del.RemoveSelectedClip();
                    e.Handled = true;
                }
                break;
            case Key.Z when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                if (DataContext is SoundEditorViewModel undo)
                {
                    // Ctrl+Shift+Z redoes and Ctrl+Z undoes.
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                    {
                        undo.Redo();
                    }
                    else
                    {
                        undo.Undo();
                    }

                    e.Handled = true;
                }
                break;
            case Key.A when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                if (DataContext is SoundEditorViewModel selectAll)
                {
                    selectAll.SelectAllClips();
                    e.Handled = true;
                }
                break;
            case Key.N when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                if (DataContext is SoundEditorViewModel newProject)
                {
                    newProject.NewProject();
                    e.Handled = true;
                }
                break;
            case Key.O when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                // The menu handler is async void, so it returns before the picker closes and the
                // key is marked handled at once.
                Menu_Open_Click(sender, e);
                e.Handled = true;
                break;
            case Key.S when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                if (DataContext is SoundEditorViewModel saveProject)
                {
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                    {
                        // Ctrl+Shift+S always asks for a new path, and its task is discarded so
                        // the key handler does not wait. Plain Ctrl+S saves to the current
                        // ProjectPath.
                        _ = SaveProjectAsync(saveProject);
                    }
                    else
                    {
                        saveProject.SaveProject();
                    }

                    e.Handled = true;
                }
                break;
            case Key.I when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                Menu_ImportAudio_Click(sender, e);
                e.Handled = true;
                break;
            case Key.E when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                Menu_ExportAudio_Click(sender, e);
                e.Handled = true;
                break;
        }
    }

    private void Window_DragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when the drag carries files, and None is offered otherwise.
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object? sender, DragEventArgs e)
    {
        if (DataContext is not SoundEditorViewModel viewModel)
        {
            return;
        }

        var files = e.Data.GetFiles();
        // A drag without files yields null here, and nothing is imported.
        if (files == null)
        {
            return;
        }

        var paths = await files.ToFileSystemPathsAsync();
        // ImportFiles returns a count, but e.Handled ends up true whether or not any file was
        // imported.
        var handled = viewModel.ImportFiles(paths, true);
        e.Handled = handled > 0 || true;
    }

    private void Menu_New_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoundEditorViewModel viewModel)
        {
            viewModel.NewProject();
        }
    }

    private async void Menu_Open_Click(object? sender, RoutedEventArgs e)
    {
        // Both the view model and a storage provider are required, and without either nothing
        // happens.
        if (DataContext is not SoundEditorViewModel viewModel || TopLevel.GetTopLevel(this) is not { StorageProvider: { } storageProvider })
        {
            return;
        }

        var file = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Sound Editor Project",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("AbyssSound Project")
                {
                    Patterns = ["*.aslproj"],
                    MimeTypes = ["application/json"],
                },
                FilePickerFileTypes.All,
            ],
        });

        // A cancelled picker returns an empty list, and an item with no local path returns null.
        // Either way nothing is opened. OpenProject takes no argument, so the chosen path reaches
        // it through ProjectPath, which is assigned first.
        var selected = file.Count > 0 ? file[0].TryGetLocalPath() : null;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            viewModel.ProjectPath = selected;
            viewModel.OpenProject();
        }
    }

    private async void Menu_ImportAudio_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SoundEditorViewModel viewModel || TopLevel.GetTopLevel(this) is not { StorageProvider: { } storageProvider })
        {
            return;
        }

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Audio Files",
            AllowMultiple = true,
            FileTypeFilter = [SaveFileSourceTools.AudioFilePickerType("Audio"), FilePickerFileTypes.All],
        });

        // Items without a local path are skipped. If the picker is cancelled, an empty list is
        // still passed to ImportFiles.
        var paths = new System.Collections.Generic.List<string>();
        foreach (var file in files)
        {
            var path = file.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
            {
                paths.Add(path);
            }
        }

        viewModel.ImportFiles(paths, true);
    }

    private async void Menu_ImportFromAsset_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SoundEditorViewModel viewModel)
        {
            return;
        }

        // The browser is given the project sample rate.
        var dialog = new AudioImportBrowserWindow(viewModel.ProjectSampleRate);
        var dialogOwner = this;
        // Short-circuiting means ImportClips runs only when the dialog returned true, and imported
        // is true only if at least one clip was added.
        var imported = await dialog.ShowDialog<bool?>(dialogOwner) == true && viewModel.ImportClips(dialog.Results, true) > 0;
        if (imported)
        {
            // After a successful import, the window is shown again if it is hidden while another
            // non-modal editor window is visible, and then it is brought to the front.
            if (HasVisibleNonModalEditorWindow() && !IsVisible)
            {
                Show();
            }

            Activate();
        }
        // The dialog is closed explicitly once ShowDialog has completed, whatever the result.
        dialog.Close();
    }

    private async void Menu_ExportAudio_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SoundEditorViewModel viewModel || TopLevel.GetTopLevel(this) is not { StorageProvider: { } storageProvider })
        {
            return;
        }

        // The suggested name swaps the project extension for .wav, so "Intro.aslproj" becomes
        // "Intro.wav" and a name with no extension gets ".wav" appended.
        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Project Audio",
            SuggestedFileName = Path.ChangeExtension(viewModel.SuggestedProjectFileName, ".wav"),
            DefaultExtension = "wav",
            FileTypeChoices = [WavFileType],
        });

        // Cancelling the picker gives a null file, so the null-conditional leaves path null and no
        // export runs.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.ExportAudio(path);
        }
    }

    private async void Menu_ExportProject_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SoundEditorViewModel viewModel)
        {
            return;
        }

        // With no saved path this falls back to the Save As picker, and otherwise it saves in
        // place.
        if (string.IsNullOrWhiteSpace(viewModel.ProjectPath))
        {
            await SaveProjectAsync(viewModel);
            return;
        }

        viewModel.SaveProject();
    }

    private async void Menu_ExportProjectAs_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoundEditorViewModel viewModel)
        {
            await SaveProjectAsync(viewModel);
        }
    }

    private void Menu_Import_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoundEditorViewModel viewModel)
        {
            viewModel.Import(true);
        }
    }

    private void Menu_Settings_Click(object? sender, RoutedEventArgs e)
    {
        // A failure while constructing or showing the settings window is logged instead of
        // escaping the click handler. The ShowDialog task is discarded, so the handler returns
        // immediately.
        try
        {
            var window = new SoundEditorSettingsWindow(this);
            _ = window.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // TryGet returns null when error logging is not enabled for this area, and the
            // null-conditional then skips the call.
            Logger.TryGet(LogEventLevel.Error, LogArea.Control)
                ?.Log(this, "Failed to open sound editor settings: {Error}", ex);
        }
    }

    private void Menu_Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Menu_Undo_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoundEditorViewModel viewModel)
        {
            viewModel.Undo();
        }
    }

    private void Menu_Redo_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoundEditorViewModel viewModel)
        {
            viewModel.Redo();
        }
    }

    private void Menu_SelectAll_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoundEditorViewModel viewModel)
        {
            viewModel.SelectAllClips();
        }
    }

    private void Menu_MuteAll_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoundEditorViewModel viewModel)
        {
            viewModel.MuteAllTracks();
        }
    }

    private void Menu_SoloAll_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoundEditorViewModel viewModel)
        {
            viewModel.SoloAllTracks();
        }
    }

    /// <summary>
    /// This is the shared Save As flow. It prompts for an .aslproj path seeded with the suggested
    /// project name.
    /// </summary>
    private async System.Threading.Tasks.Task SaveProjectAsync(SoundEditorViewModel viewModel)
    {
        if (TopLevel.GetTopLevel(this) is not { StorageProvider: { } storageProvider })
        {
            return;
        }

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Sound Editor Project",
            SuggestedFileName = viewModel.SuggestedProjectFileName,
            DefaultExtension = "aslproj",
            FileTypeChoices = [ProjectFileType],
        });

        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            // ProjectPath changes only when a path was chosen, so cancelling keeps the old path
            // and skips saving.
            viewModel.ProjectPath = path;
            viewModel.SaveProject();
        }
    }
}
