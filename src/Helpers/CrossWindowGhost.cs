/*
 * The picture of a dragged memo bubble that follows the pointer across windows: a borderless,
 * click-through, topmost window holding a snapshot of the bubble, with a count badge when several
 * selected bubbles travel together.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DragHelper;

public sealed class CrossWindowGhost : IDisposable
{
    private Window? _window;
    private readonly Point _grab;

    /// <param name="handleOffset">Horizontal offset of the bubble inside the captured row, for group drags.</param>
    public CrossWindowGhost(FrameworkElement element, int count, double handleOffset, double opacity)
    {
        var dpi = VisualTreeHelper.GetDpi(element);
        var w = Math.Max(1, element.ActualWidth);
        var h = Math.Max(1, element.ActualHeight);
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * dpi.DpiScaleX), (int)Math.Ceiling(h * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(element);
        bmp.Freeze();
        _grab = Mouse(element) ?? new Point(handleOffset, 0);

        var root = new Grid();
        root.Children.Add(new Image { Source = bmp, Width = w, Height = h, Opacity = opacity });
        if (count >= 2)
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(9), MinWidth = 18, Height = 18, Padding = new Thickness(5, 0, 5, 0),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(handleOffset, 0, 0, 0),
                Child = new TextBlock { Text = count.ToString(), Foreground = Brushes.White, FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
            };
            badge.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
            root.Children.Add(badge);
        }
        _window = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, Topmost = true, ShowActivated = false, IsHitTestVisible = false,
            SizeToContent = SizeToContent.WidthAndHeight, Content = root,
        };
        _window.Show();
        MoveToMouse();
    }

    private static Point? Mouse(FrameworkElement el)
    {
        try { return System.Windows.Input.Mouse.GetPosition(el); } catch { return null; }
    }

    public void MoveToMouse()
    {
        if (_window == null || ElneRo.Helpers.CrossDrag.ScreenCursor() is not { } p) return;
        var dpi = VisualTreeHelper.GetDpi(_window);
        _window.Left = p.X / dpi.DpiScaleX - _grab.X;
        _window.Top = p.Y / dpi.DpiScaleY - _grab.Y;
    }

    /// <summary>Closes the picture at once; Dispose later has nothing left to do.</summary>
    public void RemoveWindowOnly()
    {
        _window?.Close();
        _window = null;
    }

    public void Dispose() => RemoveWindowOnly();
}
