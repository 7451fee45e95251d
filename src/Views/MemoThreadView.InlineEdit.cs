using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElneRo.Models;
using ElneRo.ViewModels;
using ElneRo.Services;
using ElneRo.Behaviors;

namespace ElneRo.Views
{
    public partial class MemoThreadView : UserControl
    {
        /// <summary>
        /// Decodes the clipboard image, forces its pixels into Bgra32, then saves it as a temporary
        /// PNG. Sending is deferred to a background dispatcher callback so the dialog opens after
        /// the paste event has finished. Any exception ends the paste without a message.
        /// </summary>
        private void TryPasteClipboardImage() {
            PasteDbg("TryPasteClipboardImage ENTER");
            try {
                // PNG 포맷이 있으면 원본 PNG 바이트에서 먼저 디코드를 시도한다(투명 PNG의 alpha 보존).
                BitmapSource? bmp = null;
                var data = Clipboard.GetDataObject();
                if (data != null && data.GetDataPresent("PNG")) {
                    using var s = data.GetData("PNG") as Stream;
                    // BitmapCacheOption.OnLoad reads the whole stream into the frame, which is why
                    // the using block can dispose the stream right after decoding.
                    if (s != null) bmp = BitmapDecoder.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                }
                // Falls back to the generic clipboard bitmap when there is no PNG entry or when it
                // did not yield a frame.
                if (bmp == null && Clipboard.ContainsImage()) bmp = Clipboard.GetImage();
                if (bmp == null) { PasteDbg("TryPaste: bmp==null RETURN (디코드 실패)"); return; }
                PasteDbg($"TryPaste: bmp OK {bmp.PixelWidth}x{bmp.PixelHeight}");

                int w = bmp.PixelWidth, h = bmp.PixelHeight;
                if (w <= 0 || h <= 0) return;

                // Row size rounded up to whole bytes. For a 3-pixel-wide image at 32 bpp this is
                // (96+7)/8 = 12, which is the same as w*4. At 24 bpp it is (72+7)/8 = 9.
                int bufStride = (w * bmp.Format.BitsPerPixel + 7) / 8;
                var raw = new byte[h * bufStride];
                bmp.CopyPixels(raw, bufStride, 0);

                int dstStride = w * 4;
                byte[] px;
                // For the two 32-bit formats the source rows already have a stride of w*4, so raw
                // can be reused as px with dstStride. Every other format is converted instead.
                if (bmp.Format == PixelFormats.Bgr32) {
                    // X(미사용) 채널을 알파로 쓰므로 255로 강제
                    px = raw;
                    // Starts at index 3 and steps by 4, so only the fourth byte of each pixel is
                    // touched.
                    for (int i = 3; i < px.Length; i += 4) px[i] = 255;
                } else if (bmp.Format == PixelFormats.Bgra32) {
                    // A가 0이고 RGB가 있으면 불투명으로 승격(투명으로 그리지 않음)
                    px = raw;
                    for (int i = 3; i < px.Length; i += 4)
                        if (px[i] == 0 && (px[i-1] | px[i-2] | px[i-3]) != 0) px[i] = 255;
                } else {
                    var conv = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
                    px = new byte[h * dstStride];
                    conv.CopyPixels(px, dstStride, 0);
                }

                var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                wb.WritePixels(new Int32Rect(0, 0, w, h), px, dstStride, 0);
                // Freezing makes the bitmap read-only, so the encoder can use it later without
                // further changes.
                wb.Freeze();

                // 즉시 전송하지 않고 드롭과 동일하게 확인창(FileSendDialog)을 거친다
                // PNG는 임시파일로 저장해 경로를 넘긴다
                var dir = Path.Combine(Path.GetTempPath(), "ElneRo");
                Directory.CreateDirectory(dir);
                // A new GUID in each name keeps repeated pastes from overwriting one another in
                // the shared temp folder.
                var tmpPath = Path.Combine(dir, $"paste_{Guid.NewGuid():N}.png");
                var pngEnc = new PngBitmapEncoder();
                pngEnc.Frames.Add(BitmapFrame.Create(wb));
                using (var tmpFs = File.Create(tmpPath)) pngEnc.Save(tmpFs);
                var entry = new PendingFileEntry(tmpPath, "screenshot.png", "image/png");
                Dispatcher.BeginInvoke(new Action(() => {
                    var picked = FileSendDialog.Show(new[] { entry }, Window.GetWindow(this));
                    // A null or empty selection from the dialog counts as a cancel. In that case
                    // the temp file is removed, and a failed delete is ignored.
                    if (picked != null && picked.Count > 0)
                        Vm.SendDroppedFilesAsync(picked);
                    else {
                        try { File.Delete(tmpPath); } catch { }
                    }
                }), DispatcherPriority.Background);
            } catch { }
        }

