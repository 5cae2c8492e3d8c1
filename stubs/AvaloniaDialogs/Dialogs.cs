// Stand-in for AvaloniaDialogs' SingleActionDialog, TwofoldDialog and ThreefoldDialog, written from the
// program's callers: a message with one, two or three buttons.
using Avalonia.Controls;

namespace AvaloniaDialogs.Views;

public class SingleActionDialog : BaseDialog
{
    private readonly Button _button;

    public SingleActionDialog() => _button = AddButton("OK", true, accent: true);

    public string? ButtonText { get => _button.Content as string; set => _button.Content = value; }
}

public class TwofoldDialog : BaseDialog<bool>
{
    private readonly Button _negative, _positive;

    public TwofoldDialog()
    {
        _negative = AddButton("No", false);
        _positive = AddButton("Yes", true, accent: true);
    }

    public string? NegativeText { get => _negative.Content as string; set => _negative.Content = value; }
    public string? PositiveText { get => _positive.Content as string; set => _positive.Content = value; }
}

public class ThreefoldDialog : BaseDialog<ThreefoldDialog.ButtonType>
{
    public enum ButtonType { Negative, Positive, Neutral }

    private readonly Button _negative, _neutral, _positive;

    public ThreefoldDialog()
    {
        _negative = AddButton("Cancel", ButtonType.Negative);
        _neutral = AddButton("No", ButtonType.Neutral);
        _positive = AddButton("Yes", ButtonType.Positive, accent: true);
    }

    public string? NegativeText { get => _negative.Content as string; set => _negative.Content = value; }
    public string? NeutralText { get => _neutral.Content as string; set => _neutral.Content = value; }
    public string? PositiveText { get => _positive.Content as string; set => _positive.Content = value; }
}
