/*
 * A modal window that edits a CustomFixtureModel and returns the resulting FixtureProfile, or null
 * when cancelled or dismissed with Escape. The model is both the binding context and the target of
 * the button handlers, which add and remove channel rows and, on save, close only once Build
 * yields a profile.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using NortaRio.Tools.Dmx.Fixtures;

namespace NortaRio.Tools.DmxCreator.Dialogs;

/// <summary>
/// Lets the user build a fixture profile from its channel list.
/// </summary>
public partial class CustomFixtureDialog : Window
{
    private readonly CustomFixtureModel _model;

    public CustomFixtureDialog(CustomFixtureModel model)
    {
        _model = model;
        DataContext = model;
        InitializeComponent();

        // Focus is set after the window opens, so typing starts in the name field.
        Opened += (_, _) => NameBox.Focus();
    }

    public CustomFixtureDialog()
        : this(new CustomFixtureModel(null))
    {
    }

    /// <summary>
    /// Opens the dialog, filled in from an existing fixture when one is given.
    /// </summary>
    public static Task<FixtureProfile?> ShowAsync(Window? owner, FixtureProfile? existing)
    {
        return new CustomFixtureDialog(new CustomFixtureModel(existing)).ShowDialog<FixtureProfile?>(owner);
    }

    private void AddChannel_Click(object? sender, RoutedEventArgs e)
    {
        _model.AddChannel();
    }

    private void RemoveChannel_Click(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked control's DataContext, so a click outside a
        // CustomChannelRow template removes nothing.
        if (sender is Control { DataContext: CustomChannelRow row })
            _model.RemoveChannel(row);
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        var profile = _model.Build();
        // A null from Build leaves the dialog open for further editing.
        if (profile != null)
            Close(profile);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(null);
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }
}
