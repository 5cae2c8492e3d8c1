using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using NortaRio.ViewModels;
using NortaRio.ViewModels.Controls;
using NortaRio.Services;
using NortaRio.Models;
using NortaRio.Utils;
using Avalonia.Interactivity;

namespace NortaRio;

// Keyboard shortcuts for the main window: Space to play/pause, R to record.
public partial class MainProgram
{
    // Wires up the main window's keyboard shortcuts.
    private void RegisterKeyBindings()
    {
        KeyBindings.Add(new KeyBinding
        {
            Gesture = KeyGesture.Parse(OperatingSystem.IsMacOS() ? "Cmd+S" : "Ctrl+S"),
            Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => SaveProgram(this, EventArgs.Empty))
        });

        KeyBindings.Add(new KeyBinding
        {
            Gesture = KeyGesture.Parse(OperatingSystem.IsMacOS() ? "Cmd+Shift+S" : "Ctrl+Shift+S"),
            Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => SaveProgramAs(this, EventArgs.Empty))
        });

        KeyBindings.Add(new KeyBinding
        {
            Gesture = KeyGesture.Parse(OperatingSystem.IsMacOS() ? "Cmd+O" : "Ctrl+O"),
            Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => OpenProgram(this, EventArgs.Empty))
        });
    }

    // Space to play/pause and R to record. The window handles these instead of the buttons,
    // so no button needs keyboard focus.
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainProgramViewModel vm)
            return;

        if (e.Key == Key.Space)
        {
            // Space typed into a textbox should type a space.
            if (e.Source is TextBox)
                return;

            // Handled is set so the key does not also reach focused buttons or scrollers.
            TogglePlay(this, e);
            e.Handled = true;
            return;
        }

        // Only a bare R counts, so Ctrl+R and similar combinations go on to other handlers.
        if (e.Key == Key.R && e.KeyModifiers == KeyModifiers.None)
        {
            if (e.Source is TextBox)
                return;

            ToggleRecord(this, e);
            e.Handled = true;
            return;
        }

        // Live recording takes the keys it uses.
        if (LiveRecordingService.KeyDown(e.Key, vm.Program))
        {
            e.Handled = true;
        }
    }

    // Runs after the focused control had its turn, so only keys nothing else used get here.
    private void OnUnhandledKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape or Enter in a textbox ends the edit.
        if (!e.Handled && e.Source is TextBox && (e.Key == Key.Escape || e.Key == Key.Enter))
        {
            FocusManager?.ClearFocus();
            e.Handled = true;
            return;
        }

        if (e.Handled || e.Source is TextBox)
            return;

        var modifiers = e.KeyModifiers;
        // Meta is accepted alongside Control so the same shortcuts work with Cmd on macOS.
        var control = modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);
        if (!control)
            return;

        var shift = modifiers.HasFlag(KeyModifiers.Shift);

        if (e.Key == Key.PageUp || e.Key == Key.PageDown)
        {
            if (DataContext is MainProgramViewModel vm)
            {
                vm.Variations.ShowNext(e.Key == Key.PageDown ? 1 : -1);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Z && !shift)
        {
            UndoLastEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Y || e.Key == Key.Z && shift)
        {
            RedoLastEdit();
            e.Handled = true;
        }
    }

    private void OnWindowKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            // Keeps a focused button from acting on the release; a textbox still gets its space.
            e.Handled = e.Source is not TextBox;
            return;
        }

        // Every other key release goes to live recording, so held outputs end on release.
        LiveRecordingService.KeyUp(e.Key);
    }

    private async void ToggleRecord(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainProgramViewModel vm)
            return;

        if (LiveRecordingService.IsRecording)
        {
            // While recording, R stops the recording and playback completely, and the cursor goes
            // back to where it was.
            StopAllDevices(vm);
            return;
        }

        // Devices are armed before playback starts, so keys pressed at the first frame are
        // recorded.
        foreach (var dvm in _deviceViewModels)
            dvm.ArmForRecording();

        LiveRecordingService.Start();
        ShowRecordingState();

        // R during playback records on from where playback is; only a stopped program is started.
        if (vm.IsPlaying)
            return;

        await StartAllDevices(vm);

        // Playback didn't actually start (nothing to play). Back out, so the play button goes
        // back to "Play" and the devices aren't left armed.
        if (!vm.IsPlaying)
        {
            LiveRecordingService.Stop();
            ShowRecordingState();
        }
    }

    // The record button is lit while recording.
    private void ShowRecordingState()
    {
        var recording = LiveRecordingService.IsRecording;

        RecordSVG.Path = recording ? "/Assets/svg/recording.svg" : "/Assets/svg/record.svg";
        if (recording)
            RecordButton.Background = Avalonia.Media.SolidColorBrush.Parse("#5A1A1A");
        else
            RecordButton.ClearValue(BackgroundProperty);
    }

    private async void TogglePlay(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not MainProgramViewModel vm)
            return;

        // The play state is read from the devices rather than vm.IsPlaying, so a device that is
        // still sounding counts as playing.
        var isPlaying = _deviceViewModels.Any(d => d.IsPlaying);
        if (isPlaying)
        {
            PauseProgram(null, null);
        }
        else
        {
            PlayProgram(null, null);
        }
    }

    private async void PlayProgram(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainProgramViewModel vm)
            return;

        // Play at the end starts over from 0 instead of ending at once.
        if (IsCursorAtEnd())
        {
            SharedTimelineState.SetCursorTime(0);
            foreach (var device in _deviceViewModels)
            {
                device.ScrollCursorIntoView();
            }
        }

        await StartAllDevices(vm);
    }

    private void PauseProgram(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainProgramViewModel vm)
            return;

        // false keeps the cursor where playback paused.
        StopAllDevices(vm, false);
    }

    private void StopProgram(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainProgramViewModel vm)
            return;

        StopAllDevices(vm);
    }

    // Starts playback on every device.
    private async Task StartAllDevices(MainProgramViewModel vm)
    {
        // Saved before starting, so Stop can restore it.
        CursorTimeBeforePlaying = SharedTimelineState.CursorTime;

        foreach (var d in _deviceViewModels)
        {
            // Handlers are attached before playback starts, so an early end is not missed. Every
            // path that stops removes them, so they are not attached twice.
            d.PlaybackEnded += OnDevicePlaybackEnded;
        }

        // All devices are started together, and the UI state changes only after every start has
        // returned.
        await Task.WhenAll(_deviceViewModels.Select(d => d.PlayAudio()));

        // Nothing started playing, so back out. Otherwise no end-of-playback event would ever
        // fire and the project would stay locked.
        if (!_deviceViewModels.Any(d => d.IsPlaying))
        {
            foreach (var d in _deviceViewModels)
            {
                d.PlaybackEnded -= OnDevicePlaybackEnded;
            }
            return;
        }

        vm.IsPlaying = true;
        PubSubService.Publish(PubSubService.PLAYING_CHANGED, true);
        // The menu is turned off during playback, so project edits and file commands cannot run at
        // the same time.
        MenuBar.IsEnabled = false;
        ToggleSVG.Path = "/Assets/svg/pause.svg";
    }

    private void StopAllDevices(MainProgramViewModel vm, bool resetCursor = true)
    {
        // Recording is stopped even when nothing is playing, so an armed recording never survives
        // a stop.
        LiveRecordingService.Stop();
        ShowRecordingState();

        // Nothing more to stop while nothing was playing.
        if (!vm.IsPlaying)
            return;

        foreach (var d in _deviceViewModels)
        {
            d.PlaybackEnded -= OnDevicePlaybackEnded;
            d.StopAudio();
        }

        vm.IsPlaying = false;
        PubSubService.Publish(PubSubService.PLAYING_CHANGED, false);
        MenuBar.IsEnabled = true;
        ToggleSVG.Path = "/Assets/svg/play.svg";

        if (resetCursor)
        {
            SharedTimelineState.SetCursorTime(CursorTimeBeforePlaying);
            foreach (var device in _deviceViewModels)
            {
                device.ScrollCursorIntoView();
            }
        }

        // Announced whether or not the cursor moved, so listeners pick up the final position.
        SharedTimelineState.AnnounceCursorTime();
    }

    private void OnDevicePlaybackEnded()
    {
        if (DataContext is not MainProgramViewModel vm)
            return;

        // If after one stop another is playing, ignore this stop
        if (_deviceViewModels.Any(d => d.IsPlaying))
            return;

        // Runs only after the last device to play has ended. The cursor is left at the end, not
        // put back.
        StopAllDevices(vm, false);
        PutCursorAtEnd();
    }

    // Puts the cursor on the last frame of the longest device.
    private void PutCursorAtEnd()
    {
        long maxDeviceTime = 0L;
        foreach (DeviceTimelineViewModel device in _deviceViewModels)
        {
            // The last valid frame is FinalFrame - 1, never below 0. A device with FinalFrame 300
            // at 30 fps ends at frame 299.
            var endStatePosition = Math.Max(0, device.MyTimelineState.FinalFrame - 1);
            var deviceTime = TimelineUtils.FrameToTime(endStatePosition, device.DeviceProgramInfo.Hardware.FPS);

            maxDeviceTime = Math.Max(maxDeviceTime, deviceTime);
        }

        SharedTimelineState.SetCursorTime(maxDeviceTime);
    }

    // True once every device's cursor is on or past its last frame.
    private bool IsCursorAtEnd()
    {
        foreach (DeviceTimelineViewModel device in _deviceViewModels)
        {
            // With no devices, this returns true.
            if (device.MyTimelineState.CursorFrame < device.MyTimelineState.FinalFrame - 1)
                return false;
        }

        return true;
    }
}
