/*
 * Runs a two-page modal dialog for adding an effect to one output. The picker page lists effects
 * that `EffectCatalog` builds for the output. Clicking a tagged button opens the config page for
 * that effect. It then prepares the effect, restores remembered settings and renders its options.
 * Apply closes the dialog with the chosen effect as its result, Close returns none, and Back
 * clears the choice.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using NortaRio.Contracts.Devices.Outputs;
using NortaRio.Effects;
using NortaRio.Utils;
using System.Collections.ObjectModel;

namespace NortaRio;

public partial class ApplyEffectDialog : Window
{
    private readonly OutputInfo _output;
    private readonly string _outputName;
    private readonly string _outputKey;
    private readonly EffectTarget _target;
    private EffectBase? _selected;

    public ObservableCollection<EffectBase> Choices { get; }

    public ApplyEffectDialog(OutputInfo output, string outputName, string outputKey, EffectTarget target)
    {
        _output = output;
        _outputName = outputName;
        _outputKey = outputKey;
        _target = target;
        // The list is built once per dialog, so going back and choosing the same effect again
        // reuses the same instance.
        Choices = new ObservableCollection<EffectBase>(EffectCatalog.CreateFor(output));

        InitializeComponent();
        DataContext = this;

        ShowPicker();
    }

    /// <summary>Parameterless ctor kept for Avalonia designer tooling (the XAML compiler needs one with compiled bindings).</summary>
    public ApplyEffectDialog() : this(DesignData.Output, DesignData.Output.Name, "",
        new EffectTarget(DesignData.Output.DisplayType, 30, 0, DesignData.Recording.FinalFrame, DesignData.OutputFrames.Count)) { }

    // First page — pick an effect.
    void ShowPicker()
    {
        _selected = null;
        ModalTitle.Text = $"Add Effect to {_outputName}";
        ModalSubtitle.Text = "Choose an effect";
        OutputTypeNotice.IsVisible = false;
        // The empty-list message appears only when the catalog produced no effects for this
        // output.
        NoEffectsMessage.IsVisible = Choices.Count == 0;
        PickerPage.IsVisible = true;
        ConfigPage.IsVisible = false;
        ConfigButtons.IsVisible = false;
    }

    // Second page — configure the chosen effect.
    void ShowConfig(EffectBase effect)
    {
        // A null result means the effect cannot run on this output; the click is ignored and the
        // picker stays open.
        var target = effect.OutputTypeFor(_output);
        if (target == null)
        {
            // Not compatible with this output.
            return;
        }

        _selected = effect;
        // `with` copies the target record and replaces only the output type, so `_target` stays
        // unchanged for later choices.
        effect.Prepare(_target with { OutputType = target.Value });
        // Recall runs after Prepare, so values restored for this output key are applied on top of
        // the prepared state.
        EffectMemory.Recall(_outputKey, effect);

        ModalTitle.Text = effect.Name;
        ModalSubtitle.Text = effect.Description;

        // When audio is missing, the blocking message replaces the output-type switch notice.
        var blocked = effect.RequiresAudio && _target.Audio == null;
        OutputTypeNotice.IsVisible = blocked || target != _output.DisplayType;
        OutputTypeNotice.Text = blocked
            ? "This effect works from the recording's audio. Add audio to this recording first."
            : $"Applying this will switch {_outputName} to {target}.";

        ApplyButton.IsEnabled = !blocked;

        ConfigOptionRenderer.Render(EffectOptions, effect.Options);
        // Resets the scroll position left over from a previously viewed effect.
        ConfigPage.ScrollToHome();

        PickerPage.IsVisible = false;
        ConfigPage.IsVisible = true;
        ConfigButtons.IsVisible = true;
    }

    void OnEffectSelected(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: EffectBase effect })
        {
            ShowConfig(effect);
        }
    }

    void BackButton_Click(object? sender, RoutedEventArgs e) => ShowPicker();

    /// <summary>
    /// The selected effect becomes the dialog result; `CloseButton_Click` closes without one.
    /// </summary>
    void ApplyButton_Click(object? sender, RoutedEventArgs e) => Close(_selected);

    void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
