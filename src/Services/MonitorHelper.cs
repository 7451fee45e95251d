/*
 * The screen notifications appear on: the one holding the main window, else the primary screen.
 * The working area is returned in device pixels; callers divide by the DPI scale.
 */
using System.Windows;
using System.Windows.Interop;

namespace ElneRo.Services;

public static class MonitorHelper
{
    public static Rect GetNotificationWorkingArea()
    {
        var main = Application.Current?.MainWindow;
        var hwnd = main != null ? new WindowInteropHelper(main).Handle : nint.Zero;
        var screen = hwnd != nint.Zero
            ? System.Windows.Forms.Screen.FromHandle(hwnd)
            : System.Windows.Forms.Screen.PrimaryScreen!;
        var wa = screen.WorkingArea;
        return new Rect(wa.Left, wa.Top, wa.Width, wa.Height);
    }
}
