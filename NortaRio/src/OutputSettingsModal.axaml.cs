using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Interactivity;
using System.Linq;
using DialogHostAvalonia;
using Avalonia.Media;
using NortaRio.Contracts.Devices.Outputs;
using Avalonia.Controls.Primitives;
using NortaRio.Utils.Extensions;
using NortaRio.Contracts.Devices;

namespace NortaRio;

/// <summary>
/// Dialog modal for settings up a DMX Output.
/// </summary>
public partial class OutputSettingsModal : UserControl
{
    /// <summary>
    /// Unique name of this dialog.
    /// </summary>
    public static string DialogName { get; } = "OutputSettingsModal";

    /// <summary>
    /// Mutable working copy. Only committed to <see cref="Output"/> on save.
    /// </summary>
    private readonly OutputInfo _draft;

    /// <summary>
    /// The output info associated with this modal.
    /// </summary>
    public OutputInfo Output { get; set; }

    /// <summary>
    /// The name of the output, used for display purposes.
    /// </summary>
    public string OutputName { get; set; }

    /// <summary>
    /// The color used for rendering this output in the UI.
    /// </summary>
    public Color RenderColor { get; set; }

    /// <summary>
    /// The selected rendering mode for this output, which determines how DMX values are interpreted and transmitted.
    /// </summary>
    public OutputType RenderingMode { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="OutputSettingsModal"/> class for editing DMX output settings.
    /// </summary>
    public OutputSettingsModal(OutputInfo output)
    {
        Output = output;
        // Record key edits go to this copy so the button below can change it while Output stays
        // untouched until save.
        _draft = new OutputInfo(output);
        DataContext = this;

        OutputName = output.Name;
        // Parsing happens before InitializeComponent so the picker binds to a ready value; a
        // malformed colour string throws here and the dialog is never built.
        RenderColor = Color.Parse(output.Color);
        RenderingMode = output.DisplayType;

        InitializeComponent();
        // The list is assigned in code because the ComboBox must exist first; the bound
        // RenderingMode should be one of these items for it to show as selected.
        RenderingOptions.ItemsSource = output.AvailableTypes.ToList();

        // Single supported mode: nothing to choose, so the selector would be noise.
        if (output.AvailableTypes.Count == 1)
        {
            // Removes the whole group, including the analog notice, since there is no mode to
            // switch to.
            RenderModeContainer.Children.Clear();
        }

        // Shared record key is stored on OutputInfo, not in IO, so it lives in the modal where it has its backing data.
        RecordKeyContainer.Children.Add(new NortaRio.Controls.OutputControlButton(_draft, marksUnsaved: false));

        Loaded += (s, e) => {
            InputBox.Focus();
            // Places the caret after the existing name so typing appends rather than inserts at
            // the start; an empty or null text puts it at 0.
            InputBox.CaretIndex = InputBox.Text?.Length ?? 0;
        };
    }

    /// <summary>
    /// Default constructor for XAML previewing and other scenarios where no output info is provided.
    /// </summary>
    public OutputSettingsModal()
        : this(new OutputInfo(OutputType.Digital, "Output", 0, null, "#FF6000")) { }

    /// <summary>
    /// Saves the modal inputs to the output info opon clicking save.
    /// </summary>
    private void SaveBeforeClose()
    {
        // Stored as hex to match the string form read in the constructor; alpha editing is off in
        // the picker, so only the colour channels change.
        Output.Color = RenderColor.ToHex();
        Output.Name = OutputName;
        Output.RecordKey = _draft.RecordKey;
        Output.DisplayType = RenderingMode;
    }

    /// <summary>
    /// Called on clicking the OK button. Saves the modal inputs to the output info and closes the dialog.
    /// </summary>
    /// <param name="sender">The object from which this event was sent.</param>
    /// <param name="e">Event parameters.</param>
    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        SaveBeforeClose();

        // The true result tells the caller the output was changed; both close buttons pass false.
        DialogHost.Close("DialogHost", true);
    }

    /// <summary>
    /// Called on clicking the Cancel button. Closes the dialog without saving.
    /// </summary>
    /// <param name="sender">The object from which this event was sent.</param>
    /// <param name="e">Event parameters.</param>
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        DialogHost.Close("DialogHost", false);
    }

    /// <summary>
    /// Called on clicking the close (X) button. Closes the dialog without saving.
    /// </summary>
    /// <param name="sender">The object from which this event was sent.</param>
    /// <param name="e">Event parameters.</param>
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        DialogHost.Close("DialogHost", false);
    }
}