        /// <summary>
        /// Maps a brush to a one-letter colour tag by exact colour equality. A colour that differs
        /// from the four listed values in any channel gives null, so that text is written without a
        /// colour tag.
        /// </summary>
        private static string? BrushToColorTag(SolidColorBrush? brush) {
            if (brush == null) return null;
            var color = brush.Color;
            if (color == Color.FromRgb(0xE5, 0x35, 0x35)) return "r";
            if (color == Color.FromRgb(0x22, 0xC5, 0x5E)) return "g";
            if (color == Color.FromRgb(0x33, 0x99, 0xFF)) return "b";
            if (color == Color.FromRgb(0xEA, 0xB3, 0x08)) return "y";
            return null;
        }

        /// <summary>
        /// Rebuilds the document with one zero-margin paragraph per newline-separated line. Inside
        /// each line, text between regex matches becomes plain runs, and each match becomes a run
        /// whose formatting comes from its tag.
        /// </summary>
        private void SetDocumentFromMarkup(RichTextBox rtb, string markup) {
            var doc = rtb.Document;
            doc.Blocks.Clear();
            // Null markup is treated as empty. Splitting "" yields a single empty line, so the
            // document still receives one paragraph.
            foreach (var line in (markup ?? "").Split('\n')) {
                var para = new Paragraph { Margin = new Thickness(0) };
                int pos = 0;
                // Group 1 of each match is taken as the tag name and group 2 as the text shown. A
                // tag name the switch does not list gives an unformatted run holding the same
                // text.
                foreach (Match match in _markupTagRegex.Matches(line)) {
                    // Copies any plain text that comes before this match. For example, a match
                    // starting at index 1 first adds the character at index 0 as a plain run.
                    if (match.Index > pos)
                        para.Inlines.Add(new Run(line.Substring(pos, match.Index - pos)));
                    var run = new Run(match.Groups[2].Value);
                    switch (match.Groups[1].Value) {
                        case "bold": run.FontWeight = FontWeights.Bold; break;
                        case "r": run.Foreground = _brushRed; break;
                        case "g": run.Foreground = _brushGreen; break;
                        case "b": run.Foreground = _brushBlue; break;
                        case "y": run.Foreground = _brushYellow; break;
                        case "code": run.FontFamily = _fontConsolas; run.Foreground = _brushCode; break;
                        case "sql": run.FontFamily = _fontConsolas; run.Foreground = _brushSql; break;
                    }
                    para.Inlines.Add(run);
                    // Moves past the whole match, so the tag characters themselves never show up
                    // as text.
                    pos = match.Index + match.Length;
                }
                if (pos < line.Length)
                    para.Inlines.Add(new Run(line.Substring(pos)));
                // An empty line still gets an empty run, so the blank paragraph stays in the
                // document and survives the round trip.
                if (para.Inlines.Count == 0)
                    para.Inlines.Add(new Run(""));
                doc.Blocks.Add(para);
            }
            if (!doc.Blocks.Any()) {
                doc.Blocks.Add(new Paragraph(new Run("")) { Margin = new Thickness(0) });
            }
        }

