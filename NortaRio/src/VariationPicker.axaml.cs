/*
 * Passes button clicks and refresh requests from this control to the VariationPickerViewModel set
 * as its DataContext, which does all the work. Refresh runs when shared timeline state reports a
 * new selected recording or variation, and when the DataContext changes. Every handler does
 * nothing while the DataContext is not that view model.
 */
using NortaRio.ViewModels.Controls;
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Models;

namespace NortaRio;

/// <summary>
/// The combo box for the variation the controller plays next, and the buttons that add, arrange or delete variations.
/// </summary>
public partial class VariationPicker : UserControl
{
    /// <summary>
    /// Null when the DataContext is unset or of another type, which is why each handler checks it
    /// first.
    /// </summary>
    private VariationPickerViewModel ViewModel => DataContext as VariationPickerViewModel;

    public VariationPicker()
    {
        InitializeComponent();
        SharedTimelineState.SelectedRecordingChanged += (_, _) => Refresh();
        SharedTimelineState.SelectedVariationChanged += (_, _) => Refresh();
        DataContextChanged += (_, _) => Refresh();
    }

    /// <summary>
    /// Settles the list to show what should be there.
    /// </summary>
    public void Refresh()
    {
        ViewModel?.Refresh();
    }

    private void AddBlank_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.AddBlank();
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.DuplicateSelected();
    }

    /// <summary>
    /// The handler is async void so it fits the click event's signature while still awaiting the
    /// view model.
    /// </summary>
    private async void AddFromSounds_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            await ViewModel.AddFromAudioFilesAsync();
        }
    }

    private void MoveEarlier_Click(object sender, RoutedEventArgs e)
    {
        // Passes an offset of -1, while MoveLater_Click passes 1.
        ViewModel?.MoveSelected(-1);
    }

    private void MoveLater_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.MoveSelected(1);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            await ViewModel.DeleteSelectedAsync();
        }
    }
}
