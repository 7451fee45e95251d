/*
 * Modal yes/no confirmation and one-button alert. Show returns true only when OK was pressed;
 * Alert hides the cancel button. The icon is the Geometry resource the caller names, drawn beside
 * the title, and danger paints the OK button with DangerBrush.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ElneRo.Views;

public partial class ConfirmDialog : Window
{
    private ConfirmDialog(string title, string message, string okText, string iconKey, bool danger, bool alert)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        OkBtn.Content = okText;
        if (alert) CancelBtn.Visibility = Visibility.Collapsed;
        if (!string.IsNullOrEmpty(iconKey) && TryFindResource(iconKey) is Geometry geo)
        {
            IconPath.Data = geo;
            IconPath.Visibility = Visibility.Visible;
        }
        if (danger && TryFindResource("DangerBrush") is Brush red)
        {
            OkBtn.Background = red;
            OkBtn.Foreground = Brushes.White;
        }
    }

    private static bool Run(ConfirmDialog dlg)
    {
        var owner = Application.Current?.MainWindow is { IsLoaded: true } main ? main : null;
        if (owner != null && !ReferenceEquals(owner, dlg)) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return dlg.ShowDialog() == true;
    }

    public static bool Show(string title, string message, string okText = "확인", string iconKey = "", bool danger = false) =>
        Run(new ConfirmDialog(title, message, okText, iconKey, danger, alert: false));

    public static void Alert(string title, string message, string okText = "확인", string iconKind = "") =>
        Run(new ConfirmDialog(title, message, okText, iconKind, danger: false, alert: true));

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
