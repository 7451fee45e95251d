/*
 * Handles mouse input on memo bubbles in a thread list. Left clicks select, range-select, toggle
 * or open bubbles, and a press on a bubble's drag handle arms a drag that Root_PreviewMouseMove
 * starts once the pointer moves past twice the system drag distance. During a drag the ghost
 * follows the mouse, and UpdateBubbleDropTarget picks either another bubble to merge into or a
 * room card to move to, preferring the merge target. Shared fields carry state between handlers:
 * the drag, toggle and URL-open targets set on mouse-down are cleared when a drag begins, and the
 * selection anchor id links plain clicks to later shift-clicks. When several bubbles are selected,
 * the others slide toward the dragged row and fade, and RestoreGatheredBubbles brings them back.
 */
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElneRo.Views;

public partial class MemoThreadView : UserControl
{
    /// <summary>재질문/히스토리 구분선: 우클릭으로 삭제 확인 다이얼로그 표시.</summary>
    private async void Separator_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Only elements whose DataContext is a SeparatorItem go on; any other sender leaves the
        // event unhandled.
        if (sender is not FrameworkElement el) return;
        if (el.DataContext is not SeparatorItem sep) return;

        bool confirmed = ConfirmDialog.Show(
            "구분선 삭제",
            "이 구분선을 삭제하시겠습니까?",
            "삭제",
            iconKey: "IconTrash2", danger: true);
        if (confirmed)
        {
            // The separator is deleted through the view model's DeleteMemoCommand, keyed by its
            // MessageId. The event is marked handled whether or not the user confirmed, and before
            // the await, while the event is still routing.
            e.Handled = true;
            await Vm.DeleteMemoCommand.ExecuteAsync(sep.MessageId);
        }
        e.Handled = true;
    }

    /// <summary>
    /// 말풍선 좌클릭 핸들러.
    /// MemoBubble_MouseDown (우클릭 선택)과 별도 핸들러로 분리 — 좌/우 이벤트 충돌 방지.
    /// </summary>
    private async void Bubble_LeftClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not MemoMessage msg) return;

        // 편집 중인 버블이 있으면 클릭을 막고, 그 외에는 풍선 진입 시 입력 포커스를 즉시 해제한다.
        if (Vm.MemoMessages.Any(x => x.IsEditing)) { DelDbg($"CLICK blocked-editing att={msg.IsAttachment}"); e.Handled = true; return; }
        // This runs only after the editing check above, so a bubble being edited keeps its focus.
        DropInputFocus();
        DelDbg($"CLICK att={msg.IsAttachment} up={msg.IsUploading} src={e.OriginalSource?.GetType().Name} focus={FocusDesc()}");

        // 이전 풍선의 우클릭 하이라이트 정리
        var previousRightClick = _rightClickHighlightedBubble;
        // previousRightClick is read before this call because the call clears the field, and the
        // Ctrl branch below still needs the old bubble to move it into the selection. If the
        // previous highlight is this same bubble, it is left in place.
        ClearPreviousRightClickHighlight(msg);

        // 항상 preemptive 하이라이트 표시 — mouse-up에서 토글 동작일 경우 누적 정리됨.
        // 사용자가 "이 풍선이 적용 대상이구나" 시각 신호를 놓치지 않도록.
        if (!msg.IsSelected)
        {
            // An unselected bubble is highlighted as soon as it is pressed. An already selected
            // bubble keeps its selection look instead.
            msg.IsRightClickHighlighted = true;
            _rightClickHighlightedBubble = msg;
        }

        // IndexOf returns -1 when the bubble is not in the list, and ApplyShiftRangeSelection then
        // does nothing.
        int clickedIndex = Vm.MemoMessages.IndexOf(msg);
        bool isShiftClick = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        bool isCtrlClick = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        // (a) shift+클릭은 범위 선택(in-list)
        if (isShiftClick)
        {
            // Shift-click replaces the whole selection with the range from the anchor to the click
            // and does not move the anchor, so repeated shift-clicks all extend from the same
            // start.
            ApplyShiftRangeSelection(msg, clickedIndex);
            _pendingBubbleDrag = null;   // shift+클릭 직후 미세 마우스 이동으로 드래그 진입 방지
            e.Handled = true;
            return;
        }
        // (b) ctrl+클릭은 범위 선택하지 말고; select 모드 직입 시 이전 우클릭 대상, 그 외에는 바로 선택 토글
        if (isCtrlClick)
        {
            if (!Vm.IsSelectionMode)
            {
                // Entering selection mode with Ctrl selects both the previously highlighted bubble
                // and the clicked one. Example: a plain click on A highlights A, then a Ctrl-click
                // on B selects both A and B.
                Vm.IsSelectionMode = true;
                if (previousRightClick != null) { previousRightClick.IsRightClickHighlighted = false; previousRightClick.IsSelected = true; }
                msg.IsSelected = true;
            }
            else
            {
                // Once selection mode is on, Ctrl-click flips only this bubble.
                msg.IsSelected = !msg.IsSelected;
            }
            msg.IsRightClickHighlighted = false;
            _rightClickHighlightedBubble = null;
            // In every Ctrl case the clicked bubble becomes the anchor for the next shift-click.
            _selectionAnchorMemoId = msg.Id;
            _pendingBubbleDrag = null;   // ctrl+클릭 직후 마우스 이동으로 드래그 진입 방지
            e.Handled = true;
            return;
        }
        // (c) 다중선택 모드: 선택 토글은 mouse-up까지 보류한다.
        if (Vm.IsSelectionMode)
        {
            // The toggle is stored for mouse-up handling. Root_PreviewMouseMove clears it when a
            // drag starts, so a press that turns into a drag does not also toggle the selection.
            _pendingSelectionToggle = msg;
            // 일반 클릭은 앵커 갱신 (마지막 클릭 위치 = 다음 shift+클릭의 시작점)
            _selectionAnchorMemoId = msg.Id;
        }
        // (d) URL 버블: 열기 대상을 mouseDown 시점에 세팅하고 mouse-up에서 연다.
        else if (msg.IsUrl && e.ClickCount == 1)
        {
            // Opening waits for mouse-up through _pendingUrlOpen, which a starting drag clears. A
            // double click on a URL bubble skips this branch and falls through to the double-click
            // check.
            _pendingUrlOpen = msg;
            _selectionAnchorMemoId = msg.Id;   // URL 버블 클릭도 앵커 갱신
            e.Handled = true;
            return;
        }
        // (e) 더블클릭 → 읽음 토글(on/off).
        // 설정에서 "더블클릭으로 완료 표시" 켜져 있을 때만 동작합니다.
        // 직전 토글 후 500ms 안의 반복 더블클릭은 무시합니다.
        else if (SettingsService.LoadDoubleClickToCheck() && e.ClickCount == 2)
        {
            // Double clicks within 500 ms of the last toggle are ignored, but the anchor below is
            // still updated. Example: after a toggle at 0 ms, a double click at 300 ms does
            // nothing and one at 600 ms toggles again.
            if ((DateTime.Now - _lastToggleTime).TotalMilliseconds >= 500)
            {
                _lastToggleTime = DateTime.Now;
                // The press highlight set above is removed before toggling, so a double-clicked
                // bubble is not left highlighted.
                ClearRightClickHighlightIfCurrent(msg);
                // Handled before the await, while the click is still routing.
                e.Handled = true;
                await Vm.ToggleCheckCommand.ExecuteAsync(msg.Id);
            }
            _selectionAnchorMemoId = msg.Id;
        }
        else
        {
            _selectionAnchorMemoId = msg.Id;   // 즉시 실행 케이스에서도 앵커 갱신
        }
        e.Handled = true;
    }

    // ── 말풍선 드래그로 방 이동 ──────────────────────────────────────────
    // 핸들(DragHandle)에서 mouse-down을 감지해 말풍선을 방 이동.
    private void DragHandle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // 컨텍스트 메뉴 표시 중이면 드래그 시작 차단 (메뉴 작동 보장)
        if (_contextMenuOpen || (DateTime.Now - _lastContextMenuCloseTime).TotalMilliseconds < 300)
        {
            // Presses while a context menu is open, or within 300 ms after it closed, are ignored,
            // so clicks on menu items or clicks that dismiss the menu do not arm a drag.
            return;
        }
        // Ctrl/Shift 동반 클릭은 선택/범위 선택 동작이므로 드래그 진입 방지
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0) return;

        // Only handles bound to a MemoMessage arm a drag. This handler never marks the event
        // handled, so the bubble's own click handling still runs.
        if (sender is not FrameworkElement fe || fe.DataContext is not MemoMessage msg) return;
        if (msg.IsEditing) return;   // 편집 중 핸들 영역은 텍스트 수정 우선 — 드래그 진입 차단

        // 핸들 mousedown에서는 선택 조작을 하지 않고, 실제 드래그가 시작될 때까지 보류합니다.
        _handlePressOrigin = e.GetPosition(null);
        // Both the press point and the move point in Root_PreviewMouseMove are taken with a null
        // relative element, so they share one coordinate space.
        _pendingBubbleDrag = msg;
        // 버블 행(Grid BubbleRow)을 찾아 드래그 고스트로 사용.
        _pendingBubbleDragElement = FindBubbleRow(fe) ?? (FrameworkElement)fe;
    }

    /// <summary>요소에서 부모를 거슬러 올라가 "BubbleRow" Grid를 찾는다.</summary>
    private static FrameworkElement? FindBubbleRow(DependencyObject from)
    {
        // The walk starts at the element itself and follows visual parents upward. It returns null
        // when no ancestor Grid is named BubbleRow, and the caller then uses the handle itself.
        for (DependencyObject? cur = from; cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is Grid g && g.Name == "BubbleRow") return g;
        return null;
    }

    /// <summary>
    /// 새로운 우클릭 시 이전 우클릭 하이라이트 해제.
    /// 이전과 현재가 동일하면 건드리지 않음 — preemptive 하이라이트 유지에 필수.
    /// </summary>
    private void ClearPreviousRightClickHighlight(MemoMessage? current)
    {
        // Nothing needs clearing when no bubble is tracked as highlighted.
        if (_rightClickHighlightedBubble == null) return;
        // The current bubble is left alone, so the tracked field still points at it and a later
        // ClearRightClickHighlightIfCurrent call can match it.
        if (_rightClickHighlightedBubble == current) return;
        _rightClickHighlightedBubble.IsRightClickHighlighted = false;
        _rightClickHighlightedBubble = null;
    }

    /// <summary>현재 하이라이트된 버블이 대상과 같으면 하이라이트 종료</summary>
    private void ClearRightClickHighlightIfCurrent(MemoMessage? current)
    {
        // This acts only when the tracked highlight is exactly this bubble; any other highlighted
        // bubble is left as it is.
        if (_rightClickHighlightedBubble != current) return;
        current!.IsRightClickHighlighted = false;
        _rightClickHighlightedBubble = null;
    }

    /// <summary>shift+클릭: 앵커 ~ 클릭 대상 사이 인덱스를 모두 선택 (범위 밖 선택은 해제됨)</summary>
    private void ApplyShiftRangeSelection(MemoMessage clicked, int clickedIndex)
    {
        // A clicked bubble that is missing from the list leaves the selection unchanged.
        if (clickedIndex < 0) return;

        // 앵커 결정: _selectionAnchorMemoId로 역산해 인덱스를 구한다.
        // 머지·삭제로 리스트 순서가 바뀌어도 같은 버블을 앵커로 잡을 수 있다.
        int anchorIndex = -1;
        // The anchor is stored as an id, not an index. An empty id, or an id no longer in the
        // list, falls back to the rule below.
        if (!string.IsNullOrEmpty(_selectionAnchorMemoId))
            anchorIndex = FindMemoIndexById(_selectionAnchorMemoId);
        if (anchorIndex < 0)
        {
            // The fallback is the first selected bubble; if none is selected, the clicked bubble
            // itself is used and the range is a single item.
            int firstSelected = FindFirstSelectedMemoIndex();
            anchorIndex = firstSelected >= 0 ? firstSelected : clickedIndex;
        }

        // Example: an anchor at 7 and a click at 3 give start 3 and end 7, so items 3 through 7
        // end up selected and all others are deselected.
        int start = Math.Min(anchorIndex, clickedIndex);
        int end = Math.Max(anchorIndex, clickedIndex);
        bool anySelected = false;
        for (int i = 0; i < Vm.MemoMessages.Count; i++)
        {
            var m = Vm.MemoMessages[i];
            bool target = i >= start && i <= end;
            // IsSelected is written only when it differs, so bubbles already in the right state
            // are not set again.
            if (m.IsSelected != target) m.IsSelected = target;
            anySelected |= target;
        }
        // Both indexes are valid here, so the range holds at least one item and selection mode
        // ends up on.
        Vm.IsSelectionMode = anySelected;
        // 클릭한 버블은 시각적 선택 표시 유지
        clicked.IsRightClickHighlighted = true;
        // The clicked bubble becomes the tracked highlight, so the next click on another bubble
        // clears it through ClearPreviousRightClickHighlight.
        _rightClickHighlightedBubble = clicked;
    }

    /// <summary>Id로 메모 리스트 인덱스를 조회한다. 없으면 -1.</summary>
    private int FindMemoIndexById(string memoId)
    {
        // This is a linear scan, and the first memo with a matching id wins.
        if (string.IsNullOrEmpty(memoId)) return -1;
        for (int i = 0; i < Vm.MemoMessages.Count; i++)
        {
            var memo = Vm.MemoMessages[i];
            if (memo.Id == memoId) return i;
        }
        return -1;
    }

    /// <summary>현재 선택된 말풍선의 인덱스를 찾는다 (없으면 -1).</summary>
    private int FindFirstSelectedMemoIndex()
    {
        for (int i = 0; i < Vm.MemoMessages.Count; i++)
        {
            // Returns the lowest selected index, which serves as the shift-click anchor fallback.
            if (Vm.MemoMessages[i].IsSelected) return i;
        }
        return -1;
    }

    // ── 버블 드래그 & 라우팅 ─────────────────────────────────────────────

    private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // 고무줄 드래그 선택 갱신
        if (_rubberActive)
        {
            // Once a rubber-band selection starts it takes every move, so a bubble drag cannot
            // start in the same gesture.
            UpdateRubberBand(e.GetPosition(MemoList));
            e.Handled = true;
            return; // 고무줄 갱신 중에는 다른 동작 건너뜀
        }
        if (_bubbleGhost != null)
        {
            // 드래그 실행 중 — 고스트 이동 + 룸 dockbar 하이라이트 갱신
            _bubbleGhost.MoveToMouse();
            // Every move re-checks the merge and room targets from the current cursor position.
            UpdateBubbleDropTarget();
            e.Handled = true;
        }
        else if (e.LeftButton == MouseButtonState.Pressed)
        {
            // 버블 드래그 보류가 없을 때만 고무줄 시작 시도.
            if (_pendingBubbleDrag == null && _rubberPendingOrigin is { } rubberOrigin)
            {
                Point p = e.GetPosition(MemoList);
                // Example: with a system minimum of 4 px the pointer must move more than 8 px on
                // either axis; a 6 px wobble keeps waiting.
                double vdx = Math.Abs(p.X - rubberOrigin.X);
                double vdy = Math.Abs(p.Y - rubberOrigin.Y);
                // 두 배 임계 — 무의도 떨림 방지.
                if (vdx > SystemParameters.MinimumHorizontalDragDistance * 2 ||
                    vdy > SystemParameters.MinimumVerticalDragDistance * 2)
                {
                    StartRubberBand(p);
                    e.Handled = true;
                }
                return;
            }
            // With neither a rubber-band origin nor an armed handle, a held button does nothing.
            if (_pendingBubbleDrag == null) return;
            // The bubble drag uses the same doubled threshold as the rubber band, measured from
            // the handle press point.
            Vector delta = _handlePressOrigin - e.GetPosition(null);
            if (Math.Abs(delta.X) <= SystemParameters.MinimumHorizontalDragDistance * 2 &&
                Math.Abs(delta.Y) <= SystemParameters.MinimumVerticalDragDistance * 2) return;

            // 특수 룸에서는 버블 드래그 비활성화.
            if (IsSpecialRoom())
            {
                // When IsSpecialRoom returns true, the armed drag is dropped entirely, so later
                // moves during this press do nothing.
                _pendingBubbleDrag = null;
                _pendingBubbleDragElement = null;
                return;
            }

            // The armed values are copied and cleared before any further check, so a drag starts
            // at most once per press even if the element check below bails out.
            var capturedElement = _pendingBubbleDragElement;
            var capturedMsg     = _pendingBubbleDrag!;
            _pendingBubbleDrag         = null;
            _pendingBubbleDragElement  = null;

            // An element with no presentation source is not on screen, so the press is abandoned
            // without a ghost.
            if (capturedElement == null || PresentationSource.FromVisual(capturedElement) == null) return;

            // _draggingBubble must be set before the gathering animation, which reads it to decide
            // whether the dragged bubble belongs to the selection.
            _draggingBubble = capturedMsg;
            _pendingSelectionToggle = null;   // 드래그 실행 중 mouseup 토글 방지
            _pendingUrlOpen = null;

            Vm.IsBubbleDragging = true;

            // ── 선택 버블 모임 선행 애니메이션 ──
            StartGatheringAnimationIfMultiSelect(capturedElement);

            // 선택 모드에서 드래그 버블이 선택돼 있으면 선택 개수를 고스트에 넘깁니다.
            int selectedCount = Vm.IsSelectionMode && capturedMsg.IsSelected
                ? Vm.MemoMessages.Count(m => m.IsSelected)
                : 0;
            // ghostHandleOffset is the horizontal position of BubbleBorder inside the row and is
            // passed to the ghost only for group drags. It stays 0 when the border is missing or
            // the transform throws.
            double ghostHandleOffset = 0;
            if (selectedCount >= 2)
            {
                var ghostBubbleBorder = FindVisualChildren<Border>(capturedElement)
                    .FirstOrDefault(b => b.Name == "BubbleBorder");
                if (ghostBubbleBorder != null)
                {
                    try
                    {
                        var toBubble = ghostBubbleBorder.TransformToVisual(capturedElement);
                        var borderTopLeft = toBubble.Transform(new Point(0, 0));
                        ghostHandleOffset = borderTopLeft.X;
                    }
                    catch { }
                }
            }

            // 다중 선택 드래그에서는 고스트 캡처 동안 시간 표시(TimeText)를 숨깁니다.
            TextBlock? capturedTimeBlock = null;
            if (selectedCount >= 2)
            {
                var timeBlocks = FindVisualChildren<TextBlock>(capturedElement);
                var timeBlock = timeBlocks.FirstOrDefault(x => x.Name == "TimeText");
                if (timeBlock != null && timeBlock.Visibility == Visibility.Visible)
                {
                    timeBlock.Visibility = Visibility.Hidden;
                    // UpdateLayout applies the hidden state right away, before the ghost is built
                    // from the row.
                    timeBlock.UpdateLayout();
                    capturedTimeBlock = timeBlock;
                }
            }

            // 읽지 않은 버블의 BubbleDock이 반투명이면 고스트 캡처 동안 불투명하게 올렸다가 원복합니다.
            var dock = FindVisualChildren<DockPanel>(capturedElement)
                .FirstOrDefault(d => d.Name == "BubbleDock");
            bool restoreDock = false;
            // Only unread bubbles are changed; a read bubble keeps whatever opacity it has.
            if (!capturedMsg.Checked && dock != null && dock.Opacity < 1.0)
            {
                dock.SetCurrentValue(UIElement.OpacityProperty, 1.0);
                restoreDock = true;
            }

            // 버블(BubbleBorder)도 읽지 않은 상태에서 반투명이면 캡처 동안 100%로 올립니다.
            var bubbleBorder = FindVisualChildren<Border>(capturedElement)
                .FirstOrDefault(b => b.Name == "BubbleBorder");
            bool restoreBorder = false;
            if (!capturedMsg.Checked && bubbleBorder != null && bubbleBorder.Opacity < 1.0)
            {
                bubbleBorder.SetCurrentValue(UIElement.OpacityProperty, 1.0);
                restoreBorder = true;
            }

            // 고스트 투명도: 읽음(1.0), 읽지 않음(0.6).
            double ghostOpacity = capturedMsg.Checked ? 1.0 : 0.6;
            // The opacity and time-text changes above are undone right after this constructor
            // returns, so they affect only the ghost built here. Example: an unread,
            // half-transparent bubble is captured opaque and then shown at 0.6.
            _bubbleGhost = new DragHelper.CrossWindowGhost(capturedElement, selectedCount, ghostHandleOffset, ghostOpacity);

            if (restoreDock)
            {
                dock!.ClearValue(UIElement.OpacityProperty);
            }
            if (restoreBorder)
            {
                bubbleBorder!.ClearValue(UIElement.OpacityProperty);
            }
            if (capturedTimeBlock != null)
            {
                // Collapsed가 아니라 Hidden으로 숨겼으므로 원래 Visible로 복원합니다.
                capturedTimeBlock.Visibility = Visibility.Visible;
            }
            // SubTree capture keeps mouse events routed to this control and its children even when
            // the pointer leaves its bounds.
            Mouse.Capture(this, CaptureMode.SubTree);
            // This places the ghost at the pointer at once instead of waiting for the next move.
            _bubbleGhost.MoveToMouse();
            DelDbg($"GHOST start att={capturedMsg.IsAttachment} {SelDesc()} focus={FocusDesc()}");
            e.Handled = true;
        }
        else
        {
            // A move with the left button up means the press has ended, so any pending rubber-band
            // origin is dropped.
            _rubberPendingOrigin = null;
        }
    }

    // ── 선택 버블 모임 애니메이션 ──────────────────────────

    /// <summary>
    /// 선택 모드 + 드래그 버블이 선택 상태 + 다른 선택 버블 존재 → 나머지 선택 버블이
    /// 드래그 버블로 모여들며 fade-out. 드래그 버블 자신은 제외.
    /// </summary>
    private void StartGatheringAnimationIfMultiSelect(FrameworkElement draggedRow)
    {
        // The list is emptied first, so a drag without gathering leaves nothing for
        // RestoreGatheredBubbles to undo.
        _gatheringBubbles.Clear();
        if (!Vm.IsSelectionMode) return;
        // Gathering applies only when the dragged bubble is part of the selection; an unselected
        // bubble dragged in selection mode moves alone.
        if (_draggingBubble == null || !_draggingBubble.IsSelected) return;

        var others = Vm.MemoMessages.Where(m => m.IsSelected && m.Id != _draggingBubble.Id).ToList();
        if (others.Count == 0) return;

        Point target;
        try
        {
            var sz = new Size(draggedRow.ActualWidth, draggedRow.ActualHeight);
            // The target is the dragged row's center in screen coordinates. If the conversion
            // throws, no bubble gathers.
            target = draggedRow.PointToScreen(new Point(sz.Width / 2, sz.Height / 2));
        }
        catch { return; }

        var otherIds = new HashSet<string>(others.Select(m => m.Id));
        // Only rows that exist in MemoList's visual tree are found, so selected memos without a
        // row there do not animate.
        var rows = FindGatherableBubbleRows(MemoList, otherIds);

        var duration = new Duration(TimeSpan.FromMilliseconds(200));
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };   // 부드럽게 시작 → 빠르게 모임

        foreach (var row in rows)
        {
            Point centerS;
            try { centerS = row.PointToScreen(new Point(row.ActualWidth / 2, row.ActualHeight / 2)); }
            catch { continue; }

            Point centerInRow;
            try { centerInRow = row.PointFromScreen(target); }
            catch { continue; }

            // 행 중심이 드래그 버블 중심에 오도록 하는 translate 값.
            double tX = centerInRow.X - row.ActualWidth / 2;
            // Example: for a 400×40 row whose target maps to (200, -180) in its own coordinates,
            // tX is 0 and tY is -200, which moves its center up onto the dragged row.
            double tY = centerInRow.Y - row.ActualHeight / 2;

            // An existing TranslateTransform is reused, so a row still offset by an earlier
            // animation starts from its current X and Y.
            var tt = EnsureRowTranslate(row);

            // 기존 Opacity 애니메이션을 정리한 뒤 원래 Opacity를 기록합니다.
            row.BeginAnimation(UIElement.OpacityProperty, null);
            double origOpacity = row.Opacity;
            // The pre-drag opacity is saved for each row so RestoreGatheredBubbles can fade back
            // to it.
            _gatheringBubbles.Add((row, origOpacity));

            tt.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(tt.X, tX, duration) { EasingFunction = ease });
            tt.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(tt.Y, tY, duration) { EasingFunction = ease });
            // 이동과 동시에 완전히 페이드 아웃.
            row.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(origOpacity, 0.0, duration) { EasingFunction = ease });
        }
    }

    /// <summary>모임 애니메이션 원복 — 160ms로 원래 자리 + 원래 Opacity 복귀.</summary>
    private void RestoreGatheredBubbles(HashSet<string>? skipIds = null)
    {
        // Nothing to do when no gathering ran.
        if (_gatheringBubbles.Count == 0) return;
        var duration = new Duration(TimeSpan.FromMilliseconds(160));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        foreach (var (el, originalOpacity) in _gatheringBubbles)
        {
            // skipIds에 든 버블은 되돌리지 않음.
            if (skipIds != null && el.DataContext is MemoMessage gm && skipIds.Contains(gm.Id)) continue;

            // Each row animates from its current translate and opacity back to 0, 0 and its saved
            // opacity over 160 ms.
            var tt = EnsureRowTranslate(el);
            var tx = new DoubleAnimation(tt.X, 0, duration) { EasingFunction = ease };
            var ty = new DoubleAnimation(tt.Y, 0, duration) { EasingFunction = ease };
            var op = new DoubleAnimation(el.Opacity, originalOpacity, duration) { EasingFunction = ease };
            // 애니메이션 종료 시 애니메이션 해제 후 최종 값 지정.
            var capturedEl = el;
            var capturedTT = tt;
            // The Completed handlers remove the animation and write the final value as a plain
            // value. Without this, the held animation value would override later writes to
            // Opacity, X or Y.
            op.Completed += (_, _) =>
            {
                capturedEl.BeginAnimation(UIElement.OpacityProperty, null);
                capturedEl.Opacity = originalOpacity;
            };
            tx.Completed += (_, _) =>
            {
                capturedTT.BeginAnimation(TranslateTransform.XProperty, null);
                capturedTT.X = 0;
            };
            ty.Completed += (_, _) =>
            {
                capturedTT.BeginAnimation(TranslateTransform.YProperty, null);
                capturedTT.Y = 0;
            };
            tt.BeginAnimation(TranslateTransform.XProperty, tx);
            tt.BeginAnimation(TranslateTransform.YProperty, ty);
            el.BeginAnimation(UIElement.OpacityProperty, op);
        }
        // The list is cleared after the loop, skipped rows included, so a later call does not
        // touch those rows again.
        _gatheringBubbles.Clear();
    }

    /// <summary>행에 부착된 TranslateTransform 반환. 없으면 생성.</summary>
    private static TranslateTransform EnsureRowTranslate(FrameworkElement row)
    {
        // A row whose RenderTransform is another kind of transform has it replaced with a new
        // TranslateTransform.
        if (row.RenderTransform is TranslateTransform existing) return existing;
        var created = new TranslateTransform();
        row.RenderTransform = created;
        return created;
    }

    /// <summary>visual tree에서 BubbleRow 중 ids에 속하는 행만 순서대로 반환.</summary>
    private static List<FrameworkElement> FindGatherableBubbleRows(
        DependencyObject root, HashSet<string> ids)
    {
        var result = new List<FrameworkElement>();
        foreach (var g in FindVisualChildren<Grid>(root))
        {
            // Rows are matched both by name and by the memo id in their DataContext; the result
            // keeps FindVisualChildren's enumeration order.
            if (g.Name != "BubbleRow") continue;
            if (g.DataContext is MemoMessage msg && ids.Contains(msg.Id))
                result.Add(g);
        }
        return result;
    }

    private void UpdateBubbleDropTarget()
    {
        // Room cards are looked up in the window that hosts this view first.
        var msgWin = Window.GetWindow(this);

        // 기존 메모 버블 위로 드래그하면 머지 후보로 표시한다.
        var newMergeTarget = FindMergeTargetBorder();
        // Merge has priority: while the cursor is over a mergeable bubble, room targets are
        // cleared and not searched.
        if (newMergeTarget != null && newMergeTarget.DataContext is MemoMessage mergeVm)
        {
            // Staying over the same bubble changes nothing, so the highlight is not set again on
            // every move.
            if (mergeVm != _bubbleMergeTarget)
            {
                if (_bubbleMergeTarget != null) _bubbleMergeTarget.IsMergeHoverIndicatorVisible = false;
                // Switching to merge mode drops any room target, so one drop cannot go to both.
                _bubbleDropTarget = null;
                _bubbleDropRoom = null;
                _bubbleMergeTarget = mergeVm;
                mergeVm.IsMergeHoverIndicatorVisible = true;
                CrossDrag.Highlight(newMergeTarget);
            }
            return; // 머지 모드가 발동하므로 룸 드롭 검색은 건너뜀
        }
        // 머지 타겟 위 커서가 아니면 이전 머지 타겟 해제
        if (_bubbleMergeTarget != null)
        {
            // Leaving a merge target clears its indicator and the shared highlight before the room
            // search below.
            _bubbleMergeTarget.IsMergeHoverIndicatorVisible = false;
            _bubbleMergeTarget = null;
            CrossDrag.ClearHighlight();
        }

        // 현재 창의 룸 카드를 먼저 찾고, 현재 창이 메인 창이 아니면 메인 창에서도 찾는다.
        var mainWin = Application.Current.MainWindow;
        // The main window is searched only when no card is found in this view's own window and the
        // two windows differ.
        var dockBorder = CrossDrag.BorderUnderCursor(msgWin, new[] { "CardBorder" })
                      ?? (msgWin != mainWin ? CrossDrag.BorderUnderCursor(mainWin, new[] { "CardBorder" }) : null);
        // Cards that are not hit-test visible are treated as absent.
        if (dockBorder != null && !dockBorder.IsHitTestVisible) dockBorder = null;
        var room      = dockBorder?.Tag as ThreadRoom;
        // Only a room other than the one being shown can be a drop target; hovering over the
        // current room's card clears the targets.
        if (room != null && room.Id != Vm.SelectedThreadRoom?.Id)
        {
            // The highlight is applied once for each newly entered card, not on every move.
            if (dockBorder != _bubbleDropTarget)
            {
                _bubbleDropTarget = dockBorder;
                _bubbleDropRoom   = room;
                CrossDrag.Highlight(dockBorder!);
            }
        }
        else ClearBubbleDropTarget();
    }

    private void ClearBubbleDropTarget()
    {
        // This resets the merge and room targets together and clears the shared highlight.
        if (_bubbleMergeTarget != null)
            _bubbleMergeTarget.IsMergeHoverIndicatorVisible = false;
        _bubbleDropTarget = null;
        _bubbleDropRoom   = null;
        _bubbleMergeTarget = null;
        CrossDrag.ClearHighlight();
    }

    /// <summary>
    /// 드래그 중인 버블의 포인터가 만나는 메모 버블(BubbleBorder)을 찾는다.
    /// 자기 자신과 머지할 수 없는 버블은 머지 대상에서 제외.
    /// </summary>
    private Border? FindMergeTargetBorder()
    {
        var dragged = _draggingBubble;
        // With no drag in progress there is no merge candidate.
        if (dragged == null) return null;
        // 머지할 수 없는 버블은 후보 아님
        if (!ElneRo.ViewModels.RoomVmHelpers.IsMergeableBubble(dragged)) return null;

        var cursorPt = CrossDrag.CursorPointIn(MemoList);
        if (!cursorPt.HasValue) return null;
        var p = cursorPt.Value;
        // NaN coordinates mean the pointer position could not be mapped, so no target is reported.
        if (double.IsNaN(p.X) || double.IsNaN(p.Y)) return null; // 포인터 위치를 알지 못하는 경우 보호
        // Points outside MemoList's bounds are rejected before hit testing.
        if (p.X < 0 || p.Y < 0 || p.X > MemoList.ActualWidth || p.Y > MemoList.ActualHeight) return null;

        Border? target;
        try
        {
            // hit-test 결과의 비주얼 트리를 위로 오르며 BubbleBorder를 찾는다.
            target = FindAncestorBubbleBorder(MemoList.InputHitTest(p) as DependencyObject);
        }
        catch { return null; }

        // A BubbleBorder whose DataContext is not a MemoMessage is not a merge target.
        if (target?.DataContext is not MemoMessage targetVm) return null;
        // 머지할 수 없는 버블은 대상 아님
        if (!ElneRo.ViewModels.RoomVmHelpers.IsMergeableBubble(targetVm)) return null;
        // 자기 자신 제외 — 다중선택 모드에서 드래그된 버블이 선택된 상태면
        // 선택된 버블 전체가 타겟에서 제외된다.
        if (Vm.IsSelectionMode && dragged.IsSelected)
        {
            // In a group drag every selected bubble is excluded, so the group cannot merge into
            // one of its own members; otherwise only the dragged bubble itself is excluded.
            if (targetVm.IsSelected) return null;
        }
        else if (targetVm == dragged) return null;

        return target;
    }

    /// <summary>
    /// hit-test된 요소에서부터 visual tree를 거슬러 올라가 "BubbleBorder" 이름의 Border 찾기.
    /// </summary>
    private static Border? FindAncestorBubbleBorder(DependencyObject? node)
    {
        while (node != null)
        {
            // Returns the nearest matching ancestor, starting with the hit element itself.
            if (node is Border b && b.Name == "BubbleBorder") return b;
            node = GetParentObject(node);
        }
        return null;
    }

    /// <summary>ContentElement를 포함한 부모 검색</summary>
    private static DependencyObject? GetParentObject(DependencyObject child)
    {
        // ContentElement는 VisualTreeHelper로 부모를 얻을 수 없으므로 ContentOperations 사용
        if (child is ContentElement ce)
        {
            // A ContentElement has no visual parent, so its content parent is tried first and then
            // FrameworkContentElement.Parent.
            var parent = ContentOperations.GetParent(ce);
            return parent ?? (ce as FrameworkContentElement)?.Parent;
        }
        // Visuals and 3D visuals get their parent from the visual tree.
        if (child is Visual or System.Windows.Media.Media3D.Visual3D)
            return VisualTreeHelper.GetParent(child);
        // Any other object ends the walk with null.
        return (child as FrameworkContentElement)?.Parent;
    }

    private void ClearAllMergeIndicators()
    {
        foreach (var vm in Vm.MemoMessages)
        {
            // Both hover and result indicators are cleared on every memo, not only on the tracked
            // merge target.
            vm.IsMergeHoverIndicatorVisible = false;
            vm.IsMergeResultIndicatorVisible = false;
        }
    }
}
