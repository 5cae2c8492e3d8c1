// Stand-in for DialogHost.Avalonia's DialogSession, written from the program's callers: one dialog shown
// on a DialogHost, from Show until it is closed.
namespace DialogHostAvalonia;

public class DialogSession
{
    private readonly DialogHost _host;
    private readonly TaskCompletionSource<object?> _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal DialogSession(DialogHost host, object content)
    {
        _host = host;
        Content = content;
    }

    public bool IsEnded { get; private set; }

    public object? Content { get; private set; }

    internal Task<object?> Task => _closed.Task;

    public void UpdateContent(object content)
    {
        Content = content;
        _host.Refresh();
    }

    /// <summary>Ends this dialog; the dialog below it, if any, is shown again.</summary>
    public void Close(object? parameter = null)
    {
        if (IsEnded) return;
        IsEnded = true;
        _host.Remove(this);
        _closed.SetResult(parameter);
    }
}
