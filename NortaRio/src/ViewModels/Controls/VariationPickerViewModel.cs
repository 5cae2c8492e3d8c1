/*
 * Runs the variation menu and its commands for the recording shown on the shared timeline.
 * `Refresh` picks a target device, which is the selected device if it can hold variations and
 * otherwise the first device that can. It then fills `Options` with the highest variation count
 * found anywhere in the program and recomputes the enable flags. Every command that changes a
 * variation list pushes a `TimelineEdit` to history first, then changes the recording. It then
 * calls `Show`, which stops playback and passes the number to `VariationService`.
 * `OnSelectedIndexChanged` turns combobox picks into `Show` calls, except while `Refresh` is
 * rebuilding the menu.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using NortaRio.Contracts.Devices;
using NortaRio.Contracts.Devices.Recordings;
using NortaRio.Models;
using NortaRio.Resources;
using NortaRio.Services;
using NortaRio.Services.Audio;
using NortaRio.Services.History;
using NortaRio.Utils;
using AvaloniaDialogs.Views;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaRio.ViewModels.Controls;

/// <summary>The combobox entry for one variation.</summary>
public class VariationOption
{
    public string Label { get; init; } = "";

    public int Number { get; init; }
}

/// <summary>
/// The variation picker for the shown recording. Each variation is a full output,
/// DMX and sound set of its main recording.
/// </summary>
public partial class VariationPickerViewModel : ViewModelBase
{
    private readonly MainProgramViewModel _main;

    public ObservableCollection<VariationOption> Options { get; } = [];

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _hasVariations;
    [ObservableProperty] private int _selectedIndex;
    [ObservableProperty] private bool _canChangeSelected;
    [ObservableProperty] private bool _canMoveEarlier;
    [ObservableProperty] private bool _canMoveLater;
    [ObservableProperty] private bool _canAdd;
    [ObservableProperty] private string _addToolTip = "";

    // set while the combobox is being rebuilt, so the rebuild doesn't switch variations
    private bool _refreshing;

    public VariationPickerViewModel(MainProgramViewModel main)
    {
        _main = main;
    }

    private AbyssProgram Program => _main.Program;

    /// <summary>
    /// The device the picker edits: the selected one if it's capable, otherwise
    /// the first device that is.
    /// </summary>
    private IDeviceProgram? TargetDevice
    {
        get
        {
            // A maximum above 1 means the device can hold at least one variation beside its main
            // recording.
            if (_main.SelectedDevice?.DeviceProgramInfo is { } selected && MaxVariations(selected) > 1)
                return selected;
            return Program.Devices.FirstOrDefault(d => MaxVariations(d) > 1);
        }
    }

    /// <summary>
    /// Looks up the shown recording in the hardware's list of available recordings. It falls back
    /// to 1, meaning the main recording only, when nothing is shown or the hardware doesn't list
    /// that recording.
    /// </summary>
    private static int MaxVariations(IDeviceProgram device)
    {
        var shownRecordingId = SharedTimelineState.SelectedRecording?.KnownRecordingId;
        return device.Hardware.AvailableRecordingInfo
            .FirstOrDefault(r => r.KnownRecordingId == shownRecordingId)?.MaxVariations ?? 1;
    }

    private static Recording? MainRecordingOf(IDeviceProgram? device)
    {
        if (device is null) return null;
        // Finds the device's own recording whose known ID matches the shown recording. The result
        // is null when the device has no such recording.
        return device.Recordings.FirstOrDefault(r => r.KnownRecordingId == SharedTimelineState.SelectedRecording?.KnownRecordingId);
    }

    /// <summary>The variation the picker is showing, or null when it's showing the main recording.</summary>
    private Recording? SelectedVariation
    {
        get
        {
            var variation = MainRecordingOf(TargetDevice)?.GetVariation(SharedTimelineState.SelectedVariation);
            // A number that resolves to something other than a variation, such as the main
            // recording, gives null here. That null disables rename, move and delete.
            return variation?.IsVariation == true ? variation : null;
        }
    }

    /// <summary>
    /// Rebuilds the menu from every variation the program has. Each entry is the
    /// variation's name, falling back to its number.
    /// </summary>
    public void Refresh()
    {
        var device = TargetDevice;
        var recording = MainRecordingOf(device);

        IsVisible = FeatureFlags.ShowVariations && device is not null && recording is not null;
        if (!IsVisible) return;

        // While this is set, `OnSelectedIndexChanged` ignores the index writes caused by clearing
        // and refilling `Options`.
        _refreshing = true;

        // The program-wide maximum is used so the menu lists numbers that other devices have, even
        // when the target device has fewer.
        var mostVariations = VariationService.MostVariations(Program);
        Options.Clear();
        for (var i = 0; i < mostVariations; i++)
            Options.Add(new VariationOption { Number = i, Label = LabelFor(i) });

        // Keeps the index inside the menu: a selected variation of 4 with 3 options gives index 2.
        SelectedIndex = Math.Min(SharedTimelineState.SelectedVariation, Options.Count - 1);
        HasVariations = Options.Count > 1;

        _refreshing = false;

        var variation = SelectedVariation;
        CanChangeSelected = variation is not null;
        // With 3 variations, number 1 cannot move earlier and number 3 cannot move later.
        CanMoveEarlier = variation is not null && variation.VariationNumber > 1;
        CanMoveLater = variation is not null && variation.VariationNumber < recording!.Variations.Count;

        // The +1 counts the main recording. With a maximum of 4, two variations give 3 < 4, so
        // adding is allowed; three variations give 4 < 4, so it is not. This matches the limit
        // checked in `AddVariations`.
        CanAdd = recording!.Variations.Count + 1 < MaxVariations(device!);
        AddToolTip = "Add a variation to " + device!.FriendlyName;
    }

    /// <summary>
    /// The name a variation shows in the menu: this device's name for it, otherwise
    /// another device's, otherwise its number.
    /// </summary>
    private string LabelFor(int number)
    {
        var variation = MainRecordingOf(TargetDevice)?.GetVariation(number);
        if (IsNamedVariation(variation)) return variation!.VariationLabel;

        foreach (var device in Program.Devices)
        {
            var other = MainRecordingOf(device)?.GetVariation(number);
            if (IsNamedVariation(other)) return other!.VariationLabel;
        }

        // An unnamed variation falls back to a zero-padded number: 7 becomes "007".
        return number.ToString("000");
    }

    private static bool IsNamedVariation(Recording? recording)
        => recording is not null && recording.IsVariation && !string.IsNullOrWhiteSpace(recording.VariationName);

    /// <summary>Puts a variation's work on the timeline, radar and device lists.</summary>
    private void Show(int number)
    {
        PubSubService.Publish(PubSubService.STOP_PLAYING);
        VariationService.Show(Program, number);
    }

    /// <summary>Steps to the previous or next variation.</summary>
    public void ShowNext(int offset)
    {
        if (!IsVisible || Options.Count == 0) return;
        // Stepping past either end clamps. At 0 with offset -1 the result stays 0, so `Show` isn't
        // called.
        var next = Math.Clamp(SharedTimelineState.SelectedVariation + offset, 0, Options.Count - 1);
        if (next != SharedTimelineState.SelectedVariation)
            Show(next);
    }

    public void RenameSelected(string name)
    {
        var variation = SelectedVariation;
        // Renaming to the same name returns early, so no history entry is created.
        if (variation is null || name == variation.VariationName) return;

        var edit = new TimelineEdit("Rename Variation", TargetDevice!, variation);
        edit.Parts.Add(new VariationListPart(variation));
        TimelineHistory.Push(edit, variation);
        // A null name is stored as an empty string, which `IsNamedVariation` then treats as
        // unnamed.
        variation.VariationName = name ?? "";

        // `Refresh` rebuilds the labels so the menu shows the new name.
        Refresh();
    }

    public void AddBlank()
    {
        var added = AddVariations("Add Variation", 1);
        if (added?.FirstOrDefault() is { } variation)
        {
            FillBlank(variation);
            Show(variation.VariationNumber);
        }
    }

    public void DuplicateSelected()
    {
        // Duplicates the selected variation, or the main recording when the selected number
        // doesn't resolve on the target device.
        var shown = MainRecordingOf(TargetDevice)?.GetVariation(SharedTimelineState.SelectedVariation) ?? MainRecordingOf(TargetDevice);
        if (shown is null) return;

        var added = AddVariations("Duplicate Variation", 1);
        if (added?.FirstOrDefault() is not { } variation) return;

        variation.CopyFrom(shown);
        variation.VariationName = shown.VariationName;
        variation.TrimFramesToLength();

        Show(variation.VariationNumber);
    }

    /// <summary>Adds one variation per sound, in file name order.</summary>
    public async Task AddFromAudioFilesAsync()
    {
        var device = TargetDevice;
        var shown = MainRecordingOf(device)?.GetVariation(SharedTimelineState.SelectedVariation) ?? MainRecordingOf(device);
        if (shown is null || device is null) return;

        // Allows multiple selection and accepts only .mp3 files.
        var files = await FileDialogService.OpenFileAsync("Add Variations from Sounds", "Audio Files", ["*.mp3"], true);
        if (files.Count == 0) return;

        // The 1 counts the main recording: a maximum of 8 with 3 variations leaves room for 4
        // more.
        var spaceLeft = MaxVariations(device) - 1 - shown.MainRecording.Variations.Count;
        if (spaceLeft <= 0)
        {
            WindowUtils.Snackbar.Show($"The {device.Hardware.ProductName} can play up to {MaxVariations(device)} variations of a recording", Snackbar.DURATION_LONG);
            return;
        }
        // Too many files only triggers a warning; the first `spaceLeft` files in name order are
        // still added.
        if (files.Count > spaceLeft)
        {
            WindowUtils.Snackbar.Show($"Only {spaceLeft} more variations fit, so only the first {spaceLeft} sounds were added", Snackbar.DURATION_LONG);
        }

        // The sort ignores case, so "a.mp3" and "B.mp3" keep alphabetical order.
        var picked = files
            .OrderBy(f => System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .Take(spaceLeft)
            .ToList();

        var added = AddVariations("Add Variations from Sounds", picked.Count);
        if (added is null) return;

        WindowUtils.IsLoading = true;
        var fps = device.Hardware.FPS;
        // `i` is declared outside the loop so the `finally` block knows which variations were
        // finished before a read failed.
        var i = 0;
        try
        {
            for (; i < added.Count; i++)
            {
                var variation = added[i];
                var bytes = await System.IO.File.ReadAllBytesAsync(picked[i]);

                variation.CopyFrom(shown);
                variation.AudioData = bytes;
                variation.LocalAudioFilePath = picked[i];
                // The sound project and decoded audio copied from `shown` are cleared here,
                // because they came from `shown`'s sound rather than the new bytes.
                variation.SoundProject = null;
                variation.DecodedAudioData = null;
                variation.VariationName = System.IO.Path.GetFileNameWithoutExtension(picked[i]);

                // The sound's length is capped at the hardware's frame limit. A length of 0 keeps
                // the `FinalFrame` copied from `shown`.
                var audioFrames = Math.Min(AudioDecodingService.GetLengthInFrames(bytes, fps), device.Hardware.MaxFrames);
                if (audioFrames > 0) variation.FinalFrame = audioFrames;

                // Padding and then trimming leaves the frame data matching `FinalFrame`, whether
                // the sound is longer or shorter than the copied recording.
                variation.PadFramesToLength(variation.FinalFrame);
                variation.TrimFramesToLength();
            }
        }
        finally
        {
            // Variations left unfinished by a failed sound still get a blank shape.
            for (var j = i; j < added.Count; j++)
                FillBlank(added[j]);
            WindowUtils.IsLoading = false;
        }

        Show(added[0].VariationNumber);
    }

    /// <summary>Gives a device any of its own variations that are missing, up to the one shown.</summary>
    public void CreateUpToSelected(IDeviceProgram device)
    {
        var recording = MainRecordingOf(device);
        var target = SharedTimelineState.SelectedVariation;
        // Returns early when the shown number is beyond what the hardware allows or the device
        // already has that many variations. Otherwise, with a target of 3 and 1 existing
        // variation, two blank ones are added.
        if (recording is null || target >= MaxVariations(device) || recording.Variations.Count >= target) return;

        var edit = new TimelineEdit("Add Variation", device, recording);
        edit.Parts.Add(new VariationListPart(recording));
        TimelineHistory.Push(edit);

        while (recording.Variations.Count < target)
            FillBlank(recording.AddVariation());

        WindowUtils.UnsavedChanges = true;
        Show(target);
    }

    public void MoveSelected(int offset)
    {
        var variation = SelectedVariation;
        if (variation is null) return;

        var variations = variation.MainRecording.Variations;
        var index = variations.IndexOf(variation);
        var target = index + offset;
        // The offset is taken from the variation's position in the list, and a move past either
        // end does nothing.
        if (target < 0 || target >= variations.Count) return;

        var edit = new TimelineEdit("Move Variation", TargetDevice!, variation);
        edit.Parts.Add(new VariationListPart(variation));
        TimelineHistory.Push(edit);

        variations.RemoveAt(index);
        variations.Insert(target, variation);
        // After reinserting, the variations are renumbered, and the moved one is shown under its
        // new number.
        variation.RenumberVariations();

        Show(variation.VariationNumber);
    }

    public async Task DeleteSelectedAsync()
    {
        var variation = SelectedVariation;
        if (variation is null) return;
        var label = variation.VariationLabel;
        var mainRecording = variation.MainRecording;

        var dialog = new TwofoldDialog
        {
            Message = $"Delete variation {label} from {TargetDevice?.FriendlyName}? " +
                      $"Its outputs, DMX and sound go with it, and the variations after it move up a number.",
            PositiveText = "Delete",
            NegativeText = "Cancel"
        };
        // Both Cancel and a dismissed dialog, which returns a result other than true, leave the
        // variation untouched.
        if (await dialog.ShowAsync() != true) return;

        var edit = new TimelineEdit("Delete Variation", TargetDevice!, variation);
        edit.Parts.Add(new VariationListPart(variation));
        TimelineHistory.Push(edit);

        mainRecording.RemoveVariation(variation);

        // the shown variation may be gone
        Show(Math.Min(SharedTimelineState.SelectedVariation, VariationService.MostVariations(Program) - 1));

        WindowUtils.Snackbar.Show($"Deleted variation {label}. Undo brings it back.", Snackbar.DURATION_SHORT);
    }

    /// <summary>
    /// Adds empty variations to the target device's shown recording, returning them,
    /// or null when they don't fit.
    /// </summary>
    private List<Recording>? AddVariations(string editName, int count)
    {
        var device = TargetDevice;
        var recording = MainRecordingOf(device);
        if (device is null || recording is null || count <= 0) return null;

        // The 1 counts the main recording: a maximum of 4 with 2 variations and a count of 2 wants
        // 5, so the request is rejected.
        var wantsToHave = 1 + recording.Variations.Count + count;
        if (wantsToHave > MaxVariations(device))
        {
            WindowUtils.Snackbar.Show($"The {device.Hardware.ProductName} can play up to {MaxVariations(device)} variations of a recording", Snackbar.DURATION_LONG);
            return null;
        }

        var edit = new TimelineEdit(editName, device, recording);
        edit.Parts.Add(new VariationListPart(recording));
        TimelineHistory.Push(edit);

        var added = new List<Recording>();
        for (var i = 0; i < count; i++)
            added.Add(recording.AddVariation());

        // The edit has already been pushed, and the added variations are returned to be filled by
        // the caller.
        WindowUtils.UnsavedChanges = true;
        return added;
    }

    /// <summary>Leaves a new variation with the same shape as its main recording, silent and empty.</summary>
    private static void FillBlank(Recording variation)
    {
        var main = variation.MainRecording;
        variation.FinalFrame = main.FinalFrame;
        // The lock states are copied into a new dictionary, so later changes to the variation's
        // locks don't reach the main recording.
        variation.LockStatus = new Dictionary<string, bool>(main.LockStatus);
        variation.FillWithBlankFrames(variation.FinalFrame);
    }

    partial void OnSelectedIndexChanged(int value)
    {
        // Skips writes made during `Refresh`, an index of -1 when nothing is selected, and
        // reselection of the variation already shown.
        if (_refreshing || value < 0 || value == SharedTimelineState.SelectedVariation) return;
        Show(value);
    }
}
