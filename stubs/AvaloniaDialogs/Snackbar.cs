// Stand-in for AvaloniaDialogs' Snackbar, written from the program's callers: a strip along the bottom of
// its parent that shows a message for a while. Hidden (and so never in the way) while idle.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AvaloniaDialogs.Views;

public class Snackbar : UserControl
{
    public static readonly TimeSpan DURATION_SHORT = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DURATION_LONG = TimeSpan.FromSeconds(4);

    private readonly TextBlock _text = new() { Margin = new Thickness(16, 10), TextWrapping = TextWrapping.Wrap };
    private readonly DispatcherTimer _timer = new();

    public Snackbar()
    {
        Content = _text;
        VerticalAlignment = VerticalAlignment.Bottom;
        IsVisible = false;
        IsHitTestVisible = false;
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            IsVisible = false;
        };
    }

    /// <summary>Shows the text for the duration (short when not given); a new message replaces the current one.</summary>
    public void Show(string text, TimeSpan duration = default)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Show(text, duration));
            return;
        }
        _text.Text = text;
        _timer.Stop();
        _timer.Interval = duration == default ? DURATION_SHORT : duration;
        IsVisible = true;
        _timer.Start();
    }
}
