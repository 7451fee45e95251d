/*
 * The screen notifications appear on: the one the settings name (NotificationMonitorDevice) while
 * it is connected, else the one holding the main window, else the primary screen.
 * The working area is returned in device pixels; callers divide by the DPI scale.
 */
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace ElneRo.Services;

public static class MonitorHelper
{
    public static Rect GetNotificationWorkingArea()
    {
        var main = Application.Current?.MainWindow;
        var hwnd = main != null ? new WindowInteropHelper(main).Handle : nint.Zero;
        var device = SettingsService.LoadNotificationMonitorDevice();
        var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == device)
            ?? (hwnd != nint.Zero
                ? System.Windows.Forms.Screen.FromHandle(hwnd)
                : System.Windows.Forms.Screen.PrimaryScreen!);
        var wa = screen.WorkingArea;
        return new Rect(wa.Left, wa.Top, wa.Width, wa.Height);
    }
}
