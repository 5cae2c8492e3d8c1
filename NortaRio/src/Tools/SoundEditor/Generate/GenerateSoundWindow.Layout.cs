/*
 * Builds the whole sound-generation window in code. Every changing value comes through a data
 * binding by property name against the window's DataContext, and button clicks go to handler
 * methods of the partial class. InitializeComponent sets the window properties, adds styles,
 * creates one sound-company item template, and stacks a header, a body and a footer in a three-row
 * grid. The body puts a key-setup panel and a tabbed generation area in the same Panel cell, and
 * their IsVisible bindings to NotConnected and IsConnected decide which one shows. Each Build
 * method returns a finished subtree, and small static helpers make the repeated labels, hints,
 * brushes and cursors.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using NortaRio.Tools.Audio.Generation;

namespace NortaRio.Tools.SoundEditor.Generate;

public partial class GenerateSoundWindow : Window
{
    /// <summary>
    /// Base for asset URIs. A path with a leading slash resolves from the root of this base, so
    /// "/Assets/icon.ico" becomes the Assets/icon.ico resource under it.
    /// </summary>
    private static readonly Uri AssetBase = new("avares://NortaRio/");

    /// <summary>
    /// The company template is built once, given to both Find a Human panels and also registered in
    /// the window resources under "SoundCompany". The grid's Auto,*,Auto rows give the header and
    /// footer their natural height and leave the rest to the body. At the 560 minimum height the
    /// body shrinks and its scroll viewers take over. AssetLoader.Open throws when the icon
    /// resource isn't there, and that stops the window from being built.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Generate a Sound";
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetBase, "/Assets/icon.ico")));
        Width = 580;
        Height = 700;
        MinWidth = 500;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanMinimize = false;
        ShowInTaskbar = false;
        RequestedThemeVariant = ThemeVariant.Dark;
        Background = SolidBrush(0xFF051837);

        AddStyles();

        var soundCompanyTemplate = CreateCompanyTemplate();
        Resources.Add("SoundCompany", soundCompanyTemplate);

        var header = BuildHeader();
        Grid.SetRow(header, 0);

        var body = new Panel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                BuildSetupPanel(soundCompanyTemplate),
                BuildTabs(soundCompanyTemplate),
            },
        };
        Grid.SetRow(body, 1);

        var footer = BuildFooter();
        Grid.SetRow(footer, 2);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(18, 14),
            Children = { header, body, footer },
        };
    }

    /// <summary>
    /// Registers window-level styles. Any control created below with the "magic", "label" or "hint"
    /// class picks them up, and local values set on a control win over these setters.
    /// </summary>
    private void AddStyles()
    {
        // Base look for the primary buttons, Connect and Generate.
        Styles.Add(new Style(x => x.OfType<Button>().Class("magic"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF5B2A86)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)),
                new Setter(InputElement.CursorProperty, HandCursor()),
            },
        });
        // Hover and pressed colours target the ContentPresenter inside the button template. The
        // theme's pointer-over and pressed styles set the background there, which would hide a
        // change made only to Button.Background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("magic").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, SolidBrush(0xFF7440A8)) },
        });
        // Same approach as hover, with a darker colour while the button is held down.
        Styles.Add(new Style(x => x.OfType<Button>().Class("magic").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, SolidBrush(0xFF4A2170)) },
        });
        // Section headings. The 12-pixel top and 4-pixel bottom margins space each field from the
        // one before it.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, SolidBrush(0xFFAABBD4)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 4)),
            },
        });
        // Small wrapped text explaining the field above it.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hint"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, SolidBrush(0xFF8899B0)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0)),
            },
        });
    }

    /// <summary>
    /// A title row with an icon, then an account line with a Change key button that shows only
    /// while IsConnected, then a warning that shows only while IsFreePlan. The warning's local
    /// Foreground overrides the colour from the "hint" style but keeps its size, wrapping and
    /// margin.
    /// </summary>
    private StackPanel BuildHeader()
    {
        // Wraps so that a long AccountText stays in the star column and doesn't push the button
        // out of its Auto column.
        var accountText = new TextBlock
        {
            Foreground = SolidBrush(0xFFAABBD4),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("AccountText"),
        };

        // Link-styled button. The brush's leading alpha byte is zero, which makes its background
        // transparent.
        var changeKeyButton = new Button
        {
            Content = "Change key",
            Background = SolidBrush(0x00FFFFFF),
            Foreground = SolidBrush(0xFF8FC8FF),
            Padding = new Thickness(6, 2),
            FontSize = 12,
            Cursor = HandCursor(),
        };
        // The column is stored on the button as an attached value and is read once the button is
        // placed in the account grid below. Column 1 is that grid's Auto column.
        Grid.SetColumn(changeKeyButton, 1);
        ToolTip.SetTip(changeKeyButton, "Forget this key on this computer and use another");
        // Disconnect_Click handles forgetting the stored key.
        changeKeyButton.Click += Disconnect_Click;

        return new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new StackPanel
                {
                    // Puts the icon and title side by side, 10 pixels apart.
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new Avalonia.Svg.Skia.Svg(AssetBase) { Path = "/Assets/svg/sparkles.svg", Width = 30, Height = 30 },
                        new TextBlock
                        {
                            Text = "Generate a Sound",
                            FontSize = 20,
                            FontWeight = FontWeight.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
                    Children = { accountText, changeKeyButton },
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    Foreground = SolidBrush(0xFFFFB347),
                    Text = "Free plan audio can't be used commercially, such as at a haunt that sells tickets. ElevenLabs' Starter plan and up allow it.",
                    [!Visual.IsVisibleProperty] = new Binding("IsFreePlan"),
                },
            },
        };
    }

    /// <summary>
    /// Step-by-step key entry, shown while NotConnected. It sits in a ScrollViewer so it stays
    /// usable at the window's minimum size. It ends with a collapsed Find a Human expander that
    /// appears only when HasCompanies is true.
    /// </summary>
    private ScrollViewer BuildSetupPanel(IDataTemplate soundCompanyTemplate)
    {
        // OpenCreateKey_Click handles this button.
        var openKeysButton = new Button
        {
            Content = "Open ElevenLabs API Keys",
            Cursor = HandCursor(),
            Margin = new Thickness(0, 6, 0, 0),
        };
        openKeysButton.Click += OpenCreateKey_Click;

        // Masked key input. Text binds two-way to ApiKeyInput. RevealPassword shares RevealKey
        // with the Show toggle, so checking the toggle unmasks the text and unchecking it masks
        // the text again.
        var apiKeyBox = new TextBox
        {
            PasswordChar = '•',
            Watermark = "sk_...",
            [!TextBox.TextProperty] = new Binding("ApiKeyInput"),
            [!TextBox.RevealPasswordProperty] = new Binding("RevealKey"),
        };

        // The toggle's checked state writes RevealKey, the same property that drives the key box's
        // RevealPassword.
        var showKeyToggle = new ToggleButton
        {
            Content = "Show",
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = HandCursor(),
            [!ToggleButton.IsCheckedProperty] = new Binding("RevealKey"),
        };
        // Puts the toggle in the Auto column beside the stretching key box.
        Grid.SetColumn(showKeyToggle, 1);

        // Enabled only while CanConnect is true. The spinner inside it shows while IsConnecting.
        var connectButton = new Button
        {
            Classes = { "magic" },
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(14, 7),
            [!InputElement.IsEnabledProperty] = new Binding("CanConnect"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new ProgressBar
                    {
                        // MinWidth is set along with Width because a larger MinWidth from a style
                        // would otherwise win over the 16-pixel Width.
                        IsIndeterminate = true,
                        Width = 16,
                        MinWidth = 16,
                        [!Visual.IsVisibleProperty] = new Binding("IsConnecting"),
                    },
                    new TextBlock { Text = "Connect" },
                },
            },
        };
        // Connect_Click runs the connection attempt.
        connectButton.Click += Connect_Click;

        // Hides through NotConnected, while the tab control, shown through IsConnected, uses the
        // same body cell.
        return new ScrollViewer
        {
            [!Visual.IsVisibleProperty] = new Binding("NotConnected"),
            Content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        // Wrapping keeps the intro paragraph inside the window width.
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = SolidBrush(0xFFCCCCCC),
                        Text = "Design voices, make character lines and create sound effects with your own ElevenLabs account. Everything made uses your ElevenLabs credits.",
                    },
                    StepLabel("1. Make an API key on ElevenLabs"),
                    new TextBlock
                    {
                        Classes = { "hint" },
                        Margin = new Thickness(0),
                        Text = "Name it NortaRio and give it these permissions: Text to Speech, Voice Generation, Voices (read and write), Sound Effects and User (read). Setting a monthly credit limit on the key keeps spending in check.",
                    },
                    openKeysButton,
                    StepLabel("2. Paste the key here"),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children = { apiKeyBox, showKeyToggle },
                    },
                    connectButton,
                    Hint("The key is kept in this computer's secure storage and only ever sent to ElevenLabs. To disconnect NortaRio completely, delete the key on ElevenLabs."),
                    new Expander
                    {
                        Header = "Find a Human",
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Margin = new Thickness(0, 14, 0, 0),
                        [!Visual.IsVisibleProperty] = new Binding("HasCompanies"),
                        Content = BuildFindHumanPanel(soundCompanyTemplate),
                    },
                },
            },
        };
    }

    /// <summary>
    /// Generation area, shown while IsConnected. SelectedIndex binds two-way to SelectedTab, so
    /// index 0 is Character Voice, 1 is Create a Character, 2 is Sound Effect and 3 is Find a
    /// Human. The view model can switch tabs by setting that number. Hiding the last tab through
    /// HasCompanies doesn't change these indices.
    /// </summary>
    private TabControl BuildTabs(IDataTemplate soundCompanyTemplate)
    {
        // A second panel instance is needed because a control can have only one parent, and the
        // setup panel's expander already holds the first one.
        var findHumanPanel = BuildFindHumanPanel(soundCompanyTemplate);
        // Adds top spacing to this copy only. The expander copy gets its spacing from the
        // expander's own margin.
        findHumanPanel.Margin = new Thickness(0, 12, 0, 0);

        return new TabControl
        {
            Padding = new Thickness(0, 8, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedTab"),
            Items =
            {
                new TabItem
                {
                    // Each tab's content sits in its own ScrollViewer, so a long form scrolls
                    // inside the tab and the footer stays in view.
                    Header = "Character Voice",
                    FontSize = 15,
                    Content = new ScrollViewer { Content = BuildCharacterVoicePanel() },
                },
                new TabItem
                {
                    Header = "Create a Character",
                    FontSize = 15,
                    Content = new ScrollViewer { Content = BuildCreateCharacterPanel() },
                },
                new TabItem
                {
                    Header = "Sound Effect",
                    FontSize = 15,
                    Content = new ScrollViewer { Content = BuildSoundEffectPanel() },
                },
                new TabItem
                {
                    Header = "Find a Human",
                    FontSize = 15,
                    [!Visual.IsVisibleProperty] = new Binding("HasCompanies"),
                    Content = new ScrollViewer { Content = findHumanPanel },
                },
            },
        };
    }

    /// <summary>
    /// Voice picker, model picker and the line to speak. Both item templates ignore their arguments
    /// and build a fresh control for each entry. The combo box then sets that entry as the
    /// control's DataContext, and the control's bindings resolve against it.
    /// </summary>
    private StackPanel BuildCharacterVoicePanel()
    {
        // PlaceholderText shows whenever SelectedVoice is null, for example when Voices is empty.
        // PlacementText at the bottom is a read-only hint supplied by the view model.
        return new StackPanel
        {
            Children =
            {
                Label("Voice"),
                new ComboBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    PlaceholderText = "No characters yet, make one under Create a Character",
                    ItemTemplate = new FuncDataTemplate<ElevenLabsVoice>((_, _) => BuildVoiceItem()),
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Voices"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedVoice"),
                },
                Hint("Characters you make under Create a Character show up here, along with any voices on your ElevenLabs account."),
                Label("Model"),
                new ComboBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ItemTemplate = new FuncDataTemplate<ElevenLabsModel>((_, _) => BuildModelItem()),
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Models"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedModel"),
                },
                Label("What should they say?"),
                new TextBox
                {
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    Height = 120,
                    Watermark = "[whispers] You shouldn't have come here... [evil laugh]",
                    [!TextBox.TextProperty] = new Binding("SpeechText"),
                },
                BoundHint("PlacementText"),
            },
        };
    }

    /// <summary>
    /// A description box with a bound count line under it, then a Takes section that shows only
    /// while HasTakes is true. Each VoiceTakeViewModel in Takes gets a control from BuildTakeItem.
    /// </summary>
    private StackPanel BuildCreateCharacterPanel()
    {
        // DescriptionCountText fills the hint line under the description box.
        return new StackPanel
        {
            Children =
            {
                Label("Describe the character"),
                new TextBox
                {
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    Height = 70,
                    Watermark = "An ancient swamp witch in her nineties. Raspy, cracked voice, slow and menacing, with a wicked cackle. Old recording quality.",
                    [!TextBox.TextProperty] = new Binding("VoiceDescription"),
                },
                BoundHint("DescriptionCountText"),
                new StackPanel
                {
                    Margin = new Thickness(0, 14, 0, 0),
                    Spacing = 6,
                    [!Visual.IsVisibleProperty] = new Binding("HasTakes"),
                    Children =
                    {
                        new TextBlock { Text = "Takes", FontSize = 13, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Classes = { "hint" },
                            Margin = new Thickness(0, -2, 0, 2),
                            Text = "Each take says a sample so you can hear the voice. Use Voice saves it to your ElevenLabs voices and takes you to Character Voice to give it lines.",
                        },
                        new ItemsControl
                        {
                            ItemTemplate = new FuncDataTemplate<VoiceTakeViewModel>((_, _) => BuildTakeItem()),
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Takes"),
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// The sound-effect prompt, with an optional length, a loop flag and a prompt-influence slider,
    /// each bound two-way to the view model.
    /// </summary>
    private StackPanel BuildSoundEffectPanel()
    {
        // MinWidth 44 reserves room in the Auto column, so a shorter LengthText doesn't make the
        // column narrower and shift the slider.
        var durationText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            MinWidth = 44,
            [!TextBlock.TextProperty] = new Binding("LengthText"),
        };
        // Column 1 is the Auto column next to the length slider.
        Grid.SetColumn(durationText, 1);

        // Bottom alignment with a 4-pixel bottom margin lines this value up with the heading
        // beside it. That heading's "label" style also has a 4-pixel bottom margin above its
        // 12-pixel top margin.
        var influenceText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 4),
            [!TextBlock.TextProperty] = new Binding("InfluenceText"),
        };
        // Column 1 of the heading grid, right of the label, which stays in the default column 0.
        Grid.SetColumn(influenceText, 1);

        // The range is 0 to 1 with no tick snapping, so a drag can land on any value. SmallChange
        // and LargeChange only set the 0.05 keyboard step and the 0.25 track-click step.
        var influenceSlider = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            SmallChange = 0.05,
            LargeChange = 0.25,
            [!RangeBase.ValueProperty] = new Binding("PromptInfluence"),
        };
        // Tooltip on the influence slider itself.
        ToolTip.SetTip(influenceSlider, "Creative adds its own variations; Literal sticks to exactly what's described");

        return new StackPanel
        {
            Children =
            {
                Label("Describe the sound"),
                new TextBox
                {
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    Height = 100,
                    Watermark = "Heavy iron chains dragging slowly across a stone dungeon floor",
                    [!TextBox.TextProperty] = new Binding("SoundDescription"),
                },
                new CheckBox
                {
                    Content = "Choose the length",
                    Margin = new Thickness(0, 12, 0, 0),
                    [!ToggleButton.IsCheckedProperty] = new Binding("ChooseLength"),
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    [!Visual.IsVisibleProperty] = new Binding("ChooseLength"),
                    Children =
                    {
                        new Slider
                        {
                            // Half-second steps from 0.5 to 30 seconds. With snapping on, a drag
                            // to 7.3 lands on 7.5, the nearest tick. ChooseLength drives both the
                            // checkbox and this row's visibility, so the row appears as soon as
                            // the box is checked.
                            Minimum = 0.5,
                            Maximum = 30,
                            SmallChange = 0.5,
                            LargeChange = 5,
                            TickFrequency = 0.5,
                            IsSnapToTickEnabled = true,
                            [!RangeBase.ValueProperty] = new Binding("LengthSeconds"),
                        },
                        durationText,
                    },
                },
                new CheckBox
                {
                    Content = "Seamless loop, for ambience that plays on repeat",
                    Margin = new Thickness(0, 6, 0, 0),
                    [!ToggleButton.IsCheckedProperty] = new Binding("Loop"),
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        Label("How closely to follow the description"),
                        influenceText,
                    },
                },
                influenceSlider,
                Hint("Lower lets ElevenLabs add its own ideas; higher follows the description word for word."),
            },
        };
    }

    /// <summary>
    /// Static because it uses only its argument and static helpers. It is called twice and builds
    /// new controls each time. The shared template makes one control for each item in Companies.
    /// </summary>
    private static StackPanel BuildFindHumanPanel(IDataTemplate soundCompanyTemplate)
    {
        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    // The local Margin replaces the hint style's 4-pixel top margin, so this text
                    // sits flush at the top of the panel.
                    Classes = { "hint" },
                    Margin = new Thickness(0, 0, 0, 4),
                    Text = "FentaVel encourages the use of humans in art. If you need audio for a product you are selling we hope you will use a human.",
                },
                new ItemsControl
                {
                    ItemTemplate = soundCompanyTemplate,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Companies"),
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    Margin = new Thickness(0, 10, 0, 4),
                    Text = "To be added or removed from this list contact us at support@fentavel.example",
                },
            },
        };
    }

    /// <summary>
    /// The footer has an error line and a status line, then a row with the cost text on the left
    /// and the actions on the right. That row shows only while ShowGenerateBar is true.
    /// </summary>
    private StackPanel BuildFooter()
    {
        // Visible only while IsGenerating, together with the spinner.
        var cancelButton = new Button
        {
            Content = "Cancel",
            Cursor = HandCursor(),
            [!Visual.IsVisibleProperty] = new Binding("IsGenerating"),
        };
        // Cancel_Click handles the cancel request.
        cancelButton.Click += Cancel_Click;

        // Enabled by CanGenerate. Its caption comes from GenerateText.
        var generateButton = new Button
        {
            Classes = { "magic" },
            Padding = new Thickness(16, 8),
            [!InputElement.IsEnabledProperty] = new Binding("CanGenerate"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new Avalonia.Svg.Skia.Svg(AssetBase) { Path = "/Assets/svg/sparkles.svg", Width = 18, Height = 18 },
                    new TextBlock
                    {
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("GenerateText"),
                    },
                },
            },
        };
        ToolTip.SetTip(generateButton, "Uses your ElevenLabs credits");
        // Generate_Click handles the request.
        generateButton.Click += Generate_Click;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new ProgressBar
                {
                    // Indeterminate because no progress amount is bound. It only signals that work
                    // is running.
                    IsIndeterminate = true,
                    Width = 80,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Visual.IsVisibleProperty] = new Binding("IsGenerating"),
                },
                cancelButton,
                generateButton,
            },
        };
        // Puts the actions in the Auto column so the cost text takes the remaining width.
        Grid.SetColumn(actions, 1);

        // The error and status lines stack above the action row, and each collapses when it has
        // nothing to show. Status visibility goes through StringConverters.IsNotNullOrEmpty, so a
        // null or empty Status hides its line.
        return new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new TextBlock
                {
                    // Visibility follows HasError, separately from the Error text itself.
                    Foreground = SolidBrush(0xFFFF8A80),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    [!TextBlock.TextProperty] = new Binding("Error"),
                    [!Visual.IsVisibleProperty] = new Binding("HasError"),
                },
                new TextBlock
                {
                    Foreground = SolidBrush(0xFFCCCCCC),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    [!TextBlock.TextProperty] = new Binding("Status"),
                    [!Visual.IsVisibleProperty] = new Binding("Status") { Converter = StringConverters.IsNotNullOrEmpty },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    [!Visual.IsVisibleProperty] = new Binding("ShowGenerateBar"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The cost text fills the star column to the left of the actions.
                            Foreground = SolidBrush(0xFFAABBD4),
                            FontSize = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TextBlock.TextProperty] = new Binding("CostText"),
                        },
                        actions,
                    },
                },
            },
        };
    }

    /// <summary>
    /// Heading text with the "label" style.
    /// </summary>
    private static TextBlock Label(string text) => new() { Classes = { "label" }, Text = text };

    /// <summary>
    /// Step headings reuse the label style but set size 13 and white locally. Local values beat the
    /// style's size 12 and muted colour.
    /// </summary>
    private static TextBlock StepLabel(string text) => new()
    {
        Classes = { "label" },
        Text = text,
        FontSize = 13,
        Foreground = SolidBrush(0xFFFFFFFF),
    };

    /// <summary>
    /// Hint with fixed text.
    /// </summary>
    private static TextBlock Hint(string text) => new() { Classes = { "hint" }, Text = text };

    /// <summary>
    /// Hint whose text comes from the given property path, for values that change, such as
    /// PlacementText.
    /// </summary>
    private static TextBlock BoundHint(string path) => new()
    {
        Classes = { "hint" },
        [!TextBlock.TextProperty] = new Binding(path),
    };

    /// <summary>
    /// Takes a 32-bit ARGB value and returns an immutable brush.
    /// </summary>
    private static IBrush SolidBrush(uint color) => new ImmutableSolidColorBrush(color);

    /// <summary>
    /// Makes a new hand cursor on every call.
    /// </summary>
    private static Cursor HandCursor() => new(StandardCursorType.Hand);
}
