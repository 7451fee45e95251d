/*
 * A small grid of text cells for writing a table memo: rows and columns can be added, and
 * Ctrl+Enter in any cell asks the owner to send (ConfirmRequested). The cells, widths and heights
 * are read back in the shape TableBlockParser formats; HighlightRow/HighlightCol (-1 for none) are
 * kept as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElneRo.Views;

public sealed class SheetEditor : UserControl
{
    private readonly Grid _grid = new();
    private readonly List<List<TextBox>> _cells = new();
    private List<double>? _colWidths;
    private List<double>? _rowHeights;

    public int HighlightRow { get; set; } = -1;
    public int HighlightCol { get; set; } = -1;

    public event Action? ConfirmRequested;

    public SheetEditor()
    {
        var addRow = new Button { Content = "+ 행", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
        var addCol = new Button { Content = "+ 열", Padding = new Thickness(8, 2, 8, 2) };
        addRow.Click += (_, _) => LoadRows(GetRows().Append(Enumerable.Repeat("", ColumnCount).ToList()).ToList());
        addCol.Click += (_, _) => LoadRows(GetRows().Select(r => r.Append("").ToList()).ToList());
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        bar.Children.Add(addRow);
        bar.Children.Add(addCol);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = _grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        LoadRows();
    }

    private int ColumnCount => _cells.Count == 0 ? 0 : _cells.Max(r => r.Count);

    /// <summary>Fills the grid with the given rows, or an empty 3×3 grid.</summary>
    public void LoadRows(List<List<string>>? rows = null, List<double>? colWidths = null, List<double>? rowHeights = null)
    {
        rows ??= Enumerable.Range(0, 3).Select(_ => Enumerable.Repeat("", 3).ToList()).ToList();
        if (rows.Count == 0) rows.Add(new List<string> { "" });
        _colWidths = colWidths;
        _rowHeights = rowHeights;
        var cols = Math.Max(1, rows.Max(r => r.Count));
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        _grid.ColumnDefinitions.Clear();
        _cells.Clear();
        for (int c = 0; c < cols; c++)
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(colWidths is { } w && c < w.Count && w[c] > 0 ? w[c] : 110) });
        for (int r = 0; r < rows.Count; r++)
        {
            _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var line = new List<TextBox>();
            for (int c = 0; c < cols; c++)
            {
                var tb = new TextBox { Text = c < rows[r].Count ? rows[r][c] : "", Margin = new Thickness(0, 0, 1, 1), Padding = new Thickness(4, 2, 4, 2), AcceptsReturn = false };
                tb.PreviewKeyDown += Cell_PreviewKeyDown;
                Grid.SetRow(tb, r);
                Grid.SetColumn(tb, c);
                _grid.Children.Add(tb);
                line.Add(tb);
            }
            _cells.Add(line);
        }
    }

    private void Cell_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            ConfirmRequested?.Invoke();
        }
    }

    public void FocusFirstCell()
    {
        if (_cells.Count > 0 && _cells[0].Count > 0) _cells[0][0].Focus();
    }

    public List<List<string>> GetRows() => _cells.Select(r => r.Select(tb => tb.Text).ToList()).ToList();

    public List<double>? GetColWidths() => _colWidths;

    public List<double>? GetRowHeights() => _rowHeights;
}