        /// <summary>
        /// Inverse of SetDocumentFromMarkup. Paragraphs are joined with '\n', so N blocks produce
        /// N-1 separators. A block that is not a Paragraph adds nothing of its own but is still
        /// separated by a newline.
        /// </summary>
        private static string GetMarkupFromDocument(RichTextBox rtb) {
            var sb = new StringBuilder();
            bool firstParagraph = true;
            foreach (var block in rtb.Document.Blocks) {
                if (!firstParagraph) sb.Append('\n');
                firstParagraph = false;
                if (block is Paragraph p) {
                    foreach (var inline in p.Inlines)
                        AppendInline(sb, inline);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes a run's text wrapped in its tag, or recurses through a span's children inside the
        /// span's tag. LineBreak becomes '\n'. Empty runs and any other inline type are skipped.
        /// </summary>
        private static void AppendInline(StringBuilder sb, Inline inline, string outerTag = "") {
            if (inline is Run run) {
                if (string.IsNullOrEmpty(run.Text)) return;
                var tag = GetInlineTag(run.FontFamily, run.FontWeight, run.Foreground as SolidColorBrush);
                if (tag == outerTag) tag = "";
                if (tag.Length > 0) sb.Append($"<{tag}>");
                sb.Append(run.Text);
                if (tag.Length > 0) sb.Append($"</{tag}>");
            } else if (inline is Span span) {
                // Text properties are inherited by child inlines, so a child that reports the tag
                // already open around it is not wrapped a second time.
                var tag = GetInlineTag(span.FontFamily, span.FontWeight, span.Foreground as SolidColorBrush);
                if (tag == outerTag) tag = "";
                if (tag.Length > 0) sb.Append($"<{tag}>");
                foreach (var child in span.Inlines)
                    AppendInline(sb, child, tag.Length > 0 ? tag : outerTag);
                if (tag.Length > 0) sb.Append($"</{tag}>");
            } else if (inline is LineBreak) {
                sb.Append('\n');
            }
        }

        /// <summary>
        /// Picks only one tag, in this priority: Consolas with the code colour, then Consolas with
        /// the sql colour, then bold, then a colour letter. Bold red text is therefore written as
        /// "bold" and its colour is dropped. Comparison is by colour value, not by brush instance.
        /// </summary>
        private static string GetInlineTag(FontFamily ff, System.Windows.FontWeight fw, SolidColorBrush? fg) {
            if (ff?.Source == "Consolas" && fg?.Color == _brushCode.Color) return "code";
            if (ff?.Source == "Consolas" && fg?.Color == _brushSql.Color) return "sql";
            if (fw == FontWeights.Bold) return "bold";
            return BrushToColorTag(fg) ?? "";
        }

        /// <summary>
        /// Dragging upward gives a negative VerticalChange, so subtracting it makes the box taller.
        /// The result is clamped between the font-based minimum and 180.
        /// </summary>
        private void InputResizeThumb_DragDelta(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double fontSize = Vm?.BubbleFontSize ?? 14;
            // At the default font size of 14 the text-based part is 14*1.45+8 = 28.3. The minimum
            // is the larger of that and BubbleTextChromeWidth.
            double minH = Math.Max(BubbleTextChromeWidth, fontSize * 1.45 + 8);
            double max = 180d;
            // An unset MinHeight reads as 0. In that case the drag starts from the computed
            // default.
            double currentMin = InputBox.MinHeight > 0 ? InputBox.MinHeight : minH;
            double h = Math.Clamp(currentMin - e.VerticalChange, minH, max);
            // 기본 높이로 돌아왔으면 지역 오버라이드를 해제해 이후 폰트 크기 변경도
            // 기본값을 따르게 한다. 명시적으로 조정한 경우에만 그 높이를 유지한다
            if (Math.Abs(h - minH) < 0.5) {
                InputBox.ClearValue(FrameworkElement.MinHeightProperty);
                // Saving 0 records that nothing is stored, which RestoreInputBoxMinHeight treats
                // as "use the default".
                SettingsService.SaveChatInputMinHeight(0);
            } else {
                InputBox.MinHeight = h;
                SettingsService.SaveChatInputMinHeight(h);
            }
        }

        /// <summary>
        /// Reapplies the saved height, clamped into the range for the current font. A saved value
        /// below a larger font's minimum is therefore raised to that minimum.
        /// </summary>
        private void RestoreInputBoxMinHeight()
        {
            double fontSize = Vm?.BubbleFontSize ?? 14;
            double minH = Math.Max(BubbleTextChromeWidth, fontSize * 1.45 + 8);
            double stored = SettingsService.LoadChatInputMinHeight();
            if (stored <= 0) {
                // 저장된 값 없음 = 사용자가 조정해본 적 없음 → 폰트 설정에 맞게 기본 높이 유지
                InputBox.ClearValue(FrameworkElement.MinHeightProperty);
            } else {
                InputBox.MinHeight = Math.Clamp(stored, minH, 180);
            }
        }

        /// <summary>
        /// Returns the TextBox siblings of the given field in their panel's child order. When the
        /// parent is not a Panel, it returns an empty list, which turns the navigation below into a
        /// no-op.
        /// </summary>
        private static List<TextBox> GetTimerFields(TextBox tb)
        {
            var panel = tb.Parent as Panel;
            if (panel == null) return new List<TextBox>();
            return panel.Children.OfType<TextBox>().ToList();
        }

        /// <summary>
        /// Once a field holds MaxLength characters, focus jumps to the next field. The last field
        /// keeps focus.
        /// </summary>
        private void InlineTimerField_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb || tb.Text.Length < tb.MaxLength) return;

            var fields = GetTimerFields(tb);
            int idx = fields.IndexOf(tb);
            if (idx >= 0 && idx < fields.Count - 1)
                fields[idx + 1].Focus();
        }

        private void InlineTimerBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue && sender is TextBox tb &&
                IsInsideEditingBubble(tb)) // ItemsControl 가상화 재활용 인스턴스는 포커스 도둑질 금지
                Dispatcher.BeginInvoke(() => { var f = GetTimerFields(tb); var first = f.Count > 1 ? f[1] : tb; first.Focus(); first.SelectAll(); }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Escape leaves edit mode without saving, and Enter without modifiers saves. Left at caret
        /// 0 or Right at the end, with no selection, moves to the neighbouring field and selects
        /// all of it, so typing replaces that field's value.
        /// </summary>
        private async void InlineTimerBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb || tb.DataContext is not MemoMessage m) return;

