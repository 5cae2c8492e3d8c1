/*
 * Shows whether a MIDI controller is connected, above a pad overlay, and keeps both up to date
 * while the control is in the visual tree. The constructor builds a scrolling layout with a status
 * row, a help text and the overlay. Attaching subscribes to static MidiPadService and
 * RecordingPadService events and takes a handle from ShowAssignments. Detaching disposes that
 * handle and removes the same handlers. Each connection change redraws the status line and
 * refreshes the overlay.
 */
using NortaRio.Midi.Pads;
using NortaRio.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace NortaRio.Controls;

/// <summary>
/// The MIDI pad view. It shows whether a controller is connected and lets each pad be pointed at an output through the
/// <see cref="MidiPadOverlay"/>, also while no controller is plugged in.
/// </summary>
public sealed class MidiPadTab : UserControl
{
    /// <summary>
    /// Fill for the status dot while a controller is connected; Missing is used when none is.
    /// </summary>
    static readonly IBrush Connected = new SolidColorBrush(Color.Parse("#40E070"));
    static readonly IBrush Missing = new SolidColorBrush(Color.Parse("#6B7585"));

    readonly MidiPadOverlay _overlay;
    /// <summary>
    /// Handle from MidiPadService.ShowAssignments, held only while attached and null otherwise.
    /// </summary>
    IDisposable? _showingAssignments;

    readonly Ellipse _dot;
    readonly TextBlock _status;

    public MidiPadTab(AbyssProgram program, IOutputControlProvider provider)
    {
        _dot = new Ellipse { Width = 9, Height = 9, VerticalAlignment = VerticalAlignment.Center };
        _status = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _overlay = new MidiPadOverlay(program, provider) { Margin = new Thickness(0, 6, 0, 0) };

        var layout = new StackPanel { Spacing = 10 };
        layout.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _dot, _status }
        });
        layout.Children.Add(new TextBlock
        {
            Text = "Select a button or slider to choose which output it targets. The top three side buttons are Go to Start, Play and Record. Sliders are for analog outputs.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#CCCCCC")),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left
        });
        layout.Children.Add(_overlay);

        Content = new ScrollViewer
        {
            Padding = new Thickness(8, 8, 8, 16),
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = layout
        };

        // Gives the status row its text before the control is attached; attaching runs it again.
        ShowStatus();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // These are static events, so they must be removed on detach, or the services would keep
        // this control alive and keep updating it.
        MidiPadService.Updated += _overlay.ShowLights;
        MidiPadService.ConnectionChanged += OnConnectionChanged;
        RecordingPadService.BindingsChanged += _overlay.Refresh;
        _showingAssignments = MidiPadService.ShowAssignments();
        // Runs after subscribing, so a connection change that happened while detached shows at
        // once.
        OnConnectionChanged();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Cleared after disposing, so a later attach takes a fresh handle and a second detach
        // disposes nothing.
        _showingAssignments?.Dispose();
        _showingAssignments = null;
        MidiPadService.Updated -= _overlay.ShowLights;
        MidiPadService.ConnectionChanged -= OnConnectionChanged;
        RecordingPadService.BindingsChanged -= _overlay.Refresh;
        base.OnDetachedFromVisualTree(e);
    }

    void OnConnectionChanged()
    {
        ShowStatus();
        _overlay.Refresh();
    }

    void ShowStatus()
    {
        var pad = MidiPadService.Connected;
        // With no controller, the text names MidiPadService.Shown instead.
        _status.Text = pad != null ? $"{pad.Name} connected" : $"No controller plugged in. Pads can still be set up for the {MidiPadService.Shown.Name}.";
        _dot.Fill = pad != null ? Connected : Missing;
    }
}
