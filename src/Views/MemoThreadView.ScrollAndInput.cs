/*
 * Backs a room's memo thread with clipboard copy and a timed toast, scroll tracking, paging of
 * older memos, jumps to a given memo bubble, and the input editor. Scrolling shares the flags
 * _stickToBottom, _isPrepending, _scrollBottomPending and _rubberActive, which decide whether a
 * layout change keeps the list at the bottom and whether reaching the top asks the view model for
 * older memos. Input keys pass through a fixed chain: tag removal, snippet suggestions, hashtag
 * completion, slash commands, Alt code-mode shortcuts, then Esc and Enter. _codeMode decides
 * whether text lives in InputBox or the code input, and NewMemoText writes from the view are
 * wrapped in _suppressSync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ElneRo.Behaviors;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.ViewModels;
using UserControl = System.Windows.Controls.UserControl;

namespace ElneRo.Views
{
    public partial class MemoThreadView : UserControl
    {
        /// <summary>
        /// The button's Tag carries the raw code. A missing or empty Tag returns before e.Handled
        /// is set, so that click keeps routing.
        /// </summary>
        private void CopyCodeBlock_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).Tag is not string code || string.IsNullOrEmpty(code))
                return;
            if (ClipboardTextService.TrySetText(CodeBlockParser.ToClipboardText(code)))
            {
                // The toast is queued at Background priority, so it runs after the handler returns
                // and pending higher-priority dispatcher work has run.
                _ = Dispatcher.BeginInvoke(new Action(() => ShowToast("복사되었습니다")), DispatcherPriority.Background);
            }
            else
            {
                // The failure text is read into a local before queuing, so the lambda shows the
                // message as it was at click time.
                var msg = ClipboardTextService.FailureMessage;
                _ = Dispatcher.BeginInvoke(new Action(() => ShowToast(msg)), DispatcherPriority.Background);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Cut is offered only when the sender is a RichTextBox with a non-empty selection. Marking
        /// the event handled keeps other handlers from changing the answer.
        /// </summary>
        private void InputBox_CutCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = sender is RichTextBox rtb && rtb.Selection != null && !rtb.Selection.IsEmpty;
            e.Handled = true;
        }

        private void InputBox_CutExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is not RichTextBox rtb)
                return;
            // If the service reports failure, the command stays unhandled and can route on to
            // other handlers.
            if (ClipboardTextService.TryCutSelection(rtb))
                e.Handled = true;
        }

        /// <summary>
        /// Same success and failure messages as the code-block copy, but the toast is shown at once
        /// instead of being queued.
        /// </summary>
        private void CopyTextWithToast(string text)
        {
            if (ClipboardTextService.TrySetText(text))
                ShowToast("복사되었습니다");
            else
                ShowToast(ClipboardTextService.FailureMessage);
        }

        /// <summary>
        /// Each call cancels the previous toast's pending delay, so only the newest message fades
        /// out. A cancelled call returns before touching opacity. The toast stays fully visible for
        /// 1400 ms and then fades over 300 ms.
        /// </summary>
        private async void ShowToast(string message)
        {
            _toastCts?.Cancel();
            _toastCts = new CancellationTokenSource();
            var token = _toastCts.Token;

            ToastText.Text = message;
            // An animated Opacity overrides the local value, and a finished fade holds at 0.
            // Clearing the animation first is what lets setting Opacity to 1 take effect.
            ToastBorder.BeginAnimation(UIElement.OpacityProperty, null);
            ToastBorder.Opacity = 1;

            // Cancellation means a newer toast has taken over. Returning keeps this older call
            // from fading out the new message.
            try { await Task.Delay(1400, token); }
            catch (TaskCanceledException) { return; }

            ToastBorder.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
        }

        private void MemoScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var sv = (ScrollViewer)sender;
            // The bottom fade shows only while more than 1 px remains below. For example,
            // ScrollableHeight 500 with offset 499.5 leaves 0.5, so it collapses.
            MemoListFadeBottom.Visibility = (sv.ScrollableHeight - e.VerticalOffset > 1)
                ? Visibility.Visible : Visibility.Collapsed;
            // The bottom test allows 24 px of slack. For example, extent 1000, viewport 400 and
            // offset 580 give 980 >= 976, so following the bottom stays on.
            if (e.ExtentHeightChange == 0)
            {
                // 사용자가 직접 스크롤 — 바닥 추종 여부만 갱신. (앵커 보정 중 발생한 이벤트는 extent가 변하므로 이 분기를 타지 않음)
                _stickToBottom = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 24;
            }
            else if (_stickToBottom && !_isPrepending)
            {
                sv.ScrollToVerticalOffset(sv.ScrollableHeight); // 새 메시지로 바뀐 extent에 맞춰 바닥 유지
            }

            // Older memos are requested only within 80 px of the top, when no prepend, pending
            // bottom scroll or rubber-band drag is active, the view model reports more history,
            // and no search query is set. The returned task is not awaited.
            if (!_isPrepending && !_scrollBottomPending && !_rubberActive
                && e.VerticalOffset <= 80 && DataContext is IRoomVm ctx && ctx.HasMoreOlder
                && string.IsNullOrEmpty(_searchQuery))
            {
                ctx.LoadOlderMessagesAsync();
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first ScrollViewer, which may be root
        /// itself, or null. Visual children exist only after a control's template is applied, so it
        /// finds nothing before then.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer sv)
                return sv;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (FindScrollViewer(child) is ScrollViewer found)
                    return found;
            }
            return null;
        }

        private void ScrollToBottom()
        {
            // Both flags are set at once, so ScrollChanged events fired before the deferred scroll
            // neither drop bottom-following nor trigger paging.
            _stickToBottom = true;
            _scrollBottomPending = true;
            // The scroll is queued at Background priority, so layout for newly added items runs
            // before the bottom offset is read.
            _ = Dispatcher.BeginInvoke(new Action(ScrollMemoToBottom), DispatcherPriority.Background);
        }

        /// <summary>편집 패널이 커지는 등 ScrollViewer Viewport가 줄어들 때 — 먼저 CollapsedAbove 우측 정렬을 잡은 뒤 스크롤(같은 프레임 기대).</summary>
        private void AnchorMemoScrollToBottomEdge()
        {
            if (_memoScroll is not { } sv) return;
            bool wasStick = _stickToBottom;
            // The distance from the bottom is taken from the old layout and reapplied after the
            // new one. For example, ScrollableHeight 1000 with offset 900 gives 100. If the
            // viewport shrinks by 150, ScrollableHeight becomes 1150 and the offset is set to
            // 1050.
            double distFromBottom = Math.Max(0, sv.ScrollableHeight - sv.VerticalOffset);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                sv.UpdateLayout();
                sv.ScrollToVerticalOffset(Math.Max(0, sv.ScrollableHeight - distFromBottom));
                // A viewport change leaves the extent the same, so the ScrollChanged events it
                // raises take the user-scroll branch and may recompute _stickToBottom. Restoring
                // the captured value undoes that.
                _stickToBottom = wasStick;
            }), DispatcherPriority.Loaded);
        }

        private void PinBanner_Click(object sender, MouseButtonEventArgs e)
        {
            if (Vm.PinnedMessage == null) return;

            // The bubble is matched by Id among the MemoMessage entries of the display list. If
            // the pinned memo is not loaded, nothing scrolls.
            var pinnedBubble = Vm.MemoDisplayList.OfType<MemoMessage>().FirstOrDefault(m => m.Id == Vm.PinnedMessage.Id);
            if (pinnedBubble != null)
            {
                MemoList.ScrollIntoView(pinnedBubble);
            }
        }

        // 특정 메모 버블을 스크롤 뷰의 정중앙에 오도록 정밀 스크롤 조정
        private void CenterMemo(MemoMessage m)
        {
            // ScrollIntoView followed by UpdateLayout makes the container exist and be placed
            // before its position is measured.
            MemoList.ScrollIntoView(m);
            MemoList.UpdateLayout();

            if (_memoScroll == null) return;
            var scp = FindScrollContentPresenter(_memoScroll);
            if (scp == null) return;

            if (MemoList.ItemContainerGenerator.ContainerFromItem(m) is not FrameworkElement container)
                return;

            var p = container.TranslatePoint(new Point(0, 0), scp);
            // The target top is half the free space, clamped at 0, so a bubble taller than the
            // viewport is aligned to the top. For example, presenter 600 and container 100 give
            // 250. If the container sits at 400, the offset grows by 150.
            double desired = Math.Max(0, (scp.ActualHeight - container.ActualHeight) / 2);
            _memoScroll.ScrollToVerticalOffset(_memoScroll.VerticalOffset + p.Y - desired);
        }

        private void ShakeBubble(MemoMessage m)
        {
            // Only realized containers can be shaken. A memo whose container was not generated is
            // silently skipped.
            var container = MemoList.ItemContainerGenerator.ContainerFromItem(m) as ListBoxItem;
            if (container == null) return;

            var wrapper = FindVisualChildren<Grid>(container).FirstOrDefault(g => g.Name == "BubbleWrapper");
            if (wrapper == null) return;

            var transform = wrapper.RenderTransform as TranslateTransform;
            // A frozen transform cannot be animated, so a fresh TranslateTransform replaces a
            // missing or frozen one.
            if (transform == null || transform.IsFrozen)
            {
                transform = new TranslateTransform();
                wrapper.RenderTransform = transform;
            }

            var animation = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = TimeSpan.FromMilliseconds(150),
                FillBehavior = FillBehavior.Stop
            };

            // The seven keyframes are 60 ms apart, giving 420 ms of motion after a 150 ms delay.
            // The swings shrink and end at 0. FillBehavior.Stop then returns X to its base value.
            double[] zigzag = new double[] { -5, 5, -4, 4, -2, 2, 0 };
            for (int i = 0; i < zigzag.Length; i++)
            {
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(
                    zigzag[i],
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds((i + 1) * 60))
                ));
            }

            transform.BeginAnimation(TranslateTransform.XProperty, animation);
        }
        private void BeginRoomEnterTransition()
        {
            // This returns when the named list element is not yet assigned.
            if (MemoList == null)
                return;

            // Clearing any running opacity animation first lets the local value 0 take effect.
            MemoList.BeginAnimation(UIElement.OpacityProperty, null);
            MemoList.Opacity = 0;

            // 메시지 로드/트리 갱신이 끝난 뒤 한 프레임 후에 스크롤·페이드 (진입 시 검은 화면만 비치던 문제 완화)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (MemoList.Items.Count > 0)
                {
                    // The last item is scrolled into view inside the deferred callback, so it sees
                    // the items loaded by then.
                    MemoList.ScrollIntoView(MemoList.Items[MemoList.Items.Count - 1]);
                }

                MemoList.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });
            }), DispatcherPriority.Background);
        }

        private void MsgScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bool hitBubble = false;
            // The walk goes up from the clicked element and stops at the enclosing ListBoxItem or
            // the tree root. A named bubble part anywhere on that path counts as a hit on a
            // bubble.
            for (DependencyObject? o = e.OriginalSource as DependencyObject;
                 o != null && o is not ListBoxItem;
                 o = HitWalkParent(o))
            {
                if (o is FrameworkElement fe && IsBubbleHitName(fe.Name))
                {
                    hitBubble = true;
                    break;
                }
            }

            if (!hitBubble && _rightClickHighlightedBubble != null)
                ClearRightClickHighlightIfCurrent(_rightClickHighlightedBubble);

            // 빈 공간(리스트 뷰 바깥/여백)을 누르면 입력창(InputBox) 포커스
            if (!hitBubble && e.ChangedButton == MouseButton.Left && !IsSpecialRoom())
            {
                FocusActiveInput();
            }

            // A Ctrl-modified press keeps selection mode, and so does a press on a bubble. A plain
            // press elsewhere ends it, unless a context menu closed less than 300 ms earlier.
            if (Vm.IsSelectionMode && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                if (hitBubble)
                    return;
                // 우클릭/롱프레스 메뉴 닫힘 직후엔 일반 선택 종료를 건너뜀 (불필요한 전체 리빌드 방지)
                if ((DateTime.Now - _lastContextMenuCloseTime).TotalMilliseconds < 300)
                    return;
                Vm.IsSelectionMode = false;
            }
            if (e.ChangedButton == MouseButton.Left && !_contextMenuOpen && IsRubberBandableHit(e.OriginalSource) && !IsSpecialRoom())
            {
                // The rubber-band origin is recorded in list coordinates together with the scroll
                // offset at that moment.
                _rubberPendingOrigin = e.GetPosition(MemoList);
                _rubberOriginVOffset = _memoScroll?.VerticalOffset ?? 0;
            }
        }
        /// <summary>
        /// VisualTreeHelper.GetParent throws for elements that are not a Visual or Visual3D, such
        /// as a Run inside text. Those elements are walked through their logical parent instead.
        /// </summary>
        private static DependencyObject? HitWalkParent(DependencyObject node)
        {
            if (node is Visual or System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(node);
            return LogicalTreeHelper.GetParent(node);
        }

        private void MsgScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                return;

            e.Handled = true;
            // Wheel input is used only with Ctrl held, and it is marked handled so the list does
            // not scroll. Each notch changes the size by 1 within 10 to 28, so 28 plus one notch
            // stays 28.
            Vm.BubbleFontSize = Math.Clamp(Vm.BubbleFontSize + (e.Delta > 0 ? 1 : -1), 10, 28);
            RebuildSelectedTagChips();
            RefreshImeCaretAfterFontSizeChange();
        }

    /// <summary>
    /// Every branch returns once it handles a key, so earlier features win. For example, Enter
    /// while the snippet suggestion list is open picks the suggestion instead of sending.
    /// </summary>
    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
            // 선택 태그(보내기 키들보다 먼저 - 빈 입력에서 Backspace 시 가장 최근 태그 제거)
            if (e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None
                && TryRemoveLastSelectedTagFromEmptyInput())
            {
                e.Handled = true;
                return;
            }

            // 슬래시 포함 패턴 AutoComplete: 팝업 키보드 네비게이션
            if (_suggestIdx >= 0 && Keyboard.Modifiers == ModifierKeys.None)
            {
                int n = _suggestButtons.Count;
                if (e.Key == Key.Up)
                {
                    // Selection wraps at both ends. For example, with n = 4, Up from 0 gives (0 -
                    // 1 + 4) % 4 = 3, and Down from 3 gives 0.
                    SetSuggestSelection((_suggestIdx - 1 + n) % n);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Down)
                {
                    SetSuggestSelection((_suggestIdx + 1) % n);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter)
                {
                    ActivateSuggest(_suggestIdx);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    CloseSnippetSuggest();
                    e.Handled = true;
                    return;
                }
            }

            // #태그#AutoComplete: Tab=전진, Enter=현재 선택 완성
            if (HandleHashTagKey(e.Key))
            {
                e.Handled = true;
                return;
            }

            // 슬래시 팝업 키보드 네비게이션
            if (_slashCmdIdx >= 0 && Keyboard.Modifiers == ModifierKeys.None)
            {
                // The slash list moves with the visible-index helpers instead of plain modulo,
                // which skips entries that are not visible.
                if (e.Key == Key.Up) { SetSlashSelection(PrevVisibleSlashIdx(_slashCmdIdx)); e.Handled = true; return; }
                if (e.Key == Key.Down) { SetSlashSelection(NextVisibleSlashIdx(_slashCmdIdx)); e.Handled = true; return; }
                if (e.Key == Key.Enter) { ActivateSlashCommand(_slashCmdIdx); e.Handled = true; return; }
                if (e.Key == Key.Escape) { CloseSlashPopup(); e.Handled = true; return; }
            }
            // Alt+C/S/X/J: 코드 블록 모드 진입
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                string? lang = key switch
                {
                    Key.C => "code", Key.S => "sql", Key.X => "xml", Key.J => "json", _ => null
                };
                if (lang != null)
                {
                    // The language is stored before SetCodeMode, which reads it for the label and
                    // for the code-block text sent to the view model.
                    _codeLanguage = lang;
                    SetCodeMode(true, true);
                    CodeInputBox.Focus();
                    e.Handled = true;
                    return;
                }
            }
            // Esc(단독)=포커스 해제, Shift/Ctrl+Enter=줄바꿈, Enter=발송

            if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
            {
                Window? win = Window.GetWindow(this);
                if (win != null)
                {
                    // Focus moves to the window itself, which takes keyboard focus away from the
                    // input.
                    FocusManager.SetFocusedElement(win, win);
                    Keyboard.Focus(win);
                }
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Enter)
                return;

            bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // Shift or Ctrl with Enter inserts a line break and is handled, so nothing is sent.
            if (isShift || isCtrl)
            {
                e.Handled = true;
                BreakParagraphWithCaretAnchor(InputBox);
                return;
            }

            // Plain Enter sends, and marking it handled stops the RichTextBox from inserting a
            // paragraph as well.
            Vm.SendMemoCommand.Execute(null);
            e.Handled = true;
    }

    /// <summary>
    /// InputBox 마크다운 자동 완성.
    /// - &lt;위치&gt; 입력 시 &lt;/위치&gt; 태그를 캐럿 위치에 즉시 삽입.
    /// </summary>
    private void InputBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only a typed '>' outside code mode is handled. textBefore holds all document text up to
        // the caret.
        if (e.Text != ">" || _codeMode) return;

        var caret = InputBox.CaretPosition;
        var textBefore = new TextRange(InputBox.Document.ContentStart, caret).Text;

        // = 입력 후 > 입력 → ⇒ 기호로 자동 변환
        if (textBefore.EndsWith("="))
        {
            // If an '=' precedes the caret, it is replaced by the arrow and the '>' itself is
            // suppressed. For example, typing "a=" and then '>' leaves "a⇒".
            var eq = caret.GetPositionAtOffset(-1, LogicalDirection.Backward);
            if (eq is not null)
            {
                e.Handled = true;
                var arrowRange = new TextRange(eq, caret);
                arrowRange.Text = "⇒";
                InputBox.CaretPosition = arrowRange.End;
                return;
            }
        }

        // The pattern needs '<' followed by a letter-led name ending at the caret. "<div" becomes
        // "<div></div>", while "</div" does not match, so typing a closing tag adds nothing.
        var match = Regex.Match(textBefore, @"<([a-zA-Z][a-zA-Z0-9]*)$");
        if (!match.Success) return;

        string tag = match.Groups[1].Value;
        string closing = $"</{tag}>";

        e.Handled = true;
        var ins = caret.GetInsertionPosition(LogicalDirection.Forward);
        ins.InsertTextInRun($">{closing}");
        // An offset of 1 steps past the inserted '>', which puts the caret between the opening and
        // closing tags.
        var newCaret = ins.GetPositionAtOffset(1, LogicalDirection.Forward);
        if (newCaret is not null) InputBox.CaretPosition = newCaret;
    }

    /// <summary>VM NewMemoText -> 편집 UI(코드 다싱글 / InputBox 수식기호). VM→UI 경로.</summary>
    private void ApplyNewMemoTextToUI(string? newText)
    {
        // This is the view-model-to-view direction. Empty text clears the tags and both editors,
        // code-block text switches to code mode with its body, and anything else goes into
        // InputBox as markup.
        if (string.IsNullOrEmpty(newText))
        {
            // 보내기 후 비우기: 입력창과 함께 선택 태그도 비운다.
            ClearAllSelectedTags();
            if (_codeMode)
            {
                SetCodeInputText("", fromVm: false);
                CodeInputPlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                SetDocumentFromMarkup(InputBox, "");
                var startPos = InputBox.Document.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
                if (startPos is not null) InputBox.CaretPosition = startPos;
            }
            return;
        }

        var parsed = CodeBlockParser.TryParse(newText);
        if (parsed.IsCode)
        {
            _codeLanguage = parsed.Language;
            // applyToVm is false because the text came from the view model. Writing NewMemoText
            // back here would echo it.
            SetCodeMode(true, false);
            SetCodeInputText(parsed.Body, fromVm: true);
            MoveCodeInputCaretToEnd();
            CodeInputPlaceholder.Visibility = string.IsNullOrEmpty(parsed.Body) ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            SetCodeMode(false, false);
            SetDocumentFromMarkup(InputBox, newText);
            FocusInputBoxAtEnd();
        }
    }

    private void FocusInputBoxAtEnd()
    {
        InputBox.Focus();
        // ContentEnd is not a caret position. Searching backward from it gives the last place the
        // caret can sit.
        var endPos = InputBox.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
        if (endPos is not null) InputBox.CaretPosition = endPos;
    }

    /// <summary>코드 다싱글 모드 전환. VM 쪽 NewMemoText도 CodeBlock 형식으로 동기화.</summary>
    private void SetCodeMode(bool on, bool applyToVm)
    {
        // An unchanged mode still refreshes the label. For example, Alt+S while already in code
        // mode only switches the shown language.
        if (_codeMode == on)
        {
            UpdateCodeLanguageLabel();
            return;
        }

        // This runs before the editors swap visibility, so the distance from the bottom is
        // measured under the old layout.
        AnchorMemoScrollToBottomEdge();

        _codeMode = on;
        if (on)
        {
            // 시트 모드와 상호 배타: 켜져 있으면 끄고 진입
            if (_sheetMode) SetSheetMode(false);
            if (_todoMode) SetTodoMode(false);
            if (_timerMode) SetTimerMode(false);
            InputBox.Visibility = Visibility.Collapsed;
            CodeInputContainer.Visibility = Visibility.Visible;
            // InputBox의 리치 텍스트가 있으면 CodeInputBox로 이관 (빈 경우만)
            if (string.IsNullOrEmpty(GetCodeInputText()))
            {
                // Rich text moves into the code editor only when the code editor is empty. TrimEnd
                // drops the trailing line break that TextRange.Text adds at paragraph ends.
                var fromInput = new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd).Text.TrimEnd();
                if (!string.IsNullOrEmpty(fromInput))
                {
                    SetCodeInputText(fromInput, fromVm: true);
                    MoveCodeInputCaretToEnd();
                    InputBox.Document.Blocks.Clear();
                }
            }
            if (applyToVm && DataContext is IRoomVm ctx)
            {
                string body = GetCodeInputText();
                _suppressSync = true;
                // The view model receives the body wrapped by CodeBlockParser.Format, or "" when
                // the body is empty.
                ctx.NewMemoText = string.IsNullOrEmpty(body) ? "" : CodeBlockParser.Format(_codeLanguage, body);
                _suppressSync = false;
            }
            CodeInputPlaceholder.Visibility = string.IsNullOrEmpty(GetCodeInputText()) ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            CodeInputContainer.Visibility = Visibility.Collapsed;
            InputBox.Visibility = Visibility.Visible;
            if (applyToVm && DataContext is IRoomVm ctx)
            {
                _suppressSync = true;
                // The code text is rebuilt as one zero-margin paragraph of Runs joined by
                // LineBreaks, with '\r' trimmed. For example, "a\r\nb" becomes Run "a", LineBreak,
                // Run "b". An empty body leaves InputBox unchanged.
                var body = GetCodeInputText();
                if (!string.IsNullOrEmpty(body))
                {
                    InputBox.Document.Blocks.Clear();
                    var p = new System.Windows.Documents.Paragraph { Margin = new Thickness(0) };
                    var lines = body.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (p.Inlines.Count > 0)
                            p.Inlines.Add(new System.Windows.Documents.LineBreak());
                        p.Inlines.Add(new System.Windows.Documents.Run(lines[i].TrimEnd('\r')));
                    }
                    InputBox.Document.Blocks.Add(p);
                }
                ctx.NewMemoText = GetMarkupFromDocument(InputBox);
                _suppressSync = false;
            }
        }
        UpdateCodeLanguageLabel();
        UpdateOuterSelectedTagsVisibility();
    }

    /// <summary>
    /// Buttons and snippet items are kept at matching indices, so button i stands for item i. An
    /// open slash popup is closed because its index may now point elsewhere.
    /// </summary>
    private void RebuildSlashSnippetButtons()
    {
        SlashSnippetHost.Children.Clear();
        _slashSnippetButtons.Clear();
        _slashSnippetItems.Clear();
        foreach (var s in SnippetService.Items)
        {
            var btn = BuildSnippetMenuButton(s);
            btn.Click += SlashCommandItem_Click;
            _slashSnippetButtons.Add(btn);
            _slashSnippetItems.Add(s);
            SlashSnippetHost.Children.Add(btn);
        }
        if (_slashCmdIdx >= 0) CloseSlashPopup();
    }

    private Button BuildSnippetMenuButton(SnippetItem s)
    {
        var shortcutTb = new TextBlock
        {
            Text = s.DisplayShortcut,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 52,
        };
        var previewTb = new TextBlock
        {
            Text = s.Preview,
            Margin = new Thickness(8, 0, 0, 0),
            MaxWidth = 280,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // A resource reference, unlike a one-time lookup, keeps the preview brush in step when the
        // resource is replaced.
        previewTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var itemRow = new StackPanel { Orientation = Orientation.Horizontal };
        itemRow.Children.Add(shortcutTb);
        itemRow.Children.Add(previewTb);
        var btn = new Button
        {
            Style = (Style)FindResource("SlashMenuItem"),
            Content = itemRow,
        };
        return btn;
    }

    /// <summary>
    /// The commit pattern is tried before the inline one, and code mode or empty text never
    /// triggers. A committed name replaces its length plus 2, so a 3-character name replaces 5. An
    /// inline query replaces its length plus 1, so "ab" replaces 3.
    /// </summary>
    internal static HashTagTriggerState GetHashTagTriggerState(string textBeforeCaret, bool codeMode)
    {
        if (codeMode || string.IsNullOrEmpty(textBeforeCaret))
            return new HashTagTriggerState(false, "", 0, false);

        var commitMatch = _hashTagCommitRegex.Match(textBeforeCaret);
        if (commitMatch.Success)
        {
            var committedName = commitMatch.Groups[1].Value;
            return new HashTagTriggerState(true, committedName, committedName.Length + 2, true);
        }

        var inlineMatch = _hashTagInlineRegex.Match(textBeforeCaret);
        if (!inlineMatch.Success)
            return new HashTagTriggerState(false, "", 0, false);

        var query = inlineMatch.Groups[1].Value;
        return new HashTagTriggerState(true, query, query.Length + 1, false);
    }

    /// <summary>팝업이 표시 중이거나(=열림+페이드 진행 중 포함) Show 중이면 true.</summary>
    private bool IsPopupShown(Popup popup)
    {
        // A closed popup is not shown, and an open one with no tracked fade is shown. An open
        // popup whose tracked fade targets 0 counts as hidden.
        if (!popup.IsOpen) return false;
        if (!_popupFades.TryGetValue(popup, out var anim)) return true;
        return anim.To != 0; // FadeOut(To==0) 중이면 표시 중이 아님, 그 외는 표시 중으로 간주
    }

    /// <summary>팝업을 페이드인으로 표시. ease가 null이면 선형, EaseOut이면 빠르게 나타남.</summary>
    private void FadePopupIn(Popup popup, UIElement border, double ms, IEasingFunction? ease = null)
    {
        // Opacity starts at 0 only when the popup was closed. An already open popup, even mid
        // fade-out, animates up from its current opacity because the animation has no From.
        if (!popup.IsOpen)
        {
            border.BeginAnimation(UIElement.OpacityProperty, null);
            border.Opacity = 0;
            popup.IsOpen = true;
        }
        var anim = new DoubleAnimation(1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
        // On completion the entry is removed only if it still holds this animation, so a newer
        // fade stays tracked.
        anim.Completed += (_, _) => { if (_popupFades.TryGetValue(popup, out var a) && a == anim) _popupFades.Remove(popup); };
        _popupFades[popup] = anim;
        border.BeginAnimation(UIElement.OpacityProperty, anim);
    }
    }
}
