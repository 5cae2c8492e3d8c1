/*
 * Shows a reference window of keyboard and mouse shortcuts, grouped by editor area, with a link to
 * an online tutorial. The constructor fills the read-only Groups list, with the platform's
 * modifier name in the shortcut labels, before loading the markup that shows it. The window has
 * its own title bar: dragging it with the left button moves the window, and the close button or
 * Escape dismisses it. Opening the tutorial passes the configured URL to the platform launcher and
 * logs any failure instead of letting it escape.
 */
using System;
using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using NortaRio.Logging;
using NortaRio.Resources;

namespace NortaRio;

public partial class TutorialDialog : Window
{
    /// <summary>
    /// Computed once per process, so labels read "Cmd + O" on macOS and "Ctrl + O" on other
    /// systems.
    /// </summary>
    private static readonly string Command = OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl";

    /// <summary>
    /// Get-only with no change notification, so it can only be set in the constructor and must be
    /// ready before the markup reads it.
    /// </summary>
    public IReadOnlyList<ShortcutGroup> Groups { get; }

    public string TutorialUrl { get; } = WhiteLabel.TutorialURL;

    /// <summary>
    /// Shown only on macOS to explain the modifier; other platforms get no note.
    /// </summary>
    public string ModifierNote { get; } = OperatingSystem.IsMacOS() ? "Cmd is used for the shortcuts below." : "";

    public TutorialDialog()
    {
        // Filled before InitializeComponent so the list already exists when the loaded markup
        // first reads Groups.
        Groups = new[]
        {
            new ShortcutGroup("Program Controls", new[]
            {
                new Shortcut(Command + " + O", "Open a Project"),
                new Shortcut(Command + " + S", "Save Project"),
                new Shortcut(Command + " + Shift + S", "Save Project as a new file"),
            }),
            new ShortcutGroup("General Timeline Controls", new[]
            {
                new Shortcut("Right Click", "Sets the end of a recording to mouse position"),
                new Shortcut("Left Click", "Toggles the frame where the mouse is"),
                new Shortcut("Left Click + Drag", "Sets a range of frames to the toggled state of the first clicked frame"),
                new Shortcut("Middle Mouse Click", "Moves the green cursor to the mouse click location"),
                new Shortcut("Space", "Play/pause"),
                new Shortcut("R", "Starts/Stops recording"),
                new Shortcut(Command + " + Z", "Undo"),
                new Shortcut(Command + " + Y", "Redo"),
            }),
            new ShortcutGroup("Advanced Timeline Controls", new[]
            {
                new Shortcut("← / → or A / D", "Move to next/previous frame"),
                new Shortcut("↑ / ↓ or W / S", "Digital: moves up/down to another output. Analog: raise/lower value by 1"),
                new Shortcut("Shift", "Digital: toggles the selected frame"),
                new Shortcut("Shift + arrows", "Digital: keep toggling frames as you move"),
                new Shortcut("Shift + ↑ / ↓", "Analog: Raises/lowers value by 10"),
                new Shortcut(Command + " + ← / →", "Move and transfer the state of last frame"),
                new Shortcut("Ctrl + Left Click + Drag", "Highlights an area of the timeline"),
                new Shortcut(Command + " + C / X / V", "Copy, cut or paste the selection"),
                new Shortcut("Esc", "Drop the selection"),
            }),
            new ShortcutGroup("Sound Editor", new[]
            {
                new Shortcut("Space", "Play or pause"),
                new Shortcut("C", "Cut the clip at the playhead"),
                new Shortcut(Command + " + D", "Duplicate the selected clip"),
                new Shortcut("Delete / Backspace", "Delete the selected clip"),
                new Shortcut(Command + " + Z / Y", "Undo or redo"),
                new Shortcut("Home", "Stop and go back to the start"),
                new Shortcut("Esc", "Stop, or drop the selection if already stopped"),
            }),
            new ShortcutGroup("DMX Creator", new[]
            {
                new Shortcut("Space", "Play or pause"),
                new Shortcut("R", "Start or stop recording"),
                new Shortcut("Enter", "Add the built effect to the timeline"),
                new Shortcut("Delete / Backspace", "Clear the selected time"),
                new Shortcut(Command + " + A", "Select everything"),
                new Shortcut(Command + " + Z / Y", "Undo or redo"),
                new Shortcut("Home", "Stop and go back to the start"),
                new Shortcut("Esc", "Stop, then clear the time selection, then the selection"),
            }),
        };

        InitializeComponent();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a move, so right or middle presses on the title bar do
        // nothing here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Hands the drag to the windowing system, which is how this window moves without a
            // native title bar.
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking the key handled and returning keeps the base handler from also processing
            // Escape.
            e.Handled = true;
            return;
        }

        // Every other key keeps the window's normal handling.
        base.OnKeyDown(e);
    }

    /// <summary>
    /// As an async void handler, an exception that escaped here could not be awaited by the caller,
    /// so every failure is caught below.
    /// </summary>
    private async void OpenTutorialSite(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A malformed URL makes the Uri constructor throw inside the try, so it is logged like
            // a launch failure.
            await Launcher.LaunchUriAsync(new Uri(TutorialUrl));
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Couldn't open the tutorial website");
        }
    }
}
