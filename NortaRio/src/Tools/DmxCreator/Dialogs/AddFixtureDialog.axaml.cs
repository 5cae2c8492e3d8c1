using System.Collections.Generic;
using System.Threading.Tasks;
using NortaRio.Logging;
using NortaRio.Services;
using NortaRio.Tools.Common;
using NortaRio.Tools.Dmx.Fixtures;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace NortaRio.Tools.DmxCreator.Dialogs;

/// <summary>
/// Picking a fixture to add, by typing part of its name. Fixtures of your own can also be
/// built, edited, shared and imported here.
/// </summary>
public partial class AddFixtureDialog : Window
{
    private readonly AddFixtureModel _model;

    public AddFixtureDialog(AddFixtureModel model)
    {
        _model = model;
        DataContext = model;
        InitializeComponent();

        // Focus is set once the window has opened, because a control can't take focus before it is
        // shown.
        Opened += (_, _) => SearchBox.Focus();

        //dragging a fixture file onto the picker adds it to the library
        DragDrop.SetAllowDrop(this, true);
        // Static lambda: the drag-over effect depends only on the event, not on this dialog.
        AddHandler(DragDrop.DragOverEvent, static (_, e) => FileDrop.ShowEffect(e));
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    /// <summary>Designer only.</summary>
    public AddFixtureDialog() : this(new AddFixtureModel(new FixtureLibrary(null), null)) { }

    /// <summary>Opens the picker. Returns what to add, or null if cancelled.</summary>
    public static Task<AddFixtureRequest?> ShowAsync(Window owner, DmxCreatorViewModel editor)
    {
        var dialog = new AddFixtureDialog(new AddFixtureModel(editor.Library, editor));
        return dialog.ShowDialog<AddFixtureRequest?>(owner);
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        // A null request leaves the dialog open. A double tap on the list comes through here as
        // well, so it only adds when a request can be built.
        var request = _model.BuildRequest();
        if (request is not null) Close(request);
    }

    private void Profiles_DoubleTapped(object? sender, TappedEventArgs e) => Add_Click(sender, e);

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);

    private void NextFree_Click(object? sender, RoutedEventArgs e) => _model.UseNextFreeAddress();

    /// <summary>
    /// Builds a fixture from its manual's channel list and saves it, so it's kept for next time.
    /// </summary>
    private async void BuildCustom_Click(object? sender, RoutedEventArgs e)
    {
        var profile = await CustomFixtureDialog.ShowAsync(this, null);
        if (profile is not null) _model.SaveCustom(profile);
    }

    private async void EditCustom_Click(object? sender, RoutedEventArgs e)
    {
        // Edit, Export and Delete all run only for custom profiles. Library fixtures fall through
        // even if the buttons could somehow be reached.
        if (_model.SelectedProfile is not { IsCustom: true } profile) return;

        var edited = await CustomFixtureDialog.ShowAsync(this, profile);
        if (edited is not null) _model.SaveCustom(edited);
    }

    private async void DeleteCustom_Click(object? sender, RoutedEventArgs e)
    {
        if (_model.SelectedProfile is not { IsCustom: true } profile) return;

        var confirmed = await ConfirmDialog.AskAsync(this,
            $"Delete {profile.Name}?",
            "It's removed from your fixtures. Any already added to a program stay as they are.",
            "Delete", "Cancel");
        // Only the library entry is deleted. Fixtures already placed in a program are left as they
        // are.
        if (confirmed) _model.DeleteCustom(profile);
    }

    /// <summary>
    /// Saves a fixture as its own file to share, which others add with the Import button.
    /// It also stays saved here.
    /// </summary>
    private async void ExportCustom_Click(object? sender, RoutedEventArgs e)
    {
        if (_model.SelectedProfile is not { IsCustom: true } profile) return;

        var path = await FileDialogService.SaveFileAsync(
            "Export Fixture", FixtureFile.SuggestedFileName(profile), "Fixture File", FixtureFile.Patterns);
        if (path is null) return;

        try
        {
            await System.IO.File.WriteAllTextAsync(path, FixtureFile.Write(profile));
            // The exported fixture is not removed from the library. It stays saved here as well.
            _model.Notice = $"Saved {System.IO.Path.GetFileName(path)}. Anyone can add it with Import... here.";
        }
        catch (System.Exception ex)
        {
            LoggingService.GetLogger().Warning(ex, "Couldn't export fixture to {Path}", path);
            await ConfirmDialog.TellAsync(this, "Couldn't save the fixture", ex.Message);
        }
    }

    /// <summary>
    /// Adds fixtures someone else made, from their files. Several can be picked at once,
    /// and each one that's already here as a fixture of your own is asked about first.
    /// </summary>
    private async void Import_Click(object? sender, RoutedEventArgs e)
    {
        if (await FileDialogService.OpenFileAsync("Import Fixtures", "Fixture Files", FixtureFile.Patterns, true) is not { Count: > 0 } paths) return;

        await ImportAsync(paths);
    }

    /// <summary>Fixture files dropped onto the picker.</summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        var paths = FileDrop.LocalPaths(e);
        if (paths.Count > 0) await ImportAsync(paths);
    }

    /// <summary>
    /// Files are read one at a time, so one bad file only adds a line to the problem list while the
    /// rest still import. Every duplicate prompt is awaited before the next profile is taken.
    /// </summary>
    private async System.Threading.Tasks.Task ImportAsync(IReadOnlyList<string> paths)
    {
        var imported = new List<FixtureProfile>();
        var problems = new List<string>();

        foreach (var path in paths)
        {
            var file = System.IO.Path.GetFileName(path);

            IReadOnlyList<FixtureProfile> read;
            try
            {
                // A file can hold several fixtures, and each one is checked against the library on
                // its own.
                read = FixtureFile.Read(await System.IO.File.ReadAllTextAsync(path));
            }
            catch (FixtureFileException ex)
            {
                problems.Add($"{file}: {ex.Message}");
                continue;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                problems.Add($"{file}: it couldn't be opened. {ex.Message}");
                continue;
            }

            foreach (var profile in read)
            {
                // A profile with no match is imported with replace set to true, since there is
                // nothing to overwrite.
                var replace = true;

                //already a fixture of your own: ask whether to keep both rather than always overwriting
                if (_model.Library.FindExisting(profile) is { } existing)
                {
                    replace = await ConfirmDialog.AskAsync(this,
                        $"You already have {existing.Name}",
                        $"Replace yours with the one from {file}, or keep both?",
                        "Replace", "Keep Both");
                }

                imported.Add(_model.Library.ImportCustom(profile, replace));
            }
        }

        // Shown only after the whole batch, so the list refreshes once rather than once per file.
        if (imported.Count > 0) _model.ShowImported(imported);

        if (problems.Count > 0)
            await ConfirmDialog.TellAsync(this,
                imported.Count > 0 ? "Some fixtures couldn't be imported" : "Couldn't import the fixture",
                string.Join("\n\n", problems));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        //escape cancels
        if (e.Key == Key.Escape)
        {
            Close(null);
            e.Handled = true;
        }
        // The base handler still runs after Escape, because Handled is only set and the call isn't
        // skipped.
        base.OnKeyDown(e);
    }
}