            if (e.Key == Key.Escape)
            {
                m.IsEditing = false;
                m.EditIsTimerBlock = false;
                e.Handled = true;
                InputBox.Focus();
                return;
            }

            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                await SaveInlineTimerAsync(m);
                return;
            }

            var fields = GetTimerFields(tb);
            int tbIdx = fields.IndexOf(tb);

            if (e.Key == Key.Left && tb.CaretIndex == 0 && tb.SelectionLength == 0 && tbIdx > 0)
            {
                e.Handled = true;
                fields[tbIdx - 1].Focus();
                fields[tbIdx - 1].SelectAll();
            }
            else if (e.Key == Key.Right && tb.CaretIndex == tb.Text.Length && tb.SelectionLength == 0 && tbIdx < fields.Count - 1)
            {
                e.Handled = true;
                fields[tbIdx + 1].Focus();
                fields[tbIdx + 1].SelectAll();
            }
        }

        /// <summary>
        /// Values that do not parse count as 0. The TimeSpan constructor normalises overflow, so
        /// "0","90","0" becomes 1:30:00. The edit flags are cleared only after the awaited save
        /// finishes.
        /// </summary>
        private async Task SaveInlineTimerAsync(MemoMessage m)
        {
            int.TryParse(m.EditTimerH, out int h);
            int.TryParse(m.EditTimerM, out int mi);
            int.TryParse(m.EditTimerS, out int s);
            var ts = new TimeSpan(h, mi, s);
            // A total of zero or less keeps the existing timer content and saves only the tags.
            if (ts.TotalSeconds > 0)
            {
                var newContent = TimerBlockParser.Format(ts);
                await SaveInlineEditChangesAsync(m, newContent);
            }
            else
            {
                // 시간이 0이면 태그만 저장
                await SaveInlineEditTagsAsync(m);
            }
            m.IsEditing = false;
            m.EditIsTimerBlock = false;
            InputBox.Focus();
        }

        private async void InlineTimerSave_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MemoMessage m)
                await SaveInlineTimerAsync(m);
        }

        /// <summary>
        /// Leaves edit mode without saving. Focus returns to the input box even when the sender
        /// carries no message.
        /// </summary>
        private void InlineTimerCancel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MemoMessage m)
            {
                m.IsEditing = false;
                m.EditIsTimerBlock = false;
            }
            InputBox.Focus();
        }

        /// <summary>
        /// Ends the first message found in edit mode and closes the hashtag dropdown if it is open.
        /// With refocus false, the caller keeps control of focus.
        /// </summary>
        private void CancelAnyEdit(bool refocus = true)
        {
            if (DataContext is not IRoomVm vm) return;
            var editing = vm.MemoMessages.FirstOrDefault(m => m.IsEditing);
            if (editing == null) return;
            editing.IsEditing = false;
            editing.EditIsTableBlock = false;
            editing.EditIsTimerBlock = false;
            if (_hashTagDropdownOpen || HashTagDropdownPopup.IsOpen)
                CloseHashTagDropdown();
            if (refocus)
                InputBox.Focus();
        }

        /// <summary>
        /// Fades the view to transparent and slides it 12 units right over 130 ms, then closes the
        /// room. The _closingRoom flag blocks a second close while the animation runs.
        /// </summary>
        public void CloseRoomAnimated()
        {
            if (_closingRoom || Vm.SelectedThreadRoom == null) return;
            CancelAnyEdit(refocus: false);
            _closingRoom = true;
            // Captured so the completion handler closes the thread only if the same room is still
            // selected after the animation.
            var closingRoom = Vm.SelectedThreadRoom;
            var transform = new TranslateTransform();
            RenderTransform = transform;
            var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
            var totalDuration = TimeSpan.FromMilliseconds(130);
            var fadeOpacity = new DoubleAnimation(1.0, 0.0, totalDuration) { EasingFunction = easing };
            var slideRight = new DoubleAnimation(0.0, 12.0, totalDuration) { EasingFunction = easing };
            fadeOpacity.Completed += (_, _) =>
            {
                if (Vm.SelectedThreadRoom == closingRoom)
                    Vm.CloseThreadRoomCommand.Execute(null);
                // Removing the animations releases the values they hold. Without this step, the
                // local Opacity of 1.0 set next would stay hidden behind the held animated values.
                BeginAnimation(OpacityProperty, null);
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                Opacity = 1.0;
                RenderTransform = null;
                _closingRoom = false;
            };
            BeginAnimation(OpacityProperty, fadeOpacity);
            transform.BeginAnimation(TranslateTransform.XProperty, slideRight);
        }

        /// <summary>
        /// A non-negative _slashCmdIdx is treated as the slash popup being open.
        /// </summary>
        private bool AnyInlineDropdownOpen => _slashCmdIdx >= 0 || _hashTagDropdownOpen || HashTagDropdownPopup.IsOpen;

        private void CloseAllInlineDropdowns() {
            if (_slashCmdIdx >= 0) CloseSlashPopup();
            if (_hashTagDropdownOpen || HashTagDropdownPopup.IsOpen) CloseHashTagDropdown();
        }

        /// <summary>
        /// Returns false if no dropdown was open. Otherwise it closes them all and returns true.
        /// </summary>
        public bool TryCloseInlineDropdown() {
            if (_slashCmdIdx < 0 && !_hashTagDropdownOpen && !HashTagDropdownPopup.IsOpen) return false;
            CloseAllInlineDropdowns();
            return true;
        }

        /// <summary>
        /// Puts one message into inline edit mode after ending any other edit. It sets exactly one
        /// Edit*Block flag for the message kind, or none for attachments and plain text, copies
        /// editable values into the Edit* properties, and scrolls the message into view after
        /// pending layout.
        /// </summary>
        private void StartInlineEdit(MemoMessage m) {
            CancelAnyEdit(refocus: false);
            PrepareEditTags(m);
            if (m.IsAttachment) {
                m.EditIsCodeBlock = false; m.EditIsTableBlock = false; m.EditIsTodoBlock = false; m.EditIsTimerBlock = false;
                m.IsEditing = true;
                Dispatcher.BeginInvoke(() => { MemoList?.ScrollIntoView(m); }, DispatcherPriority.Background);
                return;
            }
            if (m.IsTableBlock) {
                m.EditIsTableBlock = true; m.EditIsTimerBlock = false; m.EditIsCodeBlock = false; m.EditIsTodoBlock = false;
                m.IsEditing = true;
                Dispatcher.BeginInvoke(() => { MemoList?.ScrollIntoView(m); }, DispatcherPriority.Background);
                return;
            }
            if (m.IsTimerBlock) {
                var p = TimerBlockParser.TryParse(m.Content);
                // When the content does not parse as a timer, the method returns without entering
                // edit mode, even though tags were already prepared.
                if (!p.IsTimer) return;
                var ts = p.Duration;
                // Hours come from truncated TotalHours, so durations over a day stay in the hours
                // field. For example, 1 day 2 h 5 min shows "26", "05", "00".
                m.EditTimerH = ((int)ts.TotalHours).ToString("00");
                m.EditTimerM = ts.Minutes.ToString("00");
                m.EditTimerS = ts.Seconds.ToString("00");
                m.EditIsTimerBlock = true; m.EditIsTableBlock = false; m.EditIsCodeBlock = false; m.EditIsTodoBlock = false;
                m.IsEditing = true;
                Dispatcher.BeginInvoke(() => { MemoList?.ScrollIntoView(m); }, DispatcherPriority.Background);
                return;
            }
            if (m.IsTodoBlock) {
                var p = TodoBlockParser.TryParse(m.Content);
                m.EditTodoTitle = p.Title;
                m.EditTodoItems.Clear();
                foreach (var it in p.Items) m.EditTodoItems.Add(new TodoEditItem { Text = it.Text, Done = it.Done });
                if (m.EditTodoItems.Count == 0) m.EditTodoItems.Add(new TodoEditItem());
                m.EditIsTodoBlock = true; m.EditIsTableBlock = false; m.EditIsTimerBlock = false; m.EditIsCodeBlock = false;
            } else if (m.IsCodeBlock) {
                var p = CodeBlockParser.TryParse(m.Content);
                m.EditContent = p.Body + "\n";
                m.EditLanguage = CodeBlockParser.DropdownLabel(p.Language);
                m.EditIsCodeBlock = true; m.EditIsTableBlock = false; m.EditIsTodoBlock = false; m.EditIsTimerBlock = false;
            } else {
                m.EditContent = m.Content + "\n";
                m.EditLanguage = "Code";
                m.EditIsCodeBlock = false; m.EditIsTableBlock = false; m.EditIsTodoBlock = false; m.EditIsTimerBlock = false;
            }
            m.IsEditing = true;
            Dispatcher.BeginInvoke(() => { MemoList?.ScrollIntoView(m); }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Appends a millisecond-timestamped line to a log in the temp folder. Any I/O failure is
        /// ignored, so logging cannot break pasting.
        /// </summary>
        private static void PasteDbg(string msg) {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "tellator_paste.log"), $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}"); } catch { }
        }

        private static void DelDbg(string msg) {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "tellator_delete.log"), $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}"); } catch { }
        }

        /// <summary>
        /// 진단 로그용 포커스 스냅샷.
        /// </summary>
        private static string FocusDesc() {
            // Reports the focused element's type and name, plus the type and active state of the
            // window that holds it.
            var fk = System.Windows.Input.Keyboard.FocusedElement;
            var win = fk is DependencyObject fkObj ? Window.GetWindow(fkObj) : null;
            return $"{fk?.GetType().Name}:{(fk as FrameworkElement)?.Name} win={win?.GetType().Name} active={win?.IsActive}";
        }

        /// <summary>
        /// Builds a one-line summary of the selection mode, with counts of selected,
        /// selected-attachment and editing messages, plus the kind, presence and upload state of
        /// the right-click highlighted bubble.
        /// </summary>
        private string SelDesc() {
            if (!(DataContext is IRoomVm vm)) return "novm";
            var highlighted = _rightClickHighlightedBubble;
            return $"selMode={vm.IsSelectionMode} sel={vm.MemoMessages.Count(x => x.IsSelected)} selAtt={vm.MemoMessages.Count(x => x.IsSelected && x.IsAttachment)} " +
                   $"editing={vm.MemoMessages.Count(x => x.IsEditing)} hl={(highlighted==null?"-":(highlighted.IsAttachment?"att":"txt"))} hlIn={(highlighted!=null && vm.MemoMessages.Contains(highlighted))} hlUp={highlighted?.IsUploading}";
        }
    }
}
