/*
 * A slider that snaps back to DefaultValue when the user double-taps it, drawn with the stock
 * Slider look.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace NortaRio.Tools.Common.Controls
{
    public class ResettableSlider : Slider
    {
        public ResettableSlider()
        {
            // Registers for the routed double-tap event, so a double-tap on the slider's parts
            // that no handler marks as handled sets Value back to DefaultValue.
            AddHandler(DoubleTappedEvent, DockPanel_DoubleTapped);
        }

        public double DefaultValue
        {
            get => GetValue(DefaultValueProperty);
            set => SetValue(DefaultValueProperty, value);
        }

        /// <summary>
        /// Makes the control use the Slider theme, so it gets the normal slider template.
        /// </summary>
        protected override Type StyleKeyOverride { get; } = typeof(Slider);

        /// <summary>
        /// Unset, the default is 0, so a double-tap would move the slider to 0.
        /// </summary>
        public static readonly StyledProperty<double> DefaultValueProperty = AvaloniaProperty.Register<ResettableSlider, double>(nameof(DefaultValue));

        private void DockPanel_DoubleTapped(object sender, Avalonia.Input.TappedEventArgs e)
        {
            Value = DefaultValue;
        }
    }
}
