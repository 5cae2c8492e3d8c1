using NortaRio.Contracts;
using NortaRio.Contracts.Devices;
using System.Threading.Tasks;

namespace NortaRio.Tools.SoundEditor;

/// <summary>
/// Opens the Sound Editor (<see cref="SoundEditorWindow"/>): a small multi-band,
/// multi-track editor for the recordings the unit saves, that then sends the
/// result back to one of them or exports it as an audio file.
/// </summary>
public sealed class SoundEditorTool : ITool
{
    private SoundEditorWindow _open;

    public string Id => "sound-editor";
    public string MenuHeader => "Sound Editor";
    public string Description =>
        "Combine, trim, fade and pitch-shift sounds, then use them on a recording or export them";

    public Task OpenAsync(IToolHost host) => OpenForAsync(host, null);

    /// <summary>
    /// Opens the editor with the unit's editable recordings, aimed at the given
    /// program's recording when one is passed.
    /// </summary>
    public Task OpenForAsync(IToolHost host, IDeviceProgram device)
    {
        // Only one editor window exists. A second request reuses it, and retargets it only when a
        // program is passed.
        if (_open is not null)
        {
            if (device is not null)
            {
                _open.Editor.SelectTargetFor(device);
                _open.LoadChosenRecording();
            }
            _open.Activate();
            return Task.CompletedTask;
        }

        // The returned task finishes when the window closes, not when it opens.
        var closed = new TaskCompletionSource();
        _open = new SoundEditorWindow(new SoundEditorViewModel(host));
        if (device is not null)
        {
            _open.Editor.SelectTargetFor(device);
        }
        _open.Closed += (_, _) =>
        {
            // Cleared so the next open creates a new window instead of activating a closed one.
            _open = null;
            closed.TrySetResult();
        };
        _open.Show(host.Owner);
        return closed.Task;
    }
}
