/*
 * Shows a short markdown text (release notes): "#" headings in bold, "- " or "* " lines as
 * bullets, other lines as wrapped paragraphs, with **bold** spans inside a line.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ElneRo.Controls;

public sealed class MarkdownRenderer : ContentControl
{
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownRenderer),
            new PropertyMetadata(null, (d, _) => ((MarkdownRenderer)d).Render()));

    public string? Markdown
    {
        get => (string?)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    private static readonly Regex Bold = new(@"\*\*(.+?)\*\*");

    private void Render()
    {
        var panel = new StackPanel();
        foreach (var raw in (Markdown ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            if (line.StartsWith('#'))
            {
                tb.FontWeight = FontWeights.Bold;
                line = line.TrimStart('#').Trim();
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                tb.Margin = new Thickness(8, 0, 0, 4);
                line = "• " + line[2..];
            }
            int pos = 0;
            foreach (Match m in Bold.Matches(line))
            {
                if (m.Index > pos) tb.Inlines.Add(new Run(line[pos..m.Index]));
                tb.Inlines.Add(new Bold(new Run(m.Groups[1].Value)));
                pos = m.Index + m.Length;
            }
            if (pos < line.Length) tb.Inlines.Add(new Run(line[pos..]));
            panel.Children.Add(tb);
        }
        Content = panel;
    }
}
