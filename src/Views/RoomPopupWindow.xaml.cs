/*
 * A room opened in its own window: the memo thread view over a PopupRoomVm, titled with the room
 * and kept on top while the view model's IsTopMost is set; its normal place and state are kept per
 * room.
 */
using System.Windows;
using ElneRo.Services;
using ElneRo.ViewModels;

namespace ElneRo.Views;

public partial class RoomPopupWindow : Window
{
    public RoomPopupWindow(PopupRoomVm vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Place, size, topmost and font size come back from the room's saved state. Closing saves
        // them, marked open when the app is shutting down, so the window reopens at the next start.
        var roomId = vm.SelectedThreadRoom!.Id;
        var s = SettingsService.LoadPopupWindowState(roomId);
        if (s.Width > 0 && s.Height > 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (s.X, s.Y, s.Width, s.Height);
            vm.IsTopMost = s.Topmost;
            vm.BubbleFontSize = s.FontSize;
        }
        // A maximized or minimized window keeps its normal place in RestoreBounds, which is empty
        // once the window has closed, so the state is saved while it closes.
        Closing += (_, _) =>
        {
            var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            SettingsService.SavePopupWindowState(roomId, r.Left, r.Top, r.Width, r.Height,
                wasOpen: vm.MainVm.IsShuttingDown, topmost: vm.IsTopMost, fontSize: vm.BubbleFontSize);
        };
    }
}
