/*
 * Fills a Panel from an attached Source string holding a todo block: the title, then one check box
 * per item at FontSizeSource. With a ToggleCommand set, ticking an item executes it with the
 * DataContext memo's id and the block rewritten with that item flipped, the same (id, content)
 * pair the room view model's EditMemoCommand takes; without one the boxes are read-only.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElneRo.Models;

namespace ElneRo.Behaviors
{
    public static class TodoBlockRenderer
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(TodoBlockRenderer),
                new PropertyMetadata(null, (d, _) => Render(d)));
        public static readonly DependencyProperty FontSizeSourceProperty =
            DependencyProperty.RegisterAttached("FontSizeSource", typeof(double), typeof(TodoBlockRenderer),
                new PropertyMetadata(13.0, (d, _) => Render(d)));
        public static readonly DependencyProperty ToggleCommandProperty =
            DependencyProperty.RegisterAttached("ToggleCommand", typeof(ICommand), typeof(TodoBlockRenderer),
                new PropertyMetadata(null, (d, _) => Render(d)));

        public static string? GetSource(Panel p) => (string?)p.GetValue(SourceProperty);
        public static void SetSource(Panel p, string? v) => p.SetValue(SourceProperty, v);
        public static double GetFontSizeSource(Panel p) => (double)p.GetValue(FontSizeSourceProperty);
        public static void SetFontSizeSource(Panel p, double v) => p.SetValue(FontSizeSourceProperty, v);
        public static ICommand? GetToggleCommand(Panel p) => (ICommand?)p.GetValue(ToggleCommandProperty);
        public static void SetToggleCommand(Panel p, ICommand? v) => p.SetValue(ToggleCommandProperty, v);

        private static void Render(DependencyObject d)
        {
            if (d is not Panel panel) return;
            panel.Children.Clear();
            var source = GetSource(panel);
            var todo = TodoBlockParser.TryParse(source);
            if (!todo.IsTodo) return;
            var size = GetFontSizeSource(panel);
            var cmd = GetToggleCommand(panel);
            if (todo.Title.Length > 0)
                panel.Children.Add(new TextBlock { Text = todo.Title, FontSize = size + 1, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            for (int i = 0; i < todo.Items.Count; i++)
            {
                var index = i;
                var box = new CheckBox
                {
                    Content = new TextBlock { Text = todo.Items[i].Text, TextWrapping = TextWrapping.Wrap, FontSize = size },
                    IsChecked = todo.Items[i].Done,
                    IsEnabled = cmd != null,
                    Margin = new Thickness(0, 1, 0, 1),
                };
                box.Click += (_, _) =>
                {
                    if (panel.DataContext is not MemoMessage msg) return;
                    var items = todo.Items.Select((it, k) => k == index ? it with { Done = !it.Done } : it);
                    var arg = (msg.Id, TodoBlockParser.Format(todo.Title, items));
                    if (cmd!.CanExecute(arg)) cmd.Execute(arg);
                };
                panel.Children.Add(box);
            }
        }
    }
}
