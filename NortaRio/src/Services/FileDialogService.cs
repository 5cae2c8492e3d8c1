using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using NortaRio.Logging;

namespace NortaRio.Services;

/// <summary>
/// Provides static methods for showing file dialogs in Avalonia applications.
/// </summary>
public static class FileDialogService
{
    /// <summary>
    /// Gets the focused window.
    /// </summary>
    /// <returns>The focused window or null.</returns>
    private static Window? GetActiveWindow()
    {
        // Traditional Desktop app approach
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var windows = desktop.Windows;
            // Falls back to any open window, then the main window, so a dialog can still open when
            // nothing has focus.
            return windows.FirstOrDefault(w => w.IsActive) ?? windows.FirstOrDefault() ?? desktop.MainWindow;
        }
        
        // Outside a classic desktop lifetime there is no window, and every picker returns its
        // cancel value.
        return null;
    }

    /// <summary>
    /// Shows a save file dialog with the specified options.
    /// </summary>
    /// <param name="title">The dialog title.</param>
    /// <param name="defaultFileName">The default file name.</param>
    /// <param name="fileTypeDescription">The file type description.</param>
    /// <param name="patterns">The file patterns to filter by.</param>
    /// <returns>The selected file path, or null if cancelled.</returns>
    public static async Task<string?> SaveFileAsync(string title, string defaultFileName, 
        string fileTypeDescription, string[] patterns)
    {
        var window = GetActiveWindow();
        if (window == null)
        {
            // Log or print a message for debugging
            System.Console.WriteLine("No window available for dialog");
            return null;
        }
        
        try
        {
            // Unlike the other pickers this one isn't wrapped in the UI dispatcher, so it relies
            // on being called from the UI thread.
            return await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = defaultFileName,
                FileTypeChoices =
                [
                    new FilePickerFileType(fileTypeDescription)
                    {
                        Patterns = patterns
                    }
                ],
                // Ensure overwrite prompt works
                ShowOverwritePrompt = true
            }) is { } file ? file.Path.LocalPath : null;
        }
        catch (System.Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Error in SaveFileAsync");
            System.Console.WriteLine($"Error in SaveFileAsync: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shows an open file dialog with the specified options.
    /// </summary>
    /// <param name="title">The dialog title.</param>
    /// <param name="fileTypeDescription">The file type description.</param>
    /// <param name="patterns">The file patterns to filter by.</param>
    /// <param name="multiple">Whether to allow multiple file selection.</param>
    /// <returns>List of selected file paths, or null if cancelled.</returns>
    public static async Task<List<string>?> OpenFileAsync(string title, 
        string fileTypeDescription, string[] patterns, bool multiple = false)
    {
        var result = new List<string>();

        var window = GetActiveWindow();
        if (window == null) 
        {
            // No window gives null here, while a picker failure below gives an empty list, so
            // callers see the two differently.
            return null;
        }
        
        try
        {
            // The picker is opened on the UI thread
            var storageResult = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = title,
                    AllowMultiple = multiple,
                    FileTypeFilter =
                    [
                        new FilePickerFileType(fileTypeDescription)
                        {
                            Patterns = patterns
                        }
                    ]
                });
                
                // A cancelled picker gives an empty list here, not null.
                return files.Select(f => f.Path.LocalPath).ToList();
            });
            
            return storageResult;
        }
        catch (System.Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Error in OpenFileAsync");
            System.Console.WriteLine($"Error in OpenFileAsync: {ex.Message}");
            return result; // Return empty list to prevent null reference exceptions
        }
    }

    /// <summary>
    /// Shows a folder picker dialog.
    /// </summary>
    /// <param name="title">The dialog title.</param>
    /// <returns>The selected folder path, or null if cancelled.</returns>
    public static async Task<string?> OpenFolderAsync(string title)
    {
        var window = GetActiveWindow();
        if (window == null) 
        {
            return null;
        }
        
        try
        {
            var files = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                return await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = title,
                    AllowMultiple = false
                });
            });
            
            // Translate Uri to local system path.
            // First try with IStorageItem.Path.LocalPath, and fall back to unescaping the URI.
            if (files.Count > 0)
            {
                try
                {
                    return files[0].Path.LocalPath;
                }
                catch
                {
                    // Used when the path has no local form; the result is the unescaped URI text,
                    // not a filesystem path.
                    return Uri.UnescapeDataString(files[0].Path.ToString());
                }
            }
            return null;
        }
        catch (System.Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Error in OpenFolderAsync");
            System.Console.WriteLine($"Error in OpenFolderAsync: {ex.Message}");
            return null;
        }
    }
}
