/*
 * Moves a borderless window when its header is dragged with the left button.
 */
using System.Windows;
using System.Windows.Input;

namespace ElneRo.Views;

public static class WindowDrag
{
    public static void StartFromHeader(FrameworkElement header, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || Window.GetWindow(header) is not { } win) return;
        // A double click on a resizable window toggles maximised instead of dragging.
        if (e.ClickCount == 2 && win.ResizeMode != ResizeMode.NoResize)
        {
            win.WindowState = win.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        win.DragMove();
    }
}
