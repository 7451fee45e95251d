/*
 * The selected folder's rooms as cards in the main window, shown while no room is open there.
 * A click opens the room, or brings forward the window it is open in; Ctrl+click picks several
 * cards; dragging a card (or the picked cards) onto another card reorders them, and onto a folder
 * of the sidebar moves the room there. Each card is the Border named CardBorder whose Tag is its
 * room, which memo drags look for too.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.ViewModels;

namespace ElneRo.Views;

public partial class FolderBoardView : UserControl
{
    /// <summary>A card: its room, and whether Ctrl+click picked it.</summary>
    public sealed record RoomCard(ThreadRoom Room, bool Picked);

    private readonly HashSet<string> _picked = new();
    private ThreadRoom? _pressed;
    private Point _pressAt;
    private bool _dragging;

    public FolderBoardView()
    {
        InitializeComponent();
        // A press whose capture is taken away (another window, Esc) ends without a drop.
        LostMouseCapture += (_, _) => { _pressed = null; CrossDrag.ClearHighlight(); };
    }

    private MainViewModel Vm => (MainViewModel)DataContext;

    private void FolderBoardView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not MainViewModel vm) return;
        vm.PropertyChanged += (_, pe) =>
        {
            if (pe.PropertyName is nameof(MainViewModel.SelectedFolder) or nameof(MainViewModel.ThreadRooms)
                or nameof(MainViewModel.FolderThreadRoomCount))
                Refresh();
        };
        Refresh();
    }

    private void Refresh()
    {
        if (Vm.SelectedFolder is not { } folder) { _picked.Clear(); CardList.ItemsSource = null; return; }
        var rooms = Vm.ThreadRoomsForFolder(folder.Id).ToList();
        _picked.IntersectWith(rooms.Select(r => r.Id));
        CardList.ItemsSource = rooms.Select(r => new RoomCard(r, _picked.Contains(r.Id))).ToList();
    }

    private async void AddRoom_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedFolder is not { } folder) return;
        var title = PromptDialog.Show("새 기록", "기록 이름을 입력하세요 (최대 20자):", maxLength: 20);
        if (title != null)
            await Vm.AddThreadRoomCommand.ExecuteAsync((folder.ProjectId ?? "", folder.Id, title));
    }

    private async void RenameRoom_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: ThreadRoom r }) return;
        var title = PromptDialog.Show("이름 바꾸기", "새 이름 (최대 20자):", r.Title, 20);
        if (title != null)
            await Vm.RenameThreadRoomCommand.ExecuteAsync((r.Id, title));
    }

    private async void PinRoom_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: ThreadRoom r }) await Vm.TogglePinCommand.ExecuteAsync(r.Id);
    }

    private void OpenAsPopup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: ThreadRoom r }) Vm.OpenAsPopup(r);
    }

    private void NotepadRoom_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: ThreadRoom r }) SettingsService.SaveNotepadRoom(r.Id);
    }

    private async void DeleteRoom_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: ThreadRoom r }) return;
        if (!ConfirmDialog.Show("기록 삭제", $"'{r.Title}' 기록을 삭제하시겠습니까?", "삭제", "IconTrash2", danger: true)) return;
        await Vm.DeleteThreadRoomCommand.ExecuteAsync(r.Id);
    }

    // ── click, pick and drag ──

    private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { Tag: ThreadRoom room }) return;
        e.Handled = true;
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (!_picked.Remove(room.Id)) _picked.Add(room.Id);
            Refresh();
            return;
        }
        _pressed = room;
        _pressAt = e.GetPosition(this);
        _dragging = false;
        CaptureMouse();
    }

    private void Board_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_pressed == null) return;
        if (!_dragging && (e.GetPosition(this) - _pressAt).Length < SystemParameters.MinimumHorizontalDragDistance * 2) return;
        _dragging = true;
        CrossDrag.Highlight(DropTarget());
    }

    private async void Board_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_pressed is not { } room) return;
        _pressed = null;
        ReleaseMouseCapture();
        e.Handled = true;
        var target = DropTarget();
        CrossDrag.ClearHighlight();
        if (!_dragging)
        {
            _picked.Clear();
            Refresh();
            // A room open in its own window is brought forward there; the main view would not show it.
            if (room.IsOpenAsPopup) Vm.OpenAsPopup(room);
            else Vm.NavigateToRoom(room);
            return;
        }
        switch (target)
        {
            // The left half of a card puts the dragged rooms before it.
            case Border { Tag: ThreadRoom onto } card when onto.Id != room.Id:
                bool before = CrossDrag.CursorPointIn(card) is { } p && p.X < card.ActualWidth / 2;
                if (_picked.Count > 1 && _picked.Contains(room.Id))
                    await Vm.ReorderThreadRoomsAsync(_picked.ToList(), onto.Id, before);
                else
                    await Vm.ReorderThreadRoomAsync(room.Id, onto.Id, before);
                break;
            case Button { Tag: Folder folder } when folder.Id != room.FolderId:
                await Vm.MoveThreadRoomToFolderAsync(room.Id, folder.Id);
                break;
        }
    }

    // A room card of this board, or a folder of the sidebar.
    private FrameworkElement? DropTarget()
    {
        var window = Window.GetWindow(this);
        return (FrameworkElement?)CrossDrag.BorderUnderCursor(window, ["CardBorder"])
            ?? (window == null ? null : CrossDrag.ButtonUnderCursor(window, "FolderBtn"));
    }
}
