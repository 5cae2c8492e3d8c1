using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using NortaRio.Tools.Audio;
using NortaRio.Tools.Dmx;

namespace NortaRio.Tools.DmxCreator;

public partial class DmxCreatorWindow : Window
{
    /// <summary>
    /// Builds one fixture row in code. Every binding resolves against the row's DataContext, so the
    /// item must expose RowHeight, IsExpanded, PreviewBrush, Name, Subtitle, IsArmed, ShowArm,
    /// ChannelRows and IsSelected.
    /// </summary>
    private Control BuildFixtureRow()
    {
        // RowHeight comes from the item. The header row is fixed at 56 px and the lanes get what is
        // left, so a RowHeight of 56 leaves 0 px for lanes. Borders are drawn only on the right and
        // bottom, so stacked rows share one line.
        var fixtureRow = new Border
        {
            Classes =
            {
                "trackRow"
            },
            [!HeightProperty] = new Binding("RowHeight"),
            BorderBrush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x40FFFFFF),
            BorderThickness = new global::Avalonia.Thickness(0,0,1,1),
            Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
            Child = new Grid { RowDefinitions =
            {
                new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(56, global::Avalonia.Controls.GridUnitType.Pixel)),
                new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star))
            },
            Children =
            {
                new Grid { ColumnDefinitions =
                {
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto))
                },
                [Grid.RowProperty] = 0,
                Margin = new global::Avalonia.Thickness(4,0,8,0),
                Children =
                {
                    new global::Avalonia.Controls.Primitives.ToggleButton
                    {
                        // Exactly one of the two arrows is visible at a time, since one binds
                        // IsExpanded and the other its negation.
                        Classes =
                        {
                            "expand"
                        },
                        [Grid.ColumnProperty] = 0,
                        [!global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Binding("IsExpanded"),
                        BorderThickness = new global::Avalonia.Thickness(0,0,0,0),
                        Width = 22,
                        Height = 28,
                        Padding = new global::Avalonia.Thickness(0,0,0,0),
                        Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
                        [ToolTip.TipProperty] = "Show each channel, to see and draw its level",
                        Content = new global::Avalonia.Controls.Panel { Children =
                        {
                            new global::Avalonia.Controls.TextBlock { Text = "▸", [!IsVisibleProperty] = new Binding("!IsExpanded"), FontSize = 14, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center },
                            new global::Avalonia.Controls.TextBlock { Text = "▾", [!IsVisibleProperty] = new Binding("IsExpanded"), FontSize = 14, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center }
                        }
                        }
                    },
                    new global::Avalonia.Controls.Shapes.Ellipse { [Grid.ColumnProperty] = 1, Width = 18, Height = 18, [!global::Avalonia.Controls.Shapes.Shape.FillProperty] = new Binding("PreviewBrush"), Stroke = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x40FFFFFF), StrokeThickness = 1, Margin = new global::Avalonia.Thickness(4,0,8,0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center },
                    new global::Avalonia.Controls.StackPanel { [Grid.ColumnProperty] = 2, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Children =
                    {
                        // A text box, so the fixture is renamed where its name shows.
                        new global::Avalonia.Controls.TextBox { [!global::Avalonia.Controls.TextBox.TextProperty] = new Binding("Name"), FontSize = 13, FontWeight = global::Avalonia.Media.FontWeight.SemiBold, Background = global::Avalonia.Media.Brushes.Transparent, BorderThickness = new global::Avalonia.Thickness(0), Padding = new global::Avalonia.Thickness(0), MinHeight = 0, [ToolTip.TipProperty] = "Click to rename" },
                        new global::Avalonia.Controls.TextBlock { [!global::Avalonia.Controls.TextBlock.TextProperty] = new Binding("Subtitle"), FontSize = 11, Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFAABBD4), TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis }
                    }
                    },
                    new global::Avalonia.Controls.Primitives.ToggleButton
                    {
                        // Hidden entirely when ShowArm is false, so IsArmed can then only change
                        // from the item side.
                        [Grid.ColumnProperty] = 3,
                        Classes =
                        {
                            "trackToggle",
                            "arm"
                        },
                        Content = "●",
                        Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFF6B6B),
                        [!global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Binding("IsArmed"),
                        [!IsVisibleProperty] = new Binding("ShowArm"),
                        [ToolTip.TipProperty] = "Armed: Record takes this fixture from Art-Net"
                    }
                }
                },
                new global::Avalonia.Controls.ItemsControl
                {
                    // Sits in the star row, so it only has height when the row's RowHeight exceeds 56
                    // px. The template ignores its arguments and builds a fresh lane per channel
                    // item.
                    [Grid.RowProperty] = 1,
                    [!global::Avalonia.Controls.ItemsControl.ItemsSourceProperty] = new Binding("ChannelRows"),
                    [!IsVisibleProperty] = new Binding("IsExpanded"),
                    ItemTemplate = new FuncDataTemplate<FixtureChannelRow>((_, _) => BuildChannelRow())
                }
            }
            }
        };
        // Adds or removes the "selected" style class as IsSelected changes.
        fixtureRow.BindClass("selected", new Binding("IsSelected"), null);
        // Direct and Bubble let presses on the row or its children select it. handledEventsToo is
        // left false, so presses a toggle button has already handled do not reach this handler.
        fixtureRow.AddHandler(InputElement.PointerPressedEvent, FixtureRow_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return fixtureRow;
    }

    /// <summary>
    /// One channel of an expanded fixture, 32 px like PatchedFixture.ChannelHeight: its lane
    /// colour, the LED it belongs to, its name and its DMX slot. A locked channel is dimmed.
    /// </summary>
    private static Control BuildChannelRow()
    {
        var colorBar = new global::Avalonia.Controls.Shapes.Rectangle { Width = 3, Height = 14, Margin = new Thickness(26, 0, 6, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        colorBar.Bind(global::Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("Accent"));

        var ledTag = new Border { Classes = { "ledTag" }, [Grid.ColumnProperty] = 1, Child = new TextBlock { FontSize = 10, [!TextBlock.TextProperty] = new Binding("LedText") } };
        ledTag.Bind(IsVisibleProperty, new Binding("HasLed"));

        var nameText = new TextBlock { [Grid.ColumnProperty] = 2, FontSize = 12, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

        var slotText = new TextBlock { [Grid.ColumnProperty] = 3, FontSize = 11, Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFAABBD4), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        slotText.Bind(TextBlock.TextProperty, new Binding("SlotText"));

        var row = new Grid
        {
            Height = PatchedFixture.ChannelHeight,
            Margin = new Thickness(4, 0, 8, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            Children = { colorBar, ledTag, nameText, slotText }
        };
        // Locked channels can't be drawn on, so they show faded.
        row.Bind(OpacityProperty, new Binding("IsLocked") { Converter = new global::Avalonia.Data.Converters.FuncValueConverter<bool, double>(locked => locked ? 0.45 : 1) });
        return row;
    }
}
