/*
 * Hosts a recording view model as data context, starting it on open, disposing it on close and
 * activating the owner after each added take. Clicks run asynchronous view-model work through one
 * wrapper that logs failures and shows the message via Error.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using NortaRio.Logging;
using NortaRio.Tools.Common;

namespace NortaRio.Tools.SoundEditor.Record;

public partial class RecordSoundWindow : Window
{
    private readonly RecordSoundViewModel _recorder;

    public RecordSoundWindow(RecordSoundViewModel recorder)
    {
        _recorder = recorder;
        DataContext = recorder;
        InitializeComponent();

        Opened += (_, _) => _recorder.Start();
        Closed += (_, _) => _recorder.Dispose();
        _recorder.TakeAdded += () => Owner?.Activate();
    }

    public RecordSoundWindow()
        : this(new RecordSoundViewModel(new SoundEditorViewModel(new DesignToolHost())))
    {
    }

    private void Record_Click(object? sender, RoutedEventArgs e) => Run(_recorder.ToggleRecordingAsync);

    /// <summary>
    /// As async void, no caller awaits this, so its failures can only be handled inside it.
    /// </summary>
    private async void Run(System.Func<System.Threading.Tasks.Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            LoggingService.GetLogger().Error(ex, "Recording failed");
            _recorder.Error = ex.Message;
        }
    }
}
