/*
 * Handles the memo list's mouse release for two custom gestures, box selection and bubble
 * dragging, along with right-click menus, the comments popup, the send button and file drag-over
 * on the input card. On mouse-up, an active rubber band ends first. Otherwise a release with no
 * ghost applies a pending click action (toggle selection or open a link). A release with a ghost
 * finishes the drag as a merge into a target memo or a move into a room. Rubber band state
 * (origin, scroll offset at start, top/bottom index range, base selection) is shared by
 * StartRubberBand, UpdateRubberBand, the auto-scroll timer and EndRubberBand, and this control
 * holds mouse capture during either gesture. Context menus are built fresh on each right-click
 * from the view model's current selection state.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.ViewModels;
using DragHelper;

namespace ElneRo.Views
{
    public partial class MemoThreadView : UserControl
    {
        private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // An active rubber band consumes the release. Otherwise the pending origin is dropped
            // so a later move cannot start a band from this stale press.
            if (_rubberActive) { EndRubberBand(); e.Handled = true; return; }
            _rubberPendingOrigin = null;

            // ── Bubble left-click released without drag ──
            if (_bubbleGhost is null)
            {
                // The pending click actions are copied and every pending click/drag field is
                // cleared before acting, so the next press starts from empty state whichever
                // branch runs below.
                var toggle = _pendingSelectionToggle;
                var urlOpen = _pendingUrlOpen;
                _pendingSelectionToggle = null;
                _pendingUrlOpen = null;
                _pendingBubbleDrag = null;
                _pendingBubbleDragElement = null;

                // A pending selection toggle takes precedence over a pending link open, so at most
                // one of them acts per release.
                if (toggle is not null) { toggle.IsSelected = !toggle.IsSelected; e.Handled = true; }
                else if (urlOpen is not null)
                {
                    // The trimmed memo content goes to the shell as-is; an exception from the
                    // launch is caught here and the release is still marked handled.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(urlOpen.Content.Trim()) { UseShellExecute = true }); }
                    catch { }
                    e.Handled = true;
                }
                return;
            }

            // ── Bubble drag release ──
            e.Handled = true;
            // Without a room view model there is nothing to merge into or move to, so the drag is
            // simply cancelled.
            if (DataContext is not IRoomVm) { EndBubbleGhost(); return; }

            // 마우스 위치에서 최신 드롭 타겟 재계산
            // CaptureMouse 중 DragOver가 불규칙하게 발생할 수 있으므로 릴리즈 시점에서 보정
            UpdateBubbleDropTarget();

            // Targets are snapshotted after the recompute because the branches below clear these
            // fields before awaiting.
            var fMerge = _bubbleMergeTarget;
            var fRoom  = _bubbleDropRoom;
            var fMsg   = _draggingBubble;

            // When both a merge target and a room target are set, merging wins.
            if (fMerge is not null && fMsg is not null)
            {
                var wasSelectionMode = Vm.IsSelectionMode;
                // Source ids come from the drop target id, the dragged id, whether selection mode
                // is on, and a snapshot of the list; an empty result means nothing to merge, so
                // the drag is cancelled.
                var srcIds = RoomVmHelpers.SelectMergeSourceIds(
                    fMerge.Id, fMsg.Id, wasSelectionMode, Vm.MemoMessages.ToList());
                if (srcIds.Count == 0) { EndBubbleGhost(); return; }
                // Only the merge sources are passed to RestoreGatheredBubbles here, whereas
                // EndBubbleGhost passes null.
                var sourceIds = new System.Collections.Generic.HashSet<string>(srcIds);
                // The ghost is detached from the field before capture is released, so the
                // LostMouseCapture handler that may run on release finds no ghost to dispose.
                var ghostToFinalize = _bubbleGhost;
                _bubbleGhost = null; _draggingBubble = null;
                RestoreGatheredBubbles(sourceIds);
                ClearBubbleDropTarget();
                if (Mouse.Captured == this) Mouse.Capture(null);
                Vm.IsBubbleDragging = false;
                // The ghost window is removed at once, but the ghost itself is disposed only after
                // the merge await completes.
                ghostToFinalize?.RemoveWindowOnly();
                // 묶고 즉시 선택모드 해제 (응답 대기 전 UI 반영)
                if (wasSelectionMode) Vm.IsSelectionMode = false;
                // Selection mode has already been turned off above, so the UI updates before the
                // merge response arrives.
                await Vm.MergeMemosAsync(fMerge.Id, srcIds);
                ClearAllMergeIndicators();
                ghostToFinalize?.Dispose();
            }
            else if (fRoom is not null && fMsg is not null)
            {
                // The whole selection moves only if selection mode is on, something is selected,
                // and the dragged bubble is itself selected. Example: with A and B selected,
                // dragging C moves only C.
                bool wasSelectionMode = Vm.IsSelectionMode;
                bool hasSelection = wasSelectionMode && Vm.MemoMessages.Any(m => m.IsSelected);
                bool movingSelection = hasSelection && fMsg.IsSelected;
                var ghostToFinalize = _bubbleGhost;
                _bubbleGhost = null;
                _draggingBubble = null;
                ClearBubbleDropTarget();
                // Gathered bubbles are forgotten rather than restored on this path, unlike the
                // merge path; forgotten before the capture release, whose LostMouseCapture handler
                // would otherwise restore them.
                _gatheringBubbles.Clear();
                if (Mouse.Captured == this) Mouse.Capture(null);
                ghostToFinalize?.RemoveWindowOnly();
                if (movingSelection)
                {
                    // This call returns the selected ids and leaves selection mode before the move
                    // is awaited.
                    var selectedIds = Vm.TakeSelectedMemoIdsAndExitSelectionMode();
                    await Vm.MoveMemosAsync(fRoom.Id, selectedIds);
                }
                else
                {
                    await Vm.MoveMemosAsync(fRoom.Id, new[] { fMsg.Id });
                }
                ghostToFinalize?.Dispose();
            }
            else
            {
                // No merge or room target: cancel the drag and restore all gathered bubbles.
                EndBubbleGhost();
            }
        }

        private void Root_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // This event can fire while capture stays on this control; act only once it no longer
            // holds capture, then end whichever gesture is running.
            if (Mouse.Captured == this) return;
            if (_rubberActive) EndRubberBand();
            EndBubbleGhost();
        }

        // ── 말풍선 테두리 드래그 헬퍼 ────────────────────────────────────────

        private void EndBubbleGhost(bool restoreGathered = true)
        {
            // Fields are cleared before the ghost is disposed, so anything triggered by the
            // capture release below sees no ghost. Passing false forgets gathered bubbles instead
            // of restoring them, and the debug line is written only when a ghost existed.
            var ghost = _bubbleGhost;
            _bubbleGhost = null; _draggingBubble = null;
            ClearBubbleDropTarget();
            ghost?.Dispose();
            if (Mouse.Captured == this) Mouse.Capture(null);
            Vm.IsBubbleDragging = false;
            if (restoreGathered)
                RestoreGatheredBubbles(null);
            else
                _gatheringBubbles.Clear();
            if (ghost is not null) DelDbg("GHOST end " + SelDesc() + " focus=" + FocusDesc());
        }

        /// <summary>러버밴드를 시작해도 되는 히트인지 — 말풍선과 스크롤바 위에서는 시작하지 않는다.</summary>
        bool IsRubberBandableHit(object originalSource)
        {
            // Walks up from the hit element toward MemoList and refuses bubbles and scrollbars. It
            // returns true only if MemoList was actually reached; a hit outside the list runs out
            // to a null parent and returns false.
            DependencyObject? d = originalSource as DependencyObject;
            while (d is not null && d != MemoList)
            {
                if (d is FrameworkElement fe && IsBubbleHitName(fe.Name)) return false;
                if (d is System.Windows.Controls.Primitives.ScrollBar) return false;
                d = HitWalkParent(d);
            }
            return d != null;
        }

        /// <summary>
        /// These are the element names that mark a bubble hit (a separator memo counts) in the item
        /// templates.
        /// </summary>
        static bool IsBubbleHitName(string? name) =>
            name == "BubbleBorder" || name == "AttachmentTagColumn" || name == "SeparatorRow";

        void StartRubberBand(Point current)
        {
            // Holding Ctrl at start makes the band additive: the currently selected ids are
            // snapshotted as a base that stays selected regardless of the band. Pending click
            // actions are cleared so the final release does not also toggle or open a link.
            // SubTree capture keeps move events arriving when the pointer leaves the list.
            _rubberActive = true;
            DropInputFocus();
            DelDbg("RUBBER start focus=" + FocusDesc());
            _rubberTopIdx = -1; _rubberBottomIdx = -1;
            _rubberAdditiveSelection = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            _rubberSelectionBase = _rubberAdditiveSelection
                ? new System.Collections.Generic.HashSet<string>(Vm.MemoMessages.Where(m => m.IsSelected).Select(m => m.Id))
                : new System.Collections.Generic.HashSet<string>();
            _pendingSelectionToggle = null;
            _pendingUrlOpen = null;
            RubberBandCanvas.Visibility = Visibility.Visible;
            Mouse.Capture(this, CaptureMode.SubTree);
            UpdateRubberBand(current);
        }

        void UpdateRubberBand(Point current)
        {
            // The origin was recorded at the scroll offset when the band began, so it is shifted
            // by how far the list has scrolled since. Example: origin Y 100 and 60 px scrolled
            // down gives a band top of 40; 150 px gives -50, above the visible area.
            if (_rubberPendingOrigin is not { } held) return;
            _rubberLastPoint = current;
            double offsetDelta = (_memoScroll?.VerticalOffset ?? 0) - _rubberOriginVOffset;
            var rubberBand = new Rect(new Point(held.X, held.Y - offsetDelta), current);

            // Only the drawn rectangle is clipped to the list; hit testing below uses the
            // unclipped band.
            var clipRect = new Rect(0, 0, MemoList.ActualWidth, MemoList.ActualHeight);
            var visibleBand = Rect.Intersect(rubberBand, clipRect);
            if (visibleBand.IsEmpty)
            {
                RubberBandRect.Width = 0; RubberBandRect.Height = 0;
            }
            else
            {
                Canvas.SetLeft(RubberBandRect, visibleBand.X);
                Canvas.SetTop(RubberBandRect, visibleBand.Y);
                RubberBandRect.Width = visibleBand.Width;
                RubberBandRect.Height = visibleBand.Height;
            }

            // Only memos and separators with realized containers are tested; unrealized items and
            // failed transforms are skipped. hitTop and hitBottom end up as the first and last
            // intersecting display indices.
            int hitTop = -1, hitBottom = -1;
            var displayList = Vm.MemoDisplayList;
            for (int i = 0; i < displayList.Count; i++)
            {
                if (displayList[i] is not (MemoMessage or SeparatorItem)) continue;
                if (MemoList.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container) continue;
                var el = FindSelectableElement(container);
                if (el is null || el.ActualWidth <= 0) continue;
                Rect bounds;
                try { bounds = el.TransformToAncestor(MemoList).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight)); }
                catch { continue; }
                if (!rubberBand.IntersectsWith(bounds)) continue;
                if (hitTop < 0) hitTop = i;
                hitBottom = i;
            }

            // Past an edge, items beyond it may not be realized, so the remembered extreme is kept
            // and only widened. Example: top index 3 remembered, new hits start at 7, band top
            // below 0, so the top stays 3. With no hits and the band inside the list, the range
            // resets; with no hits past an edge, it is kept.
            bool exitedTop    = rubberBand.Top < 0;
            bool exitedBottom = rubberBand.Bottom > MemoList.ActualHeight;
            if (hitTop >= 0)
            {
                _rubberTopIdx    = exitedTop    && _rubberTopIdx    >= 0 ? Math.Min(_rubberTopIdx,    hitTop)    : hitTop;
                _rubberBottomIdx = exitedBottom && _rubberBottomIdx >= 0 ? Math.Max(_rubberBottomIdx, hitBottom) : hitBottom;
            }
            else if (!exitedTop && !exitedBottom)
            {
                _rubberTopIdx = _rubberBottomIdx = -1;
            }

            bool anyInRange = false;
            // Every item's selection is recomputed on each update, so shrinking the band deselects
            // again. A separator maps to its memo through MemberId, and a flag is written only
            // when it changes.
            for (int i = 0; i < displayList.Count; i++)
            {
                MemoMessage? msg = displayList[i] switch
                {
                    MemoMessage m   => m,
                    SeparatorItem s => Vm.MemoMessages.FirstOrDefault(x => x.Id == s.MessageId),
                    _               => null
                };
                if (msg is null) continue;
                bool inRange  = _rubberTopIdx >= 0 && i >= _rubberTopIdx && i <= _rubberBottomIdx;
                bool targetSel = _rubberAdditiveSelection
                    ? _rubberSelectionBase!.Contains(msg.Id) || inRange
                    : inRange;
                if (msg.IsSelected != targetSel) msg.IsSelected = targetSel;
                anyInRange |= targetSel;
            }
            // Selection mode is switched on here but never off; EndRubberBand turns it off when
            // nothing ended up selected.
            if (anyInRange && !Vm.IsSelectionMode) Vm.IsSelectionMode = true;

            UpdateRubberAutoScroll(current);
        }

        static Border? FindBubbleBorder(DependencyObject container)
            => FindVisualChildren<Border>(container).FirstOrDefault(b => b.Name == "BubbleBorder");

        static FrameworkElement? FindSelectableElement(DependencyObject container)
            => FindBubbleBorder(container) as FrameworkElement
               ?? FindVisualChildren<Grid>(container).FirstOrDefault(g => g.Name == "SeparatorRow");

        void UpdateRubberAutoScroll(Point current)
        {
            // Within 32 px of an edge, speed is 2 plus 0.35 per pixel into the zone, capped at 24
            // px per tick. Example: Y = 10 gives 22 × 0.35 + 2 = 9.7 px upward; Y = -100 hits the
            // 24 cap.
            double listHeight = MemoList.ActualHeight;
            const double EdgeZone = 32, MaxSpeed = 24;
            double velocity = 0;
            if (current.Y < EdgeZone)
                velocity = -Math.Min(MaxSpeed, (EdgeZone - current.Y) * 0.35 + 2);
            else if (current.Y > listHeight - EdgeZone)
                velocity = Math.Min(MaxSpeed, (current.Y - (listHeight - EdgeZone)) * 0.35 + 2);

            _rubberScrollVelocity = velocity;
            if (velocity != 0 && _memoScroll is not null)
            {
                // The timer is created once at Render priority with a 16 ms interval. The handler
                // is removed before being added so repeated calls never subscribe it twice.
                _rubberScrollTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
                    { Interval = TimeSpan.FromMilliseconds(16) };
                _rubberScrollTimer.Tick -= RubberScrollTimer_Tick;
                _rubberScrollTimer.Tick += RubberScrollTimer_Tick;
                if (!_rubberScrollTimer.IsEnabled) _rubberScrollTimer.Start();
            }
            else _rubberScrollTimer?.Stop();
        }

        void RubberScrollTimer_Tick(object? sender, EventArgs e)
        {
            var sv = _memoScroll;
            // The timer stops once the band has ended or velocity is zero.
            if (!_rubberActive || sv is null || _rubberScrollVelocity == 0) { _rubberScrollTimer?.Stop(); return; }
            // The offset is clamped to the scrollable range. At a limit, the tick returns without
            // scrolling while the timer keeps running.
            double newOffset = Math.Clamp(sv.VerticalOffset + _rubberScrollVelocity, 0, sv.ScrollableHeight);
            if (newOffset == sv.VerticalOffset) return;
            sv.ScrollToVerticalOffset(newOffset);
            // The band is recomputed with the last pointer position at Loaded priority, after
            // layout has realized containers for the new offset.
            Dispatcher.BeginInvoke(new Action(() => { if (_rubberActive) UpdateRubberBand(_rubberLastPoint); }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        void EndRubberBand()
        {
            // Selection flags are left as the band set them; only the band's own state, the timer,
            // the canvas and capture are reset.
            _rubberActive = false;
            _rubberPendingOrigin = null;
            _rubberTopIdx = -1; _rubberBottomIdx = -1;
            _rubberAdditiveSelection = false;
            _rubberSelectionBase?.Clear();
            _rubberScrollTimer?.Stop();
            RubberBandCanvas.Visibility = Visibility.Collapsed;
            RubberBandRect.Width = 0; RubberBandRect.Height = 0;
            if (Mouse.Captured == this) Mouse.Capture(null);
            if (Vm.IsSelectionMode && !Vm.MemoMessages.Any(m => m.IsSelected))
                Vm.IsSelectionMode = false;
            DelDbg("RUBBER end " + SelDesc() + " focus=" + FocusDesc());
        }

        // ── 우클릭 메뉴 ───────────────────────────────────────────────
        private void Bubble_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Focus is dropped and the previous right-click highlight is cleared before the menu
            // is built.
            if (sender is not FrameworkElement fe || fe.DataContext is not MemoMessage msg) return;
            DropInputFocus();

            // The items read the memo from their DataContext (Copy_Click, CopyImage_Click, CopyBlock_Click).
            var menu = new ContextMenu { DataContext = msg };
            ClearPreviousRightClickHighlight(msg);

            // Right-clicking an unselected bubble in selection mode replaces the selection with
            // just that bubble.
            if (Vm.IsSelectionMode && !msg.IsSelected)
            {
                foreach (var m in Vm.MemoMessages) { m.IsSelected = false; m.IsRightClickHighlighted = false; }
                _rightClickHighlightedBubble = null;
                msg.IsSelected = true;
            }

            if (Vm.IsSelectionMode)
            {
                // The lists are captured when the menu is built, so the handlers act on this
                // snapshot. Copy skips attachments and timer blocks and joins the remaining
                // contents with newlines.
                var selectedMsgs  = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
                bool hasUnchecked = selectedMsgs.Any(m => !m.Checked);
                bool hasChecked   = selectedMsgs.Any(m => m.Checked);
                var copyableMsgs  = selectedMsgs.Where(m => m.Attachment is null && !m.IsTimerBlock).ToList();

                if (copyableMsgs.Count > 0)
                    menu.Items.Add(BuildMenuItem("복사", "IconCopy", (_, _) =>
                        Clipboard.SetText(string.Join("\n", copyableMsgs.Select(m => m.Content)))));
                // This separator is added even when no copy item precedes it.
                menu.Items.Add(new Separator());
                if (hasUnchecked)
                    menu.Items.Add(BuildMenuItemWithIcon("완료", MakeCompleteIcon(false),
                        (_, _) => { foreach (var m in selectedMsgs.Where(m => !m.Checked)) _ = Vm.ToggleCheckCommand.ExecuteAsync(m.Id); }));
                if (hasChecked)
                    menu.Items.Add(BuildMenuItemWithIcon("완료 취소", MakeCompleteIcon(true, 12),
                        (_, _) => { foreach (var m in selectedMsgs.Where(m => m.Checked)) _ = Vm.ToggleCheckCommand.ExecuteAsync(m.Id); }));
                // The selection is copied and selection mode is exited before the deletion runs on
                // the thread pool.
                menu.Items.Add(BuildMenuItem("삭제", "IconTrash2",
                    (_, _) => { var c = selectedMsgs.ToList(); Vm.IsSelectionMode = false; _ = Vm.BulkDeleteMemosAsync(c.Select(m => m.Id)); },
                    isDanger: true));
            }
            else
            {
                if (msg.Attachment?.IsImage == true)
                {
                    var imgUrl = msg.Attachment.Url;
                    if (!string.IsNullOrEmpty(imgUrl))
                    {
                        menu.Items.Add(BuildMenuItem("복사", "IconCopy", CopyImage_Click));
                        menu.Items.Add(BuildMenuItem("크게보기", "IconMaximize2",
                            (_, _) => MemoThreadViewHelpers.ShowImageViewer(imgUrl, Vm.AttachmentDownloadDir, Window.GetWindow(this))));
                    }
                }
                else if (msg.Attachment is null && !msg.IsTimerBlock)
                {
                    menu.Items.Add(BuildMenuItem("복사", "IconCopy", msg.IsBlockContent ? CopyBlock_Click : Copy_Click));
                    menu.Items.Add(BuildMenuItem("크게보기", "IconMaximize2",
                        (_, _) => MemoThreadViewHelpers.ShowTextViewer(msg.Content, Window.GetWindow(this))));
                }
                // In single mode, a separator is added only if copy/view items exist.
                if (menu.Items.Count > 0) menu.Items.Add(new Separator());
                menu.Items.Add(BuildMenuItemWithIcon(msg.Checked ? "완료 취소" : "완료",
                    MakeCompleteIcon(msg.Checked, msg.Checked ? 12 : 14),
                    (_, _) => _ = Vm.ToggleCheckCommand.ExecuteAsync(msg.Id)));
                if (!msg.IsBlockContent)
                {
                    // Pinning is offered only for non-block content; the label flips by comparing
                    // ids with the pinned message.
                    bool isPinned = Vm.PinnedMessage?.Id == msg.Id;
                    menu.Items.Add(BuildMenuItem(isPinned ? "고정 해제" : "상단고정", "IconPin",
                        (_, _) => Vm.PinMemoCommand.Execute(msg.Id)));
                }
                if (RoomVmHelpers.CanSplitMemo(msg))
                    menu.Items.Add(BuildMenuItem("줄별로 분리", "IconScissors",
                        async (_, _) => { try { await Vm.SplitMemoByLinesAsync(msg.Id); } catch { } }));
                // Attachments get a tag action and other memos an edit action; both open the
                // inline editor, which shows the time fields for a timer block.
                menu.Items.Add(BuildMenuItem(msg.IsAttachment ? "태그" : "수정", msg.IsAttachment ? "IconHash" : "IconPencil",
                    (_, _) => StartInlineEdit(msg)));
                menu.Items.Add(BuildMenuItem("삭제", "IconTrash2",
                    (_, _) => _ = Vm.DeleteMemoCommand.ExecuteAsync(msg.Id), isDanger: true));
            }

            // The highlight is shown only on an unselected bubble and is cleared when the menu
            // closes.
            if (msg is not null && !msg.IsSelected)
            {
                msg.IsRightClickHighlighted = true;
                _rightClickHighlightedBubble = msg;
                var highlightedMsg = msg;
                menu.Closed += (_, _) =>
                { if (highlightedMsg != null) highlightedMsg.IsRightClickHighlighted = false; _rightClickHighlightedBubble = null; };
            }

            // The open flag is set before the menu opens and reset on its Closed event.
            _contextMenuOpen = true;
            menu.Closed += (_, _) => _contextMenuOpen = false;
            menu.PlacementTarget = fe;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void ReplyBadge_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: MemoMessage target })
                OpenCommentsPopup(target);
        }

        private void OpenCommentsPopup(MemoMessage target)
        {
            // Opening comments leaves selection mode; the popup is modeless and owned by this
            // view's window.
            Vm.IsSelectionMode = false;
            var popup = new CommentsPopupWindow(target, Vm) { Owner = Window.GetWindow(this) };
            popup.Show();
        }

        // ── 우클릭 메뉴 헬퍼 ──────────────────────────────────────────

        static MenuItem BuildMenuItem(string header, string iconKey, RoutedEventHandler onClick, bool isDanger = false, double iconSize = 14)
        {
            // DangerBrush is looked up only for danger items. A missing icon key leaves the item
            // without an icon; otherwise the geometry is drawn as a round-capped stroked 24×24
            // path scaled into an iconSize box.
            var item = new MenuItem { Header = header };
            if (isDanger) item.Foreground = (Brush)Application.Current.FindResource("DangerBrush");
            if (Application.Current.TryFindResource(iconKey) is Geometry geo)
            {
                var iconBrush = isDanger ? (Brush)Application.Current.FindResource("DangerBrush") : (Brush)Application.Current.FindResource("TextBrush");
                var path = new System.Windows.Shapes.Path { Data = geo, Width = 24, Height = 24, Stretch = Stretch.Uniform, Stroke = iconBrush, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Fill = Brushes.Transparent, SnapsToDevicePixels = true };
                item.Icon = new Viewbox { Width = iconSize, Height = iconSize, Stretch = Stretch.Uniform, Child = path };
            }
            item.Click += onClick;
            return item;
        }

        static MenuItem BuildMenuItemWithIcon(string header, UIElement icon, RoutedEventHandler onClick, bool isDanger = false)
        {
            var item = new MenuItem { Header = header, Icon = icon };
            if (isDanger) item.Foreground = (Brush)Application.Current.FindResource("DangerBrush");
            item.Click += onClick;
            return item;
        }

        static UIElement MakeCompleteIcon(bool isCancel, double size = 14)
        {
            string iconKey = isCancel ? "IconRotateCcw" : "IconCheck";
            var iconBrush = (Brush)Application.Current.FindResource("TextBrush");
            // A missing geometry yields an empty 14×14 placeholder whatever size is requested.
            if (Application.Current.TryFindResource(iconKey) is not Geometry geo) return new Grid { Width = 14, Height = 14 };
            var path = new System.Windows.Shapes.Path { Data = geo, Width = 24, Height = 24, Stretch = Stretch.Uniform, Stroke = iconBrush, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Fill = Brushes.Transparent };
            return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = path };
        }

        static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            // Yields matches depth-first, each parent before its descendants, lazily, including
            // matches nested inside other matches.
            if (parent is null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) yield return match;
                foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
            }
        }

        // ── Input ──────────────────────────────────────────────────────

        private void SendBtn_Click(object sender, RoutedEventArgs e)
        {
            Vm.SendMemoCommand.Execute(null);
            // Focus returns to the input box after sending.
            InputBox.Focus();
        }

        // ── 드래그 앤 드롭 ────────────────────────────────────────────

        private void InputCard_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops are handled. Notepad rooms return without setting an effect or
            // handling the event, while special rooms refuse the drop explicitly.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var roomId = Vm?.SelectedThreadRoom?.Id;
            if (roomId != null && SettingsService.IsNotepadRoom(roomId)) return;
            if (IsSpecialRoom())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Copy;
            ShowDropOverlay();
            // The timer is created once and restarted on every DragOver, so the overlay stays
            // while events keep arriving and hides 200 ms after they stop.
            if (_dragOverTimer is null)
            {
                _dragOverTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                _dragOverTimer.Tick += (_, _) => { _dragOverTimer.Stop(); HideDropOverlay(); };
            }
            _dragOverTimer.Stop();
            _dragOverTimer.Start();
            e.Handled = true;
        }
    }
}
