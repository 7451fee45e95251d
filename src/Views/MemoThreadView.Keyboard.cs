/*
 * Code-behind for a memo thread view that turns keyboard and mouse input into memo actions:
 * pasting files or images, deleting, copying, leaving edit and entry modes, and editing memos,
 * code blocks and separators in place. Root_PreviewKeyDown runs on the tunnelling pass, so it sees
 * keys before the focused child. It tests Ctrl+V, Shift+3, Escape, Delete and Ctrl+C in a fixed
 * order, and most matching branches mark the event handled and return. The inline TextBox and
 * RichTextBox handlers share view fields with the hashtag dropdown: the message and box that own
 * the dropdown, the active token length, and the current code box. A single 100 ms DispatcherTimer
 * re-highlights that code box after typing pauses. A static diagnostic hook registers class
 * handlers on Window once and forwards binding warnings to a trace listener.
 */
using ElneRo.Behaviors;
using ElneRo.Converters;
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ElneRo.Views;

public partial class MemoThreadView : UserControl
{
    // Trace WPF data-binding failures plus Delete key and focus events.
    private static void HookDeleteDiag()
    {
        // Makes the hook run only once, because RegisterClassHandler has no unregister and a
        // second call would log every event twice.
        if (_delDbgHooked) return;
        _delDbgHooked = true;
        PresentationTraceSources.Refresh();
        PresentationTraceSources.DataBindingSource.Listeners.Add(new DelBindTrace());
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
        // The final true is handledEventsToo, so a Delete press is logged even after an inner
        // element has handled it.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler((s, e) =>
            {
                // While an IME is active, Delete can arrive as Key.ImeProcessed with the real key
                // in ImeProcessedKey, so both forms are tested.
                if (e.Key == Key.Delete || (e.Key == Key.ImeProcessed && e.ImeProcessedKey == Key.Delete))
                    DelDbg($"WIN {s?.GetType().Name} key={e.Key} ime={e.ImeProcessedKey} handled={e.Handled} focus={FocusDesc()}");
            }), true);
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((s, e) =>
            {
                // Logs only focus moves that leave this view or land on a Window; every other
                // focus change returns early.
                if (e.OldFocus is not MemoThreadView && e.NewFocus is not Window) return;
                // StackTrace(1) skips the lambda's own frame, frames with no method are dropped,
                // and at most 40 caller names are kept.
                var frames = new System.Diagnostics.StackTrace(1).GetFrames()
                    .Select(f => f.GetMethod())
                    .Where(m => m != null)
                    .Select(m => (m.DeclaringType?.Name + "." + m.Name))
                    .Take(40);
                DelDbg($"FOCUS {DescribeElement(e.OldFocus)} -> {DescribeElement(e.NewFocus)}\n    " + string.Join("\n    ", frames));
            }), true);
    }

    private void Root_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Logs every ImeProcessed key here, not only those whose ImeProcessedKey is Delete.
        if (e.Key == Key.Delete || e.Key == Key.ImeProcessed)
            DelDbg($"ROOT key={e.Key} ime={e.ImeProcessedKey} {SelDesc()} focus={FocusDesc()}");

        // Ctrl+V: log the clipboard formats before pasting
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Clipboard calls can throw while another process holds the clipboard, so this logging
            // block catches its own errors and the paste logic below still runs.
            try
            {
                var dataObj = System.Windows.Clipboard.GetDataObject();
                PasteDbg($"ROOT_KEYDOWN focusInBox={InputBox.IsKeyboardFocusWithin} special={IsSpecialRoom()} " +
                    $"rid={Vm?.SelectedThreadRoom?.Id} containsImage={System.Windows.Clipboard.ContainsImage()} " +
                    $"uni={dataObj?.GetDataPresent(System.Windows.DataFormats.UnicodeText)} " +
                    $"txt={dataObj?.GetDataPresent(System.Windows.DataFormats.Text)} " +
                    $"bmp={dataObj?.GetDataPresent(System.Windows.DataFormats.Bitmap)} " +
                    $"png={dataObj?.GetDataPresent("PNG")} " +
                    $"imgpng={dataObj?.GetDataPresent("image/png")} " +
                    $"formats=[{(dataObj != null ? string.Join(",", dataObj.GetFormats()) : "null")}]");
            }
            catch (Exception ex) { PasteDbg("ROOT_KEYDOWN ERR " + ex.Message); }
        }

        // Files and images are taken over only when focus is outside the main input box and the
        // room is not special; otherwise the key goes on to normal handling.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control &&
            !InputBox.IsKeyboardFocusWithin &&
            !IsSpecialRoom())
        {
            // 1) 텍스트 입력 요소에 포커스가 없고 클립보드에 파일이 있으면 파일 paste (우선순위 최상)
            if (!(Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) && TryPasteClipboardFiles())
            {
                e.Handled = true;
                return;
            }

            // 2) 클립보드에 이미지가 있으면 이미지 paste
            var clipDataObj = System.Windows.Clipboard.GetDataObject();
            // Besides WPF's own image test, PNG data is accepted under two format names.
            if (System.Windows.Clipboard.ContainsImage() ||
                (clipDataObj?.GetDataPresent("PNG") ?? false) ||
                (clipDataObj?.GetDataPresent("image/png") ?? false))
            {
                // The event is marked handled however the image paste turns out, so the default
                // paste does not run afterwards.
                TryPasteClipboardImage();
                e.Handled = true;
                return;
            }
        }

        // Shift+3: start inline edit of the right-click highlighted attachment
        if (e.Key == Key.D3 && Keyboard.Modifiers == ModifierKeys.Shift &&
            !(Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase))
        {
            // The shortcut is ignored while any text box has focus, so typing Shift+3 there still
            // enters text normally.
            var memo = _rightClickHighlightedBubble;
            if (memo != null &&
                memo.IsAttachment && !memo.IsEditing &&
                !memo.IsUploading && !memo.IsUploadPending)
            {
                e.Handled = true;
                StartInlineEdit(memo);
                return;
            }
        }

        if (e.Key == Key.Escape)
        {
            // Escape: if editing an attachment, cancel edit directly
            var allEditing = (DataContext as ViewModels.IRoomVm)?.MemoMessages
                .FirstOrDefault(m => m.IsEditing);
            // An attachment edit ends before the dropdown check, so its edit does not stay open
            // behind a dropdown.
            if (allEditing != null && allEditing.IsAttachment)
            {
                CancelAnyEdit();
                e.Handled = true;
                return;
            }

            // Close any open inline dropdown first (priority over other Escape behaviors)
            if (AnyInlineDropdownOpen)
            {
                CloseAllInlineDropdowns();
                e.Handled = true;
                return;
            }

            // Escape: close edit mode
            if (allEditing != null)
            {
                CancelAnyEdit();
                e.Handled = true;
                return;
            }

            if (_codeMode)
            {
                SetCodeMode(false, applyToVm: true);
                InputBox.Focus();
                e.Handled = true;
                return;
            }
            if (_sheetMode)
            {
                SetSheetMode(false);
                e.Handled = true;
                return;
            }
            if (_todoMode)
            {
                SetTodoMode(false);
                e.Handled = true;
                return;
            }
            if (Vm.IsSelectionMode)
            {
                Vm.IsSelectionMode = false;
                e.Handled = true;
                return;
            }
            if (Vm.IsPopup)
            {
                // In a popup, Escape closes the whole hosting window rather than the room.
                Window.GetWindow(this)?.Close();
                e.Handled = true;
                return;
            }
            if (Vm.SelectedThreadRoom != null && !IsSpecialRoom())
            {
                // This branch does not return, but the later branches test other keys, so nothing
                // else runs for Escape.
                CloseRoomAnimated();
                e.Handled = true;
            }
        }
        // Delete key: delete selected or right-clicked messages
        if (e.Key == Key.Delete)
        {
            // Only delete message if not in inline edit mode
            var isInEdit = Vm.MemoMessages.Any(x => x.IsEditing);
            // While any memo is being edited, Delete is left to the edit box and deletes no memo.
            if (!isInEdit)
            {
            // True only when the input box has focus and holds non-whitespace text. Example: the
            // box is focused and holds "  ", Trim leaves length 0, so the highlighted memo can
            // still be deleted.
            var inputHasContent = InputBox.IsKeyboardFocusWithin &&
                new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd).Text.Trim().Length > 0;

            // Selection mode takes precedence over the right-click highlight; with nothing
            // selected, the key is still swallowed.
            if (Vm.IsSelectionMode)
            {
                var selItems = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
                if (selItems.Count == 0) { e.Handled = true; return; }
                if (!ConfirmDialog.Show("선택 삭제", $"선택한 {selItems.Count}개의 메모를 삭제하시겠습니까?", "삭제", "IconTrash2")) { e.Handled = true; return; }
                // Selection mode is switched off first, and the bulk delete is started without
                // being awaited, so the handler returns at once.
                Vm.IsSelectionMode = false;
                Vm.BulkDeleteMemosAsync(selItems.Select(m => m.Id));
                e.Handled = true;
                return;
            }

            var target = _rightClickHighlightedBubble;
            if (target != null && !inputHasContent)
            {
                if (!ConfirmDialog.Show("삭제 확인", "이 메모를 삭제하시겠습니까?", "삭제", "IconTrash2"))
                {
                    e.Handled = true;
                    return;
                }
                // The id is captured and the highlight field is cleared before the delete command
                // runs, so the field never points at a removed memo; the command is not awaited.
                var id = target.Id;
                target.IsRightClickHighlighted = false;
                _rightClickHighlightedBubble = null;
                Vm.DeleteMemoCommand.ExecuteAsync(id);
                e.Handled = true;
                return;
            }
        }
        }
        // Ctrl+C: copy highlighted bubble(s) text to clipboard (skip when input box has focus)
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            List<MemoMessage> copySources;
            // Outside selection mode, only the right-clicked bubble is copied, and only when the
            // input box lacks focus; otherwise the method returns unhandled and the normal Ctrl+C
            // copy proceeds.
            if (Vm.IsSelectionMode)
                copySources = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
            else if (_rightClickHighlightedBubble != null && !InputBox.IsKeyboardFocusWithin)
                copySources = new List<MemoMessage> { _rightClickHighlightedBubble };
            else
                return;

            // In selection mode with nothing selected, Ctrl+C is swallowed and nothing is copied.
            if (copySources.Count == 0) { e.Handled = true; return; }

            var text = string.Join("\n", copySources
                .Where(m => m.Attachment == null && !m.IsTimerBlock)
                .Select(m => m.IsTableBlock
                    ? TableBlockParser.ToTsv(TableBlockParser.TryParse(m.Content).Rows)
                    : m.IsTodoBlock
                        ? TodoBlockParser.ToFormattedText(m.Content)
                        : CodeBlockParser.ToClipboardText(m.Content)));
            if (!string.IsNullOrEmpty(text))
            {
                // Run after the native WPF copy so it cannot overwrite our clipboard write
                Dispatcher.InvokeAsync(() => CopyTextWithToast(text), System.Windows.Threading.DispatcherPriority.Background);
            }
            // The key is marked handled even when the text came out empty, for example when every
            // source was an attachment.
            e.Handled = true;
        }
    }

    // --- Edit-mode outside-click cancel helpers ---

    private void Root_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Nothing is done unless some memo is being edited.
        var editing = (DataContext as ViewModels.IRoomVm)?.MemoMessages
            .FirstOrDefault(m => m.IsEditing);
        if (editing == null) return;

        // If the click source is not a DependencyObject, every check is skipped and the edit ends
        // at the bottom of the method.
        if (e.OriginalSource is DependencyObject src)
        {
            // 1) 해시태그 편집 대상이 있고 클릭이 드롭다운(Popup) 내부면
            //    -> 각 항목 Click이 처리하므로 cancel/close 하지 않고 조기 return.
            if (_editingTagMessage != null && IsInsideHashTagDropdown(src))
                return;

            // 2) 첨부 메모는 편집 중 외부 영역 클릭 시 즉시 취소
            if (editing.IsAttachment)
            {
                // For attachments, a click inside the bubble keeps the edit and a click outside
                // ends it; either way the dropdown and bubble checks below do not apply.
                if (!IsInsideEditingBubble(src))
                    CancelAnyEdit();
                return;
            }

            // 3) 해시태그 드롭다운이 열려 있으면 드롭다운만 닫음 (편집모드 유지)
            if (_hashTagDropdownOpen || HashTagDropdownPopup.IsOpen)
            {
                CloseHashTagDropdown();
                return;
            }

            // 4) 해당 일반 메모 편집 박스 내부 클릭은 유지
            if (IsInsideEditingBubble(src))
                return;
        }
        // 5) 그 밖의 외부 영역 클릭 -> 편집모드 취소
        CancelAnyEdit();
    }

    /// <summary>
    /// Walks up from the click source and returns true at the first FrameworkElement whose
    /// DataContext is a memo in edit mode. Because DataContext is inherited, any element inside the
    /// editing bubble matches.
    /// </summary>
    private static bool IsInsideEditingBubble(DependencyObject? current)
    {
        while (current != null)
        {
            if (current is FrameworkElement fe && fe.DataContext is MemoMessage mi && mi.IsEditing)
                return true;
            // The visual parent is used only for Visual and Visual3D. When it is null, as for a
            // Run or the root of a popup, the walk falls back to the logical parent, which lets it
            // climb out of popups.
            var parent = (current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D)
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : null;
            current = parent ?? System.Windows.LogicalTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Uses the same visual-then-logical walk as IsInsideEditingBubble, but stops at the dropdown's
    /// Border instead of at an editing memo.
    /// </summary>
    private bool IsInsideHashTagDropdown(DependencyObject src)
    {
        // Walk up the visual + logical tree from the click source; if we hit the dropdown
        // Border, the user is interacting with the dropdown itself (an item or its inside padding).
        DependencyObject? cur = src;
        while (cur != null)
        {
            if (cur == HashTagDropdownBorder)
                return true;
            var parent = (cur is System.Windows.Media.Visual || cur is System.Windows.Media.Media3D.Visual3D)
                ? System.Windows.Media.VisualTreeHelper.GetParent(cur)
                : null;
            cur = parent ?? System.Windows.LogicalTreeHelper.GetParent(cur);
        }
        return false;
    }

    /// <summary>
    /// When the box hides, the dropdown closes only if it belongs to this box. When the box shows
    /// inside an editing bubble, it takes focus.
    /// </summary>
    private void InlineEditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox tb) return;
        // Hide -> close hash-tag dropdown (in case it was bound to this box)
        if (!(bool)e.NewValue)
        {
            if (_hashTagInlineEditBox == tb)
                CloseHashTagDropdown();
            return;
        }
        if (IsInsideEditingBubble(tb))
        {
            tb.Focus();
            // The caret is set one character before the end. Example: Text "abc\n" gives caret 3,
            // just before the newline; for empty text, Max keeps the caret at 0.
            tb.CaretIndex = Math.Max(0, tb.Text.Length - 1);
        }
    }

    // Hash-tag detection on inline edit TextBox input (token-aware)
    private void InlineEditBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox tb || tb.DataContext is not MemoMessage mi) return;

        // Only the text before the caret is examined, so the trigger is the token the caret is
        // currently typing.
        var local = GetHashTagTriggerState(tb.Text.Substring(0, tb.CaretIndex), false);
        // Recording the owning message, box and token length lets KeyDown route dropdown keys to
        // this box and lets the chosen tag replace exactly the typed token.
        if (local.IsActive && !local.CommitOnSpace)
        {
            _editingTagMessage = mi;
            _hashTagInlineEditBox = tb;
            _hashTagActiveTokenLength = local.TokenLength;
            // The popup is anchored above the edit box and raised 2 pixels.
            HashTagDropdownPopup.PlacementTarget = tb;
            HashTagDropdownPopup.Placement = PlacementMode.Top;
            HashTagDropdownPopup.HorizontalOffset = 0;
            HashTagDropdownPopup.VerticalOffset = -2;
            FilterHashDropdown(local.Query);
        }
        else
        {
            // Close if dropdown was bound to THIS bubble when no local trigger
            if (_hashTagDropdownOpen && _editingTagMessage == mi)
                CloseHashTagDropdown();
        }
    }

    private void InlineCodeRichBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.RichTextBox rich) return;
        // When the box shows, the document is rebuilt as highlighted paragraphs. The suppress flag
        // keeps TextChanged from firing during the rebuild, which would restart the timer and
        // overwrite EditContent with a half-built text.
        if ((bool)e.NewValue && IsInsideEditingBubble(rich))
        {
            _editingCodeRich = rich;
            // Load the highlighted content, then focus with the caret at the end
            var mi = rich.DataContext as MemoMessage;
            var lang = (mi?.EditLanguage ?? "code").ToLowerInvariant();
            var content = (mi?.EditContent ?? "");
            // Trailing CR and LF are trimmed so the rebuilt document gets no empty last paragraph
            // and the caret lands after the last real character.
            var trimmed = content.TrimEnd('\r', '\n');
            _suppressEditCodeHighlight = true;
            try
            {
                rich.Document.Blocks.Clear();
                foreach (var para in BuildHighlightedParagraphs(trimmed, lang))
                    rich.Document.Blocks.Add(para);
            }
            finally
            {
                _suppressEditCodeHighlight = false;
            }
            rich.Focus();
            rich.CaretPosition = rich.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
        }
        else if (_editingCodeRich == rich)
        {
            _editingCodeRich = null;
            _editCodeHighlightDebounce?.Stop();
        }
    }

    private void InlineCodeRichBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips the changes this view makes itself while rebuilding or re-highlighting.
        if (_suppressEditCodeHighlight) return;
        if (sender is not RichTextBox rich) return;
        _editingCodeRich = rich;

        // The timer is created once and shared by all code boxes; its tick reads _editingCodeRich
        // instead of a captured box.
        if (_editCodeHighlightDebounce == null)
        {
            _editCodeHighlightDebounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _editCodeHighlightDebounce.Tick += (_, _) =>
            {
                // During IME composition the tick returns without stopping the timer, so it fires
                // again every 100 ms and re-highlights once composition ends.
                if (_imeComposing) return;
                _editCodeHighlightDebounce.Stop();
                // Use _editingCodeRich (may have changed to a different rich box)
                var r = _editingCodeRich;
                if (r == null || !r.IsVisible) return;
                var mi = r.DataContext as MemoMessage;
                var lang = (mi?.EditLanguage ?? "code").ToLowerInvariant();
                _suppressEditCodeHighlight = true;
                try
                {
                    RehighlightRich(r, lang);
                }
                finally
                {
                    _suppressEditCodeHighlight = false;
                }
            };
        }
        // Stop then Start restarts the interval. Example: keys at 0, 50 and 90 ms give one tick at
        // about 190 ms.
        _editCodeHighlightDebounce.Stop();
        _editCodeHighlightDebounce.Start();

        // EditContent is updated on every change, without waiting for the timer.
        if (rich.DataContext is MemoMessage localMi)
            localMi.EditContent = GetRichPlainText(rich);
    }

    private async void InlineCodeRichBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not RichTextBox rich || rich.DataContext is not MemoMessage mi) return;

        // Escape: close edit without saving
        if (e.Key == Key.Escape)
        {
            mi.IsEditing = false;
            e.Handled = true;
            InputBox.Focus();
            return;
        }

        // Enter / Shift+Enter: break the paragraph keeping the caret anchored
        if (e.Key == Key.Enter && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
        {
            e.Handled = true;
            // Plain Enter and Shift+Enter both split the paragraph here; other modifier
            // combinations fall through to the box's default handling.
            BreakParagraphWithCaretAnchor(rich);
            return;
        }

        // Ctrl+S: save and exit edit
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            // The text to save is read from the box itself and formatted with the lower-cased
            // language; edit mode ends only after the save has been awaited.
            string editContent = CodeBlockParser.Format(mi.EditLanguage.ToLowerInvariant(), GetRichPlainText(rich));
            await SaveInlineEditChangesAsync(mi, editContent);
            mi.IsEditing = false;
            InputBox.Focus();
            return;
        }
    }

    // --- Inline editing helpers ---
    private async void InlineEditBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox tb || tb.DataContext is not MemoMessage mi)
            return;

        // Hash-tag dropdown handling (when open for THIS bubble's inline edit box)
        if (_hashTagInlineEditBox == tb && HandleHashTagKey(e.Key))
        {
            e.Handled = true;
            return;
        }

        // Escape: close dropdown (if open) or close edit mode
        if (e.Key == Key.Escape)
        {
            if (_hashTagDropdownOpen || HashTagDropdownPopup.IsOpen)
            {
                CloseHashTagDropdown();
                e.Handled = true;
                return;
            }
            mi.IsEditing = false;
            e.Handled = true;
            InputBox.Focus();
            return;
        }

        // Enter (without Shift) or Ctrl+S: save and exit edit
        if ((e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) ||
            (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control))
        {
            e.Handled = true;
            // Only trailing LF characters are trimmed, and only code-block memos are formatted
            // before saving.
            string editCE = tb.Text.TrimEnd('\n');
            string editContent = mi.EditIsCodeBlock
                ? CodeBlockParser.Format(mi.EditLanguage.ToLowerInvariant(), editCE)
                : editCE;
            await SaveInlineEditChangesAsync(mi, editContent);
            mi.IsEditing = false;
            InputBox.Focus();
        }
    }

    private void RemoveHashTagTokenFromInputBox(int tokenLength)
    {
        if (tokenLength <= 0) return;
        var tp = InputBox.CaretPosition;
        // The offset counts document symbols. If no position exists that far back, the range
        // collapses to the caret and nothing is removed.
        var range = new TextRange(tp.GetPositionAtOffset(-tokenLength, LogicalDirection.Backward) ?? tp, tp);
        range.Text = "";
        InputBox.CaretPosition = range.End;
    }

    private static void RemoveHashTagTokenFromInlineEditBox(System.Windows.Controls.TextBox tb, int tokenLength)
    {
        if (tokenLength <= 0) return;
        // Start is clamped to 0 and the length to the remaining text. Example: "ab #fo", caret 6,
        // token 3 gives start 3, removes "#fo" and leaves "ab " with caret 3.
        int start = Math.Max(0, tb.CaretIndex - tokenLength);
        tb.Text = tb.Text.Remove(start, Math.Min(tokenLength, tb.Text.Length - start));
        tb.CaretIndex = start;
    }

    // --- Separator line handlers ---
    private void Separator_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ctrl+Click: start selection mode and toggle this separator
        if (sender is not FrameworkElement fe || fe.DataContext is not SeparatorItem si) return;
        // Without Ctrl the press passes on to Separator_Click.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if (!Vm.IsSelectionMode) Vm.IsSelectionMode = true;
        si.IsSelected = !si.IsSelected;
        // The toggled separator's MessageId is recorded as the selection anchor.
        _selectionAnchorMemoId = si.MessageId;
        e.Handled = true;
    }

    private async void Separator_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not SeparatorItem si) return;

        // Clicks on the checkbox are left to the checkbox itself
        if (IsCheckBoxHit(e.OriginalSource as DependencyObject))
        {
            e.Handled = true;
            return;
        }

        if (Vm.IsSelectionMode)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                return; // already handled by PreviewMouseLeftButtonDown
            si.IsSelected = !si.IsSelected;
            _selectionAnchorMemoId = si.MessageId;
            e.Handled = true;
            return;
        }

        // Outside selection mode, a plain click asks for confirmation and then awaits the
        // separator's deletion.
        var result = ConfirmDialog.Show("구분선 삭제", "이 구분선을 삭제하시겠습니까?", "삭제", "IconTrash2");
        if (result) await Vm.DeleteMemoCommand.ExecuteAsync(si.MessageId);
        e.Handled = true;
    }

    /// <summary>
    /// Unlike the two walks above, this one takes the logical parent only for non-visual nodes;
    /// when a visual has no visual parent, the walk ends there.
    /// </summary>
    private static bool IsCheckBoxHit(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is CheckBox) return true;
            source = (source is Visual || source is System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }
}
