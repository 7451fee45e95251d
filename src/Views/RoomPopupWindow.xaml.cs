/*
 * A room opened in its own window: the memo thread view over a PopupRoomVm, titled with the room
 * and kept on top while the view model's IsTopMost is set.
 */
using System.Windows;
using ElneRo.ViewModels;

namespace ElneRo.Views;

public partial class RoomPopupWindow : Window
{
    public RoomPopupWindow(PopupRoomVm vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
