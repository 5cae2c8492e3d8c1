/*
 * Holds app-wide UI handles (a tooltip popup, its text and a dialog host) that other code assigns
 * and reads.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using DialogHostAvalonia;

namespace NortaRio.Models;

public static class GlobalState
{
    public static Popup Tooltip { get; set; }
    public static TextBlock TooltipText { get; set; }
    public static DialogHost Dialog { get; set; }
}
