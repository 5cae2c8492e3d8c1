/*
 * A user control whose only code loads its markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NortaRio;

public partial class LoadingBlocker : UserControl
{
    public LoadingBlocker()
    {
        InitializeComponent();
    }
}
