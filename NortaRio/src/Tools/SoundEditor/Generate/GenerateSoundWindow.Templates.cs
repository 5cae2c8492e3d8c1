/*
 * Builds, in code rather than markup, the visuals the sound-generation window shows for each item
 * in its lists: company cards, generator link text, entry summaries, take rows, and voice and
 * model picker entries. Each builder returns a fresh control tree whose text and visibility come
 * from bindings to property names on the item's data context, so one tree shape serves every item
 * it is applied to. Buttons on company cards and take rows are wired to the window's own click
 * handlers, so the built controls keep no state of their own.
 */
using NortaRio.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NortaRio.Tools.SoundEditor.Generate;

public partial class GenerateSoundWindow : Window
{
    /// <summary>
    /// Both lambda arguments are ignored, so every SoundCompany gets a new card and its values
    /// reach the card only through the bindings inside BuildCompanyCard.
    /// </summary>
    private IDataTemplate CreateCompanyTemplate()
    {
        return new FuncDataTemplate<SoundCompany>((_, _) => BuildCompanyCard());
    }

    private Control BuildCompanyCard()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromArgb(255, 10, 31, 66)),
            CornerRadius = new CornerRadius(4, 4, 4, 4),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6)
        };

        // The star column takes the remaining width for the wrapping name and the Auto column
        // sizes to the buttons, so a long company name wraps instead of pushing the buttons out of
        // view.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };
        card.Child = grid;

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // Binds to the Company property of the item, not to the item itself.
        nameText.Bind(TextBlock.TextProperty, new Binding("Company"));
        textPanel.Children.Add(nameText);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // Column 1 is the Auto column; textPanel has no column set and so stays in column 0.
        Grid.SetColumn(buttonPanel, 1);
        grid.Children.Add(buttonPanel);

        var websiteButton = new Button
        {
            Content = "Website",
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        websiteButton.Click += OpenCompanyWebsite_Click;
        // The button is hidden whenever HasWebsite is false, and its tooltip shows the bound
        // Website value itself.
        websiteButton.Bind(Visual.IsVisibleProperty, new Binding("HasWebsite"));
        websiteButton.Bind(ToolTip.TipProperty, new Binding("Website"));
        buttonPanel.Children.Add(websiteButton);

        var emailButton = new Button
        {
            Content = "Email",
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        emailButton.Click += EmailCompany_Click;
        emailButton.Bind(Visual.IsVisibleProperty, new Binding("HasEmail"));
        // Unlike the website button, this tooltip is fixed text rather than a binding.
        ToolTip.SetTip(emailButton, "Write to them in your email program");
        buttonPanel.Children.Add(emailButton);

        return card;
    }

    /// <summary>
    /// Static because it reads nothing from the window; its content comes only from GeneratorUrl
    /// and BuySoundsUrl on whatever data context it is given.
    /// </summary>
    private static Control BuildGeneratorLinks()
    {
        var panel = new StackPanel();

        var generatorText = new TextBlock();
        generatorText.Bind(TextBlock.TextProperty, new Binding("GeneratorUrl"));
        panel.Children.Add(generatorText);

        var buySoundsText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.FromArgb(255, 136, 153, 176))
        };
        buySoundsText.Bind(TextBlock.TextProperty, new Binding("BuySoundsUrl"));
        // The converter hides the smaller second line when BuySoundsUrl is null or empty, so no
        // blank line is left under the generator text.
        buySoundsText.Bind(Visual.IsVisibleProperty, new Binding("BuySoundsUrl") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(buySoundsText);

        return panel;
    }

    /// <summary>
    /// Static and state-free like BuildGeneratorLinks; the description wraps, while the title stays
    /// on one line.
    /// </summary>
    private static Control BuildEntrySummary()
    {
        var panel = new StackPanel();

        var titleText = new TextBlock();
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(titleText);

        var descriptionText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(Color.FromArgb(255, 136, 153, 176)),
            TextWrapping = TextWrapping.Wrap
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        panel.Children.Add(descriptionText);

        return panel;
    }

    /// <summary>
    /// One take in the Takes list: Play/Stop, its title and length, a Saved mark once kept, and
    /// Use Voice.
    /// </summary>
    private Control BuildTakeItem()
    {
        // MinWidth keeps the button from resizing when its bound PlayText changes between labels.
        var playButton = new Button
        {
            MinWidth = 58,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        playButton.Bind(ContentControl.ContentProperty, new Binding("PlayText"));
        playButton.Click += PlayTake_Click;

        var titleText = new TextBlock { FontWeight = FontWeight.SemiBold };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Colors are packed ARGB values; the leading 0xFF byte makes each fully opaque.
        var lengthText = new TextBlock { Foreground = new ImmutableSolidColorBrush(0xFFB7B7BA) };
        lengthText.Bind(TextBlock.TextProperty, new Binding("LengthText"));
        // The text is fixed; only its visibility follows IsSaved.
        var savedText = new TextBlock { Foreground = new ImmutableSolidColorBrush(0xFF9AD59A), Text = "Saved" };
        savedText.Bind(Visual.IsVisibleProperty, new Binding("IsSaved"));
        var textPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { titleText, lengthText, savedText }
        };
        // The row grid uses "Auto,*,Auto": the play button sits in column 0 by default, this text
        // in the star column, and the use button in column 2, so the title and length take
        // whatever width the two buttons leave.
        Grid.SetColumn(textPanel, 1);

        var useButton = new Button
        {
            Classes = { "magic" },
            Content = "Use Voice",
            Padding = new Thickness(12, 6)
        };
        ToolTip.SetTip(useButton, "Save this voice and give it lines under Character Voice. Takes a voice slot.");
        useButton.Click += UseTake_Click;
        Grid.SetColumn(useButton, 2);

        return new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF2F2F32),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { playButton, textPanel, useButton }
            }
        };
    }

    /// <summary>A voice in the picker: its name, then its "accent, sex, use case" line.</summary>
    private static Control BuildVoiceItem() => BuildNameAndDetail("Name", "Details");

    /// <summary>A model in the picker: its name, then what it is good for.</summary>
    private static Control BuildModelItem() => BuildNameAndDetail("Name", "Description");

    /// <summary>
    /// Shared by the voice and model items, which pass different detail paths (for example "Name"
    /// and "Details"). The detail line is trimmed with an ellipsis rather than wrapped, so each
    /// picker entry stays two lines tall.
    /// </summary>
    private static Control BuildNameAndDetail(string namePath, string detailPath)
    {
        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding(namePath));
        var detailText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF8899B0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detailText.Bind(TextBlock.TextProperty, new Binding(detailPath));
        return new StackPanel { Children = { nameText, detailText } };
    }
}
