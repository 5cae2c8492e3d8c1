/*
 * Builds an Avalonia settings form from a list of configuration options, one stacked block per
 * option holding its name, its description and an editor picked by the option's runtime type.
 * Render clears the target panel and passes each option to the matching private helper, which
 * appends its control to that block. Each editor reads the option's value once when built. After
 * that, its event handlers write user changes straight back into the same option object, so
 * changes made to the option elsewhere do not reach the control.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Templates;
using NortaRio.Contracts.Devices.ConfigOptions;
using System.Linq;

namespace NortaRio.Utils;

public static class ConfigOptionRenderer
{
    /// <summary>
    /// Renders the given list of options into the provided panel.
    /// Clears the panel's existing children first.
    /// </summary>
    public static void Render(Panel into, IEnumerable<ConfigBase> options)
    {
        into.Children.Clear();
        foreach (var option in options)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };

            panel.Children.Add(new TextBlock
            {
                Text = option.Name,
                FontWeight = FontWeight.Bold,
                FontSize = 16
            });

            panel.Children.Add(new TextBlock
            {
                Text = option.Description,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });

            // Options of any other type fall through the switch and get only their name and
            // description, with no editor.
            switch (option)
            {
                case BoolConfig boolConfig:
                    RenderBool(boolConfig, panel);
                    break;
                case SliderConfig sliderConfig:
                    RenderSlider(sliderConfig, panel);
                    break;
                case DropDownConfig dropDownConfig:
                    RenderDropDown(dropDownConfig, panel);
                    break;
                case NumberConfig numberConfig:
                    RenderNumber(numberConfig, panel);
                    break;
            }

            into.Children.Add(panel);
        }
    }

    private static void RenderBool(BoolConfig config, StackPanel parentPanel)
    {
        var checkBox = new CheckBox
        {
            IsChecked = config.Value
        };

        checkBox.IsCheckedChanged += (_, _) =>
        {
            // IsChecked is nullable; an indeterminate (null) state is stored as false.
            config.Value = checkBox.IsChecked ?? false;
        };

        parentPanel.Children.Add(checkBox);
    }

    private static void RenderSlider(SliderConfig config, StackPanel parentPanel)
    {
        // The label is kept so the change handler below can rewrite it; value and unit are joined
        // with no space, e.g. 40 and "%" gives "40%".
        var sliderLabel = new TextBlock
        {
            Name = config.Key,
            Text = $"{config.Value}{config.Unit}"
        };
        parentPanel.Children.Add(sliderLabel);

        var slider = new Slider
        {
            Minimum = config.Min,
            Maximum = config.Max,
            Value = config.Value,
            TickFrequency = 1,
            IsSnapToTickEnabled = true
        };

        // PropertyChanged fires for every property of the slider, so the handler acts only when
        // the property named Value changes.
        slider.PropertyChanged += (_, args) =>
        {
            if (args.Property.Name == "Value")
            {
                // With TickFrequency 1 and snapping on, the slider lands on whole steps, so the
                // cast to int matches the shown position.
                config.Value = (int)slider.Value;
                sliderLabel.Text = $"{config.Value}{config.Unit}";
            }
        };

        parentPanel.Children.Add(slider);
    }

    private static void RenderDropDown(DropDownConfig config, StackPanel parentPanel)
    {
        var selected = config.Value;
        // Preselects the option whose value matches the stored one, else the first option; with an
        // empty option list initialOption is null, nothing is selected and the config is left
        // unchanged.
        var initialOption = config.Options.Find(o => o.Value == selected) ?? config.Options.FirstOrDefault();

        if (initialOption != null)
        {
            // Writing back makes the config hold a listed value even when its stored value matched
            // none of the options.
            config.Value = initialOption.Value;
        }

        var comboBox = new ComboBox
        {
            ItemsSource = config.Options,
            SelectedItem = initialOption,
            Margin = new Thickness(0, 5, 0, 0),
            ItemTemplate = new FuncDataTemplate<DropDownConfigOption>((item, _) => new TextBlock { Text = item.Name })
        };

        comboBox.SelectionChanged += (_, _) =>
        {
            if (comboBox.SelectedItem is DropDownConfigOption selectedOption)
            {
                config.Value = selectedOption.Value;
            }
        };

        parentPanel.Children.Add(comboBox);
    }
    
    private static void RenderNumber(NumberConfig config, StackPanel parentPanel)
    {
        var inputPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,  // control the gap between the controls
            Margin = new Thickness(0, 5, 0, 0)
        };

        var numberBox = new NumericUpDown
        {
            Minimum = (decimal)config.Min,
            Maximum = (decimal)config.Max,
            Increment = (decimal)config.Increment,
            Value = (decimal)Math.Clamp(config.Value, config.Min, config.Max),
            FormatString = config.Decimals > 0 ? $"F{config.Decimals}" : "F0",
            MinWidth = 160
        };

        numberBox.ValueChanged += (_, e) =>
        {
            // NewValue is null when the box is cleared; the config then keeps its last value.
            if (e.NewValue != null) config.Value = (double)e.NewValue;
        };

        inputPanel.Children.Add(numberBox);

        if (!string.IsNullOrEmpty(config.Unit))
        {
            inputPanel.Children.Add(new TextBlock
            {
                Text = config.Unit,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        foreach (var shortcut in config.Shortcuts)
        {
            var btn = new Button
            {
                Content = shortcut.Label,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };

            btn.Click += (_, _) =>
            {
                // The shortcut's value is computed at click time rather than when the button is
                // built, then clamped like the initial value.
                var clamped = Math.Clamp(shortcut.Value(), config.Min, config.Max);
                config.Value = clamped;
                // Setting the control also raises ValueChanged, which writes the same value into
                // the config again.
                numberBox.Value = (decimal)clamped;  // sync the control
            };

            inputPanel.Children.Add(btn);
        }
        parentPanel.Children.Add(inputPanel);
    }
}
