/*
 * Holds the main window's memo-room state: it syncs the shown memo list with a freshly built list,
 * lists folders and rooms in order, saves and restores session settings, and logs out. It also
 * moves rooms between the main view and separate popup windows. `_popupWindows` (room id → window)
 * is the shared record of which rooms are detached. `OpenAsPopup` and `BringPopupToMain` use it,
 * along with the `_bringingToMain` flag, to hand unsent text and view context between the main
 * view and a popup. Any state that is not handed over in a given direction is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Views;
using WpfApp = System.Windows.Application;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>
    /// Edits `MemoDisplayList` in place so it matches `target`, keeping unchanged items. Example:
    /// current [B, A] and target [A, B]. At i=0, B does not match A, A is found at j=1, and
    /// `Move(1,0)` gives [A, B]. At i=1, B already matches. A target item found nowhere is inserted
    /// instead.
    /// </summary>
    private void ApplyDisplayListDiff(List<object> target)
    {
        // Key함수로 같은 항목(쪽지·날짜라벨·구분선id) 정체성 비교 — 변경 없는 항목은 건드리지 않음.
        static object Key(object o)
        {
            if (o is DateDividerItem d)
            {
                return "div:" + d.Label;
            }
            if (o is SeparatorItem s)
            {
                return "sep:" + s.MessageId;
            }
            if (o is MemoMessage m)
            {
                return m;
            }
            return o;
        }

        // Items are matched by key: dividers by label, separators by message id, and everything
        // else by itself. A rebuilt divider with the same label therefore counts as still present.
        var sets = new HashSet<object>(target.Select(Key));
        // 1) 더 이상 없는 항목 제거
        for (int i = MemoDisplayList.Count - 1; i >= 0; i--)
        {
            if (!sets.Contains(Key(MemoDisplayList[i])))
            {
                MemoDisplayList.RemoveAt(i);
            }
        }

        // 2) 순서 맞추기: 같은 항목이면 건드리지 않고, 위치가 다르면 Move(파괴/재생성 없음)
        for (int i = 0; i < target.Count; i++)
        {
            // Only positions after i are searched. Positions before i already match the target.
            if (i < MemoDisplayList.Count && DisplayItemsEqual(MemoDisplayList[i], target[i]))
            {
                continue;
            }
            int found = -1;
            for (int j = i + 1; j < MemoDisplayList.Count; j++)
            {
                if (DisplayItemsEqual(MemoDisplayList[j], target[i]))
                {
                    found = j;
                    break;
                }
            }
            if (found >= 0)
            {
                MemoDisplayList.Move(found, i);
            }
            else
            {
                MemoDisplayList.Insert(i, target[i]);
            }
        }
        // Removes whatever is left past the target length. For example, a second copy of a key
        // that survived step 1 but was never given a slot.
        while (MemoDisplayList.Count > target.Count)
        {
            MemoDisplayList.RemoveAt(MemoDisplayList.Count - 1);
        }
    }

    /// <summary>
    /// Decides identity during the reorder step. Memos match only by reference. Dividers and
    /// separators match by their label or message id.
    /// </summary>
    private static bool DisplayItemsEqual(object a, object b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        if (a is DateDividerItem da && b is DateDividerItem db)
        {
            return da.Label == db.Label;
        }
        if (a is SeparatorItem sa && b is SeparatorItem sb)
        {
            return sa.MessageId == sb.MessageId;
        }
        return false;
    }

    public IEnumerable<Folder> FoldersForProject(string projectId) =>
        Folders.Where(f => f.ProjectId == projectId);

    /// <summary>
    /// Pinned rooms come first, then rooms ordered by `CreatedAt`. `DateTime.MinValue` is passed as
    /// the fallback, so a room that gets the fallback sorts first within its pin group.
    /// </summary>
    public IEnumerable<ThreadRoom> ThreadRoomsForFolder(string folderId) =>
        ThreadRooms.Where(t => t.FolderId == folderId)
            .OrderByDescending(t => t.Pinned)
            .ThenBy(t => ParseUpdatedAtOrDefault(t.CreatedAt, DateTime.MinValue));

    /// <summary>
    /// The stored flag records that the preview is hidden, so it is the inverse of
    /// `IsPreviewVisible`. `RestoreSessionAsync` inverts it back.
    /// </summary>
    public SessionState GetSession() => new()
    {
        BubbleFontSize = BubbleFontSize,
        HideChecked = HideChecked,
        RailExpanded = IsRailExpanded,
        QuickSearchPreviewHidden = !GlobalSearch.IsPreviewVisible
    };

    public Task RestoreSessionAsync(SessionState s)
    {
        // A saved size of zero or less, such as an unset value, falls back to 14, the field's
        // default.
        BubbleFontSize = s.BubbleFontSize > 0 ? s.BubbleFontSize : 14;
        HideChecked = s.HideChecked;
        IsRailExpanded = s.RailExpanded;
        GlobalSearch.IsPreviewVisible = !s.QuickSearchPreviewHidden;
        return Task.CompletedTask;
    }

    public async Task LogoutAsync()
    {
        // 자동로그인 해제는 사용자가 명시적으로 로그아웃했을 때만
        StopRealtime();
        _updatePollCts?.Cancel();
        ElneRo.Views.TimerPopup.ResetDbSync();
        await _supabase.LogoutAsync();
        _keyStore.ClearKey();
        SettingsService.SaveAutoLogin(false);
        SettingsService.ClearAutoLoginCredentials();
        SettingsService.SwitchUser(null);
    }

    // --- popup window support ---

    public bool IsRoomOpenAsPopup(string roomId) => _popupWindows.ContainsKey(roomId);

    public void ApplyInsertToOpenPopups(MemoMessageRow row)
    {
        // Forwards a remotely inserted memo to every popup window whose view model shows the row's
        // room.
        foreach (var popup in _popupWindows.Values
            .Select(w => w.DataContext as PopupRoomVm)
            .Where(vm => vm?.SelectedThreadRoom?.Id == row.ThreadRoomId))
        {
            popup!.ApplyRemoteInsert(row);
        }
    }

    /// <summary>
    /// These two are computed properties. `OpenAsPopup` and the popup's `Closed` handler raise
    /// their change notifications by hand.
    /// </summary>
    public bool IsSelectedRoomOpenAsPopup =>
        SelectedThreadRoom is not null && IsRoomOpenAsPopup(SelectedThreadRoom.Id);

    public bool ShowMemoThreadInMain =>
        SelectedThreadRoom is not null && !IsSelectedRoomOpenAsPopup;

    internal bool IsShuttingDown { get; set; }

    // 직전에 열려 있던 별도 창(팝업)을 다시 띄웁니다.
    public async Task RestorePopupWindowsAsync()
    {
        var savedIds = ElneRo.Services.SettingsService.LoadWasOpenPopupRoomIds();
        // 창을 다시 열기 전에 저장된 키를 미리 비워 둡니다.
        foreach (var id in savedIds)
        {
            try { ElneRo.Services.SettingsService.ClearWasOpen(id); } catch { }
        }
        foreach (var id in savedIds)
        {
            try
            {
                // Rooms that no longer exist, or whose project is not accessible, are skipped.
                // Their keys were already cleared above, so they are not retried on the next
                // restore.
                var room = ThreadRooms.FirstOrDefault(r => r.Id == id);
                if (room is null || !IsProjectAccessible(room.ProjectId))
                {
                    continue;
                }
                OpenAsPopup(room);
            }
            catch { /* 한 창 실패가 나머지 복원을 막지 않도록 */ }
            // UI 스레드 양보 — Dispatcher 큐에 줄 세워진 창 생성 작업이 틈틈이 처리되도록 함
            await Task.Yield();
        }
    }

    public void OpenAsPopup(ThreadRoom room)
    {
        // 이미 열려 있으면 해당 창 포커스
        if (_popupWindows.TryGetValue(room.Id, out var existing))
        {
            existing.Activate();
            existing.Focus();
            return;
        }

        // If the project cannot be unlocked, no window is opened and the room stays in the main
        // view.
        if (!EnsureProjectUnlocked(room.ProjectId))
        {
            return;
        }

        var app = (App)WpfApp.Current;
        var popupVm = new PopupRoomVm(
            room,
            app.Supabase,
            app.KeyStore,
            this);

        // 본체에서 보고 있던 방과 같으면 컨텍스트를 보존해 이어받는다
        if (SelectedThreadRoom?.Id == room.Id)
        {
            // The main view's context is captured before its text, selection mode and draft are
            // cleared. The room then continues in the popup rather than in both places.
            popupVm.PendingCarryOver = RoomVmHelpers.CaptureCarryOver(this);
            NewMemoText = "";
            IsSelectionMode = false;
            _roomDrafts.Remove(room.Id); // 본체 초안 제거
        }

        var win = new RoomPopupWindow(popupVm);
        // 팝업 창 위에서 마우스 이동·키 입력이 발생하면
        // 해당 프로젝트의 활동 시각도 갱신한다.
        win.PreviewMouseMove += (_, _) => TouchProjectActivity(room.ProjectId);
        win.PreviewKeyDown += (_, _) => TouchProjectActivity(room.ProjectId);
        // The window is registered before `Show`, so `IsRoomOpenAsPopup` is already true when the
        // property notifications below are raised.
        _popupWindows[room.Id] = win;
        room.IsOpenAsPopup = true;

        win.Closed += (_, _) =>
        {
            _popupWindows.Remove(room.Id);
            room.IsOpenAsPopup = false;

            // 본체로 가져오는 중이 아니고 본체에서 보고 있는 방이면 팝업 상태를 이어받음
            if (!_bringingToMain)
            {
                if (SelectedThreadRoom?.Id == room.Id
                    && win.DataContext is PopupRoomVm popupVm)
                {
                    RoomVmHelpers.ApplyCarryOver(this, RoomVmHelpers.CaptureCarryOver(popupVm));
                }
            }
            OnPropertyChanged(nameof(IsSelectedRoomOpenAsPopup));
            OnPropertyChanged(nameof(ShowMemoThreadInMain));
        };

        win.Show();
        OnPropertyChanged(nameof(IsSelectedRoomOpenAsPopup));
        OnPropertyChanged(nameof(ShowMemoThreadInMain));
    }

    public void BringPopupToMain(string roomId)
    {
        if (!_popupWindows.TryGetValue(roomId, out var win))
        {
            return;
        }

        // The state is captured before `Close`, because the window's view model is not read again
        // after it closes.
        RoomVmHelpers.RoomCarryOver? carry = win.DataContext is PopupRoomVm popupVm
            ? RoomVmHelpers.CaptureCarryOver(popupVm) : null;
        // The flag is set only around `Close`, because the `Closed` handler checks it during that
        // call.
        _bringingToMain = true;
        win.Close();
        _bringingToMain = false;

        var root = ThreadRooms.FirstOrDefault(r => r.Id == roomId);
        if (root != null)
        {
            // The task is not awaited, so `BringPopupToMain` returns before the room is
            // reselected. If the room is no longer in `ThreadRooms`, the captured state is
            // dropped.
            _ = BringRoomToMainAsync(root, carry);
        }
    }

    private async Task BringRoomToMainAsync(ThreadRoom room, RoomVmHelpers.RoomCarryOver? carry)
    {
        await SelectThreadRoomAsync(room);
        // The carried state is applied only after the selection finishes, so loading the room does
        // not overwrite the restored text or mode.
        RoomVmHelpers.ApplyCarryOver(this, carry);
    }
}
