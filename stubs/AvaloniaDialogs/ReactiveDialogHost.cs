// Stand-in for AvaloniaDialogs' ReactiveDialogHost, written from the program's callers: a DialogHost on
// which Escape dismisses the top dialog, unless a BaseDialog's OnClosing refuses.
using Avalonia.Input;
using DialogHostAvalonia;

namespace AvaloniaDialogs.Views;

public class ReactiveDialogHost : DialogHost
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || e.Key != Key.Escape || CurrentSession is not { } session) return;
        e.Handled = true;
        if (session.Content is BaseDialog dialog && !dialog.OnClosing()) return;
        session.Close();
    }
}
