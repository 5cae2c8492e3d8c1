/*
 * Sets up the window in its constructor: it accepts dragged files and loads the first dropped
 * local file into the view model, hooks zoom-to-fit requests from the view model, refreshes editor
 * targets when canvas items change, and disposes the editor on close.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NortaRio.Logging;
using NortaRio.Tools.DmxCreator.Editing;

namespace NortaRio.Tools.DmxCreator;

public partial class DmxCreatorWindow : Window
{
    public DmxCreatorWindow()
    {
        InitializeComponent();
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (e.Data.Contains(DataFormats.Files))
                e.DragEffects = DragDropEffects.Move;
        });

        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            try
            {
                if (!e.Data.Contains(DataFormats.Files))
                    return;

                if (e.Data.TryGetFiles()?[0] is not IStorageFile file)
                    return;

                var path = file.TryGetLocalPath();
                // A storage item with no local path gives null or empty here, so the drop is
                // ignored.
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    await ((DmxCreatorViewModel)DataContext!).LoadAsync(path);
            }
            catch (Exception ex)
            {
                // The handler runs as async void, so failures while loading are logged here
                // instead of escaping to the dispatcher.
                Log.Error(ex);
            }
        });

        // This subscribes to a DataContext set at construction and to any assigned later.
        DataContextChanged += (_, _) => SubscribeZoomToFit();
        SubscribeZoomToFit();

        _editor.Canvas.ItemsChanged += (_, _) => _editor.RefreshTargets();

        Closing += (_, _) => _editor.Dispose();
    }

    private void SubscribeZoomToFit()
    {
        if (DataContext is DmxCreatorViewModel vm)
        {
            // Posting at Loaded priority runs ZoomToFit in a later dispatcher pass rather than
            // inside the event.
            vm.RequestZoomToFit += (_, _) =>
                Dispatcher.UIThread.Post(vm.ZoomToFit, DispatcherPriority.Loaded);
        }
    }
}
