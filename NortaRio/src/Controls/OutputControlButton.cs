using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Services;
using NortaRio.Utils;
using Avalonia.Controls;

namespace NortaRio.Controls;

/// <summary>
/// A button that lets the user point a pad at an output. Click it to start recording, then press the pad to assign
/// it. Clicking again or moving the focus away cancels the recording.
/// </summary>
public sealed class OutputControlButton : Button
{
    readonly OutputInfo _output;
    readonly bool _marksUnsaved;
    OutputAssignment? _assignment;

    public OutputControlButton(OutputInfo output, bool marksUnsaved = true)
    {
        _output = output;
        _marksUnsaved = marksUnsaved;
        MinWidth = 120;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        Show();
    }

    /// <summary>
    /// Fires when an assignment started from this button completes. Not fired when the recording is cancelled.
    /// </summary>
    public event Action? ControlChanged;

    protected override void OnClick()
    {
        // A second click while recording cancels instead of starting a new recording.
        if (_assignment != null)
        {
            StopListening();
            return;
        }

        // The hint callback replaces the button text while recording; Done runs only when a pad is
        // actually assigned.
        _assignment = new OutputAssignment(_output, this, Done, hint => Content = hint);
        Content = RecordingPadService.Prompt;
        RecordingPadService.Listen(_assignment);
    }

    void Done()
    {
        // Cleared before showing the result, so Show can display it.
        _assignment = null;
        // Buttons built with marksUnsaved false change assignments without flagging the show as
        // changed.
        if (_marksUnsaved)
            WindowUtils.UnsavedChanges = true;
        Show();
        ControlChanged?.Invoke();
    }

    protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Leaving the button cancels a recording, so a pad press meant for another control is not
        // captured here.
        StopListening();
        base.OnLostFocus(e);
    }

    /// <summary>Cancels a recording in progress.</summary>
    void StopListening()
    {
        // Nothing to cancel when no recording is in progress, so focus loss after Done does no
        // work.
        if (_assignment == null)
            return;

        RecordingPadService.StopListening(_assignment);
        // Cleared after stopping the service so Show no longer treats the button as recording.
        _assignment = null;
        Show();
    }

    public void Show()
    {
        // While recording, the prompt or hint stays on screen.
        if (_assignment != null)
            return;

        Content = RecordingPadService.Describe(_output);
        // The prompt ends in an ellipsis that is trimmed so it reads as part of the sentence.
        ToolTip.SetTip(this, $"What plays this output while recording. Click, then {RecordingPadService.Prompt.TrimEnd('…')} to change it. Esc to clear it.");
    }
}
