/*
 * Fills a TextBlock's inlines from an attached Source string: a fenced code block found by
 * CodeBlockParser becomes highlighted runs from CodeHighlighter, and any other text becomes one
 * plain run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ElneRo.Behaviors
{
    public static class CodeBlockRenderer
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(CodeBlockRenderer),
                new PropertyMetadata(null, OnSourceChanged));

        public static string? GetSource(TextBlock tb) => (string?)tb.GetValue(SourceProperty);
        public static void SetSource(TextBlock tb, string? v) => tb.SetValue(SourceProperty, v);

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock tb) return;
            // Cleared first so a changed or emptied source never leaves old runs behind.
            tb.Inlines.Clear();
            if (e.NewValue is not string s || string.IsNullOrEmpty(s)) return;
            var pr = CodeBlockParser.TryParse(s);
            if (!pr.IsCode) { tb.Inlines.Add(new Run(s)); return; }
            var inlines = CodeHighlighter.BuildInlines(pr.Body, pr.Language);
            foreach (var run in inlines) tb.Inlines.Add(run);
        }
    }
}
