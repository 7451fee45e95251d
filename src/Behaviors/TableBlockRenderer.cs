/*
 * Fills a Grid from an attached Source string holding a sheet block: one column and row per cell
 * of the parsed table, sized by the stored widths and heights, with the highlighted row and column
 * painted with TableHighlightBrush and thin LineBrush cell borders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElneRo.Behaviors
{
    public static class TableBlockRenderer
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(TableBlockRenderer),
                new PropertyMetadata(null, OnSourceChanged));

        public static string? GetSource(Grid g) => (string?)g.GetValue(SourceProperty);
        public static void SetSource(Grid g, string? v) => g.SetValue(SourceProperty, v);

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Grid grid) return;
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            var t = TableBlockParser.TryParse(e.NewValue as string);
            if (!t.IsTable || t.Rows.Count == 0) return;
            int cols = 0;
            foreach (var r in t.Rows) cols = System.Math.Max(cols, r.Count);
            for (int c = 0; c < cols; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = t.ColWidths is { } w && c < w.Count && w[c] > 0 ? new GridLength(w[c]) : GridLength.Auto
                });
            for (int r = 0; r < t.Rows.Count; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition
                {
                    Height = t.RowHeights is { } h && r < h.Count && h[r] > 0 ? new GridLength(h[r]) : GridLength.Auto
                });
                for (int c = 0; c < cols; c++)
                {
                    var cell = new Border
                    {
                        BorderThickness = new Thickness(c == 0 ? 0 : 1, r == 0 ? 0 : 1, 0, 0),
                        Padding = new Thickness(6, 3, 6, 3),
                        Child = new TextBlock { Text = c < t.Rows[r].Count ? t.Rows[r][c] : "", TextWrapping = TextWrapping.Wrap },
                    };
                    cell.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                    if (r == t.HighlightRow || c == t.HighlightCol)
                        cell.SetResourceReference(Border.BackgroundProperty, "TableHighlightBrush");
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }
        }
    }
}
