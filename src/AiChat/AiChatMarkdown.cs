/*
 * Turns a plain-text reply into a vertical StackPanel of WPF TextBlocks, one row per non-blank
 * line. Render classifies each line by trying the heading, numbered and bullet patterns in that
 * order, and falls back to plain text. Every row's text goes through CreateFormattedTextBlock,
 * which splits it on paired ** markers into normal and semi-bold runs. Rows after the first get a
 * 4-pixel top margin.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

/// <summary>
/// Lightweight, read-only Markdown renderer for AI chat replies (WPF, no extra NuGet deps).
/// Supports: headings ("# ..."), **bold** emphasis, numbered lists ("1. ...") and bulleted
/// lists ("- " / "* " / "• ") with bold segments inside. Anything else is rendered as plain
/// text. Output is WPF framework controls only.
/// </summary>
namespace Ikev2VPN.AiChat
{
    internal static class AiChatMarkdown
    {
        /// <summary>
        /// Group 1 is the label with its '.' or ')' (such as "12)"), and group 2 is the item text.
        /// At least one whitespace character must follow the label, so "3.5 GB" is not a list item.
        /// </summary>
        private static readonly Regex RxNumberedLine = new Regex(@"^\s*(\d+[.)])\s+(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// A '*' needs a following space, so a line starting with "**bold**" is not treated as a
        /// bullet.
        /// </summary>
        private static readonly Regex RxBulletLine = new Regex(@"^\s*[-*•]\s+(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches one to four '#' followed by whitespace; "##### x" does not match and renders as
        /// plain text.
        /// </summary>
        private static readonly Regex RxHeadingLine = new Regex(@"^\s*#{1,4}\s+(.*)$", RegexOptions.Compiled);

        public static UIElement Render(string text, Brush foreground, double fontSize = 12.5)
        {
            var stack = new StackPanel();
            // Null, empty or whitespace-only text gives an empty panel.
            if (string.IsNullOrWhiteSpace(text)) return stack;

            // CRLF and lone CR are normalised to LF before splitting. Blank lines are dropped
            // below, so paragraph gaps collapse into the normal 4-pixel spacing.
            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim().Split('\n');
            var first = true;
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // first is cleared only once a non-blank line is drawn, so the top row never gets
                // a margin.
                var spacing = first ? new Thickness(0) : new Thickness(0, 4, 0, 0);
                first = false;

                var mHeading = RxHeadingLine.Match(line);
                if (mHeading.Success)
                {
                    // Heading text is wrapped in ** so the whole heading is semi-bold and half a
                    // point larger. Inner markers then pair differently: "# a **b** c" becomes
                    // "**a **b** c**", where only "a " and " c" are bold.
                    var tb = CreateFormattedTextBlock("**" + mHeading.Groups[1].Value.Trim() + "**", foreground, fontSize + 0.5);
                    tb.Margin = spacing;
                    stack.Children.Add(tb);
                    continue;
                }

                var mNum = RxNumberedLine.Match(line);
                if (mNum.Success)
                {
                    // The auto-width first column holds the label and the star column holds the
                    // wrapping text, so wrapped lines stay indented past the label.
                    var grid = new Grid { Margin = spacing };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var label = new TextBlock
                    {
                        Text = mNum.Groups[1].Value + " ",
                        Foreground = foreground,
                        FontSize = fontSize,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(2, 0, 4, 0)
                    };
                    Grid.SetColumn(label, 0);

                    var content = CreateFormattedTextBlock(mNum.Groups[2].Value.Trim(), foreground, fontSize);
                    Grid.SetColumn(content, 1);

                    grid.Children.Add(label);
                    grid.Children.Add(content);
                    stack.Children.Add(grid);
                    continue;
                }

                var mBul = RxBulletLine.Match(line);
                if (mBul.Success)
                {
                    var grid = new Grid { Margin = spacing };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // Every bullet marker (-, *, •) is drawn as the same middle dot.
                    var bullet = new TextBlock
                    {
                        Text = "· ",
                        Foreground = foreground,
                        FontSize = fontSize,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(4, 0, 5, 0)
                    };
                    Grid.SetColumn(bullet, 0);

                    var content = CreateFormattedTextBlock(mBul.Groups[1].Value.Trim(), foreground, fontSize);
                    Grid.SetColumn(content, 1);

                    grid.Children.Add(bullet);
                    grid.Children.Add(content);
                    stack.Children.Add(grid);
                    continue;
                }

                var plain = CreateFormattedTextBlock(line.Trim(), foreground, fontSize);
                plain.Margin = spacing;
                stack.Children.Add(plain);
            }
            return stack;
        }

        /// <summary>
        /// Scans left to right for ** pairs. Text before an opener becomes a normal run and text
        /// between opener and closer becomes a semi-bold run, so "a **b** c" yields "a ", bold "b",
        /// " c". An opener with no closer leaves the rest, markers included, as plain text. "****"
        /// gives no run because an empty bold segment is dropped.
        /// </summary>
        private static TextBlock CreateFormattedTextBlock(string line, Brush foreground, double fontSize)
        {
            var tb = new TextBlock
            {
                Foreground = foreground,
                FontSize = fontSize,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = fontSize * 1.48
            };
            if (string.IsNullOrEmpty(line)) return tb;

            var pos = 0;
            while (pos < line.Length)
            {
                var open = line.IndexOf("**", pos, StringComparison.Ordinal);
                if (open < 0)
                {
                    tb.Inlines.Add(new Run(line.Substring(pos)));
                    break;
                }
                var close = line.IndexOf("**", open + 2, StringComparison.Ordinal);
                if (close < 0)
                {
                    // unmatched marker: rest of the line as plain text
                    tb.Inlines.Add(new Run(line.Substring(pos)));
                    break;
                }
                if (open > pos) tb.Inlines.Add(new Run(line.Substring(pos, open - pos)));
                var bold = line.Substring(open + 2, close - (open + 2));
                if (bold.Length > 0) tb.Inlines.Add(new Run(bold) { FontWeight = FontWeights.SemiBold });
                pos = close + 2;
            }
            return tb;
        }
    }
}
