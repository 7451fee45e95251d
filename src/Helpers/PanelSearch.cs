/*
 * Live search for a panel's search box: each edit restarts a short timer, and when typing pauses
 * the trimmed query is handed to the callback. Escape clears the box.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ElneRo.Helpers;

public sealed class PanelSearch
{
    private readonly DispatcherTimer _timer;

    public PanelSearch(TextBox box, Action<string> onQuery, int debounceMs)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(debounceMs) };
        _timer.Tick += (_, _) => { _timer.Stop(); onQuery(box.Text.Trim()); };
        box.TextChanged += (_, _) => { _timer.Stop(); _timer.Start(); };
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && box.Text.Length > 0) { box.Clear(); e.Handled = true; }
        };
    }
}
