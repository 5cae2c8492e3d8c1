/*
 * Converts a subset of Markdown into an Avalonia control tree: a vertical StackPanel whose
 * children are paragraphs, fenced code blocks, headings, rules and bullet or numbered list items.
 * Render walks the text line by line and collects consecutive plain lines into a paragraph buffer,
 * which is flushed when a blank line or a block element appears. All text except code blocks goes
 * through CreateText, which splits it into Runs for bold, italic, inline code and link labels.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text;
using System.Text.RegularExpressions;

namespace NortaRio.Utils;

public static class MarkdownRenderer
{
    private static readonly FontFamily MonoFont = new("Consolas, Menlo, monospace");
    private static readonly IBrush CodeBackground = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));

    /// <summary>
    /// Matches one to six hashes followed by whitespace; group 1 gives the level and group 2 the
    /// heading text.
    /// </summary>
    private static readonly Regex HeadingRegex = new(@"^(#{1,6})\s+(.*)$");
    private static readonly Regex BulletRegex = new(@"^(\s*)[-*+]\s+(.*)$");
    private static readonly Regex NumberedRegex = new(@"^(\s*)(\d+)[.)]\s+(.*)$");
    /// <summary>
    /// Matches three or more of the same character (-, * or _), optionally separated by spaces, for
    /// example "---" or "* * *".
    /// </summary>
    private static readonly Regex RuleRegex = new(@"^\s*([-*_])(\s*\1){2,}\s*$");
    /// <summary>
    /// Bold is tried before the single-star italic, so "**x**" becomes bold rather than italic
    /// around stars. The lazy quantifiers keep two bold spans on one line separate. For links only
    /// the bracketed label is kept, and the URL is dropped.
    /// </summary>
    private static readonly Regex InlineRegex = new(@"\*\*(?<bold>.+?)\*\*|__(?<bold>.+?)__|`(?<code>[^`]+)`|\[(?<link>[^\]]+)\]\([^)]*\)|\*(?<italic>[^*]+)\*");

    public static Control Render(string markdown, double fontSize = 13)
    {
        StackPanel root = new() { Spacing = 4 };
        StringBuilder paragraph = new();

        void FlushParagraph()
        {
            if (paragraph.Length == 0)
                return;

            root.Children.Add(CreateText(paragraph.ToString(), fontSize));
            paragraph.Clear();
        }

        // Normalising CRLF keeps a stray \r from ending up at the end of captured text.
        string[] lines = markdown.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line))
            {
                FlushParagraph();
                continue;
            }

            // Lines after an opening fence are taken verbatim until a closing fence or the end of
            // input, so an unclosed fence turns the rest of the document into code. For ["```",
            // "a", "```"], i moves to 1, "a" is collected and the loop stops at 2, then the loop's
            // i++ steps past the closing fence. Text after the backticks is ignored.
            if (line.TrimStart().StartsWith("```"))
            {
                FlushParagraph();
                List<string> codeLines = [];
                i++;
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```"))
                    codeLines.Add(lines[i++]);

                root.Children.Add(new Border
                {
                    Background = CodeBackground,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 6),
                    Child = new SelectableTextBlock
                    {
                        Text = string.Join("\n", codeLines),
                        FontFamily = MonoFont,
                        FontSize = fontSize - 1,
                        TextWrapping = TextWrapping.Wrap
                    }
                });
                continue;
            }

            Match heading = HeadingRegex.Match(line);
            if (heading.Success)
            {
                FlushParagraph();
                int level = heading.Groups[1].Value.Length;
                // The size grows by max(0, 6 - 2 × level): with a base of 13, level 1 gives 17,
                // level 2 gives 15, and level 3 and deeper stay at 13.
                SelectableTextBlock headingText = CreateText(heading.Groups[2].Value, fontSize + Math.Max(0, 6 - level * 2));
                headingText.FontWeight = FontWeight.Bold;
                // The top gap is skipped when the heading is the first element, so the output does
                // not start with empty space.
                headingText.Margin = new Thickness(0, root.Children.Count > 0 ? 10 : 0, 0, 2);
                root.Children.Add(headingText);
                continue;
            }

            // Rules are checked before bullets so that "- - -" becomes a separator rather than a
            // list item with "- -" as its text.
            if (RuleRegex.IsMatch(line))
            {
                FlushParagraph();
                root.Children.Add(new Separator { Margin = new Thickness(0, 4) });
                continue;
            }

            Match bullet = BulletRegex.Match(line);
            if (bullet.Success)
            {
                FlushParagraph();
                root.Children.Add(CreateListItem("•", bullet.Groups[2].Value, bullet.Groups[1].Value.Length, fontSize));
                continue;
            }

            Match numbered = NumberedRegex.Match(line);
            if (numbered.Success)
            {
                FlushParagraph();
                // The number from the source is kept and always shown with ".", even when the
                // source used ")"; items are not renumbered.
                root.Children.Add(CreateListItem(numbered.Groups[2].Value + ".", numbered.Groups[3].Value, numbered.Groups[1].Value.Length, fontSize));
                continue;
            }

            // Consecutive plain lines are trimmed and joined with one space, so soft-wrapped
            // source lines form a single paragraph.
            if (paragraph.Length > 0)
                paragraph.Append(' ');
            paragraph.Append(line.Trim());
        }
        FlushParagraph();

        return root;
    }

    private static Control CreateListItem(string marker, string content, int indent, double fontSize)
    {
        // Each leading whitespace character adds 6 to a base margin of 4, so an item indented by
        // two spaces starts at 16.
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(4 + indent * 6, 0, 0, 0)
        };
        TextBlock bullet = new() { Text = marker, FontSize = fontSize, Margin = new Thickness(0, 0, 6, 0) };
        SelectableTextBlock body = CreateText(content, fontSize);
        Grid.SetColumn(body, 1);
        grid.Children.Add(bullet);
        grid.Children.Add(body);
        return grid;
    }

    private static SelectableTextBlock CreateText(string text, double fontSize)
    {
        SelectableTextBlock block = new()
        {
            FontSize = fontSize,
            TextWrapping = TextWrapping.Wrap,
            Inlines = []
        };

        // index marks the end of the previous match, and the text between matches is added as
        // plain Runs. Markup inside a matched span is not parsed again, and unmatched markers stay
        // as literal text.
        int index = 0;
        foreach (Match match in InlineRegex.Matches(text))
        {
            if (match.Index > index)
                block.Inlines.Add(new Run(text.Substring(index, match.Index - index)));

            if (match.Groups["bold"].Success)
                block.Inlines.Add(new Run(match.Groups["bold"].Value) { FontWeight = FontWeight.Bold });
            else if (match.Groups["italic"].Success)
                block.Inlines.Add(new Run(match.Groups["italic"].Value) { FontStyle = FontStyle.Italic });
            else if (match.Groups["code"].Success)
                block.Inlines.Add(new Run(match.Groups["code"].Value) { FontFamily = MonoFont, Background = CodeBackground });
            else if (match.Groups["link"].Success)
                block.Inlines.Add(new Run(match.Groups["link"].Value) { TextDecorations = TextDecorations.Underline });

            index = match.Index + match.Length;
        }

        if (index < text.Length)
            block.Inlines.Add(new Run(text.Substring(index)));

        return block;
    }
}
