using Avalonia.Controls;

namespace NortaRio.Services;

/// <summary>
/// Provides static methods for showing Avalonia dialogs centered on the main window.
/// </summary>
public static class DialogService
{
    /// <summary>
    /// Stays null until Initialize; every dialog call throws before then.
    /// </summary>
    private static Window? _mainWindow;

    /// <summary>
    /// Initializes the dialog service with the main application window.
    /// This must be called once during application startup.
    /// </summary>
    /// <param name="mainWindow">The main application window that dialogs will be centered on.</param>
    public static void Initialize(Window mainWindow)
    {
        _mainWindow = mainWindow;
    }

    /// <summary>
    /// Shows a modal dialog centered on the main window and returns the dialog result.
    /// </summary>
    /// <typeparam name="TResult">The type of result returned by the dialog.</typeparam>
    /// <param name="dialog">The dialog window to display.</param>
    /// <returns>A task representing the async operation, containing the dialog result.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the service hasn't been initialized.</exception>
    public static async Task<TResult?> ShowDialogAsync<TResult>(Window dialog)
    {
        // Checked before the dialog is shown, so an uninitialized call never opens a window.
        if (_mainWindow == null)
            throw new InvalidOperationException("DialogService not initialized. Call DialogService.Initialize() first.");

        return await dialog.ShowDialog<TResult?>(_mainWindow);
    }

    /// <summary>
    /// Shows a modal dialog centered on the main window and returns whether the dialog was accepted.
    /// </summary>
    /// <param name="dialog">The dialog window to display.</param>
    /// <returns>A task representing the async operation, containing true if the dialog returned a result, false otherwise.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the service hasn't been initialized.</exception>
    public static async Task<bool> ShowDialogAsync(Window dialog)
    {
        // A dialog closed without a result yields default(bool), so it reads as not accepted.
        return await ShowDialogAsync<bool>(dialog);
    }

    /// <summary>
    /// Shows a modal dialog centered on the main window without expecting a result.
    /// </summary>
    /// <param name="dialog">The dialog window to display.</param>
    /// <returns>A task that completes when the dialog is closed.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the service hasn't been initialized.</exception>
    public static async Task ShowAsync(Window dialog)
    {
        // The result is discarded; only closing the dialog is awaited.
        await ShowDialogAsync<object>(dialog);
    }
}
