/*
 * Builds in code the visual tree for one item: a header row, a slider and a wrapping row of
 * buttons. Build_9 creates the item's root StackPanel. It hands Build_10 to its ItemsControl as
 * the panel factory and Build_11 as the per-item button factory, passing the same service provider
 * along. Every binding goes through PathBinding, so each control reads a single property of
 * whatever DataContext it inherits. Button clicks are routed back to the owning window's
 * Range_Click.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace NortaRio.Tools.DmxCreator
{
    public partial class DmxCreatorWindow : Window
    {
        private partial class XamlClosure_5
        {
            /// <summary>
            /// Builds a one-step path through an INotifyPropertyChanged accessor, so targets
            /// refresh when the source raises change notifications; with no explicit source, it
            /// resolves against the control's DataContext.
            /// </summary>
            private static CompiledBindingExtension PathBinding(IPropertyInfo property)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            public static object Build_9(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.Margin = new Thickness(0d, 8d, 0d, 0d);

                var header = new Grid();
                panel.Children.Add(header);
                // The star column gives the name all width left after the colour bar, tag and
                // value take their natural sizes.
                header.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto");

                var colorBar = new Rectangle();
                header.Children.Add(colorBar);
                Grid.SetColumn(colorBar, 0);
                colorBar.Width = 3d;
                colorBar.Height = 14d;
                colorBar.Bind(Shape.FillProperty, PathBinding(XamlIlHelpers.dqx()));
                colorBar.Margin = new Thickness(0d, 0d, 6d, 0d);
                colorBar.VerticalAlignment = VerticalAlignment.Center;

                var ledTag = new Border();
                header.Children.Add(ledTag);
                Grid.SetColumn(ledTag, 1);
                ledTag.Classes.Add("ledTag");
                // The tag sits in an Auto column, so when its bound visibility is false the column
                // shrinks to nothing.
                ledTag.Bind(Visual.IsVisibleProperty, PathBinding(XamlIlHelpers.dqz()));

                var ledText = new TextBlock();
                ledTag.Child = ledText;
                ledText.Bind(TextBlock.TextProperty, PathBinding(XamlIlHelpers.drb()));
                ledText.FontSize = 10d;

                var nameText = new TextBlock();
                header.Children.Add(nameText);
                Grid.SetColumn(nameText, 2);
                nameText.Bind(TextBlock.TextProperty, PathBinding(XamlIlHelpers.drd()));
                nameText.FontSize = 12d;
                nameText.VerticalAlignment = VerticalAlignment.Center;
                nameText.Bind(ToolTip.TipProperty, PathBinding(XamlIlHelpers.drf()));
                // Combined with the star column, long names are cut with an ellipsis instead of
                // pushing the value text off the row; the full text stays reachable through the
                // tooltip bound above.
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;

                var valueText = new TextBlock();
                header.Children.Add(valueText);
                Grid.SetColumn(valueText, 3);
                valueText.Bind(TextBlock.TextProperty, PathBinding(XamlIlHelpers.drh()));
                valueText.FontSize = 12d;
                valueText.Foreground = new ImmutableSolidColorBrush(0xFFAABBD4);
                valueText.VerticalAlignment = VerticalAlignment.Center;

                var slider = new Slider();
                panel.Children.Add(slider);
                slider.Minimum = 0d;
                // The range spans one byte, 0 to 255; with LargeChange 16, sixteen large steps
                // cover it (16 × 16 = 256 values).
                slider.Maximum = 255d;
                slider.Bind(RangeBase.ValueProperty, PathBinding(XamlIlHelpers.drk()));
                slider.SmallChange = 1d;
                slider.LargeChange = 16d;
                // Negative vertical margins pull the slider 10 units into the header above and the
                // range buttons below, tightening the row.
                slider.Margin = new Thickness(0d, -10d, 0d, -10d);

                var ranges = new ItemsControl();
                panel.Children.Add(ranges);
                ranges.Bind(ItemsControl.ItemsSourceProperty, PathBinding(XamlIlHelpers.drm()));
                ranges.Bind(Visual.IsVisibleProperty, PathBinding(XamlIlHelpers.dro()));
                ranges.Margin = new Thickness(0d, 2d, 0d, 0d);
                // The lambda captures serviceProvider, so each panel Build_10 creates receives the
                // provider passed to this build.
                ranges.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_10(serviceProvider));
                // Both template parameters are ignored: the button's bindings resolve against the
                // item, which becomes its DataContext.
                ranges.ItemTemplate = new FuncDataTemplate<RangeButton>((_, _) => (Control)Build_11(serviceProvider));

                return panel;
            }

            public static object Build_10(IServiceProvider serviceProvider)
            {
                var wrapPanel = new WrapPanel();
                // Spacing of 4 on both axes is set at Template priority, below local values.
                wrapPanel.SetValue(WrapPanel.ItemSpacingProperty, 4d, BindingPriority.Template);
                wrapPanel.SetValue(WrapPanel.LineSpacingProperty, 4d, BindingPriority.Template);
                return wrapPanel;
            }

            public static object Build_11(IServiceProvider serviceProvider)
            {
                // The root window is resolved from the service provider so clicks reach its
                // instance handler.
                DmxCreatorWindow window = CreateContext(serviceProvider).RootObject;

                var button = new Button();
                button.Classes.Add("range");
                // The "active" class follows a bound value, letting styles mark the current
                // choice.
                button.BindClass("active", PathBinding(XamlIlHelpers.drq()), null);
                button.Bind(ContentControl.ContentProperty, PathBinding(XamlIlHelpers.drs()));
                button.Bind(ToolTip.TipProperty, PathBinding(XamlIlHelpers.dru()));
                // Passing false means clicks already marked handled by another handler never reach
                // Range_Click.
                button.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(window.Range_Click), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                return button;
            }
        }
    }
}
