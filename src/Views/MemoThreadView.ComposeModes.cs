using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ElneRo.Behaviors;
using ElneRo.Models;
using ElneRo.Services;

namespace ElneRo.Views;

public partial class MemoThreadView
{
    // ── TagService 変更時のチップ再構築 ───────────────────
    private void OnTagServiceChanged()
    {
        // 削除されたタグを選択中リストから除去
        if (_selectedTagIds.RemoveAll(id => TagService.GetById(id) == null) > 0)
        {
            // The view model's tag string is rewritten only when deleted IDs were actually
            // dropped, so a rename alone leaves NewMemoTagIds untouched.
            if (DataContext is ViewModels.IRoomVm vm)
                vm.NewMemoTagIds = JoinTagIds(_selectedTagIds);
        }
        // Chips are rebuilt on every change, not just on removals, so a renamed tag shows its new
        // name at once.
        RebuildSelectedTagChips();
        // タグを持つメモバブルの #タグ表示を更新（改名分を即座に反映）
        foreach (var m in Vm?.MemoMessages ?? [])
            m.RefreshTagDisplay();
        if (_hashTagDropdownOpen)
        {
            // The rebuild reuses the last filter text; the selection then resets to the first
            // button, or to -1 when nothing matches, because the old index may point past the new
            // list.
            RebuildHashTagButtons(_hashTagCurrentFilter);
            SetHashTagDropdownSelection(_hashTagDropdownBtns.Count > 0 ? 0 : -1);
        }
    }

    // ── Snippet Suggest（入力欄直上 inline）─────────────────

    private void UpdateSnippetSuggest(string caretText)
    {
        // When no slash token sits at the caret, any open suggestion is closed.
        var m = _suggestTokenRegex.Match(caretText);
        if (!m.Success) { CloseSnippetSuggest(); return; }
        var token   = m.Groups[1].Value;   // "/" を除いた部分（大文字小文字はここで保持）
        // This is a case-insensitive prefix match, so token "Sig" matches shortcut "sign"; an
        // empty token would match every snippet.
        var matches = SnippetService.Items.Where(s =>
            s.Shortcut.StartsWith(token, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) { CloseSnippetSuggest(); return; }

        // The token is kept so that ActivateSuggest knows how many characters before the caret to
        // replace.
        _suggestToken = token;
        // Host children, buttons and items are cleared together and refilled in the same order,
        // keeping _suggestButtons and _suggestItems index-aligned for SuggestItem_Click and
        // ActivateSuggest.
        SnippetSuggestHost.Children.Clear();
        _suggestButtons.Clear();
        _suggestItems.Clear();

        foreach (var s in matches)
        {
            var b = BuildSnippetMenuButton(s);
            b.Click += SuggestItem_Click;
            _suggestButtons.Add(b);
            _suggestItems.Add(s);
            SnippetSuggestHost.Children.Add(b);
        }

        // キャレット矩形の取得
        _suggestCaretRect = InputBox.CaretPosition.GetCharacterRect(System.Windows.Documents.LogicalDirection.Forward);

        // The popup starts 8 units left of the caret so the menu text lines up roughly under the
        // typed slash.
        SnippetSuggestPopup.HorizontalOffset = _suggestCaretRect.X - 8;
        // ActualHeight may still describe the previous set of buttons here; the SizeChanged
        // handler places the popup again once layout measures the new content.
        RepositionSnippetSuggest();
        SnippetSuggestPopup.IsOpen = true;

        // The first match is preselected, so a highlighted item exists after every update.
        SetSuggestSelection(0);
    }

    private void RepositionSnippetSuggest()
    {
        // The popup sits above the caret with a 14-unit gap: caret top 300 and menu height 120
        // give an offset of 166.
        SnippetSuggestPopup.VerticalOffset = _suggestCaretRect.Top
                                           - SnippetSuggestBorder.ActualHeight - 14;
    }

    //行数の増減（2 行目＝IME 打鍵中表示が出る等）でメニュー高さが変わったら再配置
    private void SnippetSuggestBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A closed popup is left alone, because its size can still change while it is hidden.
        if (SnippetSuggestPopup.IsOpen)
            RepositionSnippetSuggest();
    }

    private void CloseSnippetSuggest()
    {
        // Returning early keeps the per-keystroke close calls cheap when nothing is open or
        // selected.
        if (_suggestIdx < 0 && !SnippetSuggestPopup.IsOpen) return;
        _suggestIdx = -1;
        SnippetSuggestPopup.IsOpen = false;
    }

    private void SetSuggestSelection(int idx)
    {
        _suggestIdx = idx;
        // Selection is carried only by the Tag value; every other button is reset to null, so
        // exactly one button is marked when idx is in range.
        for (int i = 0; i < _suggestButtons.Count; i++)
            _suggestButtons[i].Tag = i == idx ? "selected" : null;
    }

    private void SuggestItem_Click(object sender, RoutedEventArgs e)
    {
        // All suggestion buttons share this handler, so the clicked button's position in the list
        // gives the item index.
        var idx = _suggestButtons.IndexOf((Button)sender);
        if (idx >= 0) ActivateSuggest(idx);
    }

    /// <summary>選択中のスニペットでトリガー文字列をキャレット位置の内容に置換する。</summary>
    private void ActivateSuggest(int idx)
    {
        if (idx < 0 || idx >= _suggestItems.Count) return;
        var item   = _suggestItems[idx];
        // For example, "/sig" gives a length of 4, which covers the slash as well as the token.
        var tokLen = _suggestToken.Length + 1;   // "/" + token
        // Closing first also resets _suggestIdx before the text change below.
        CloseSnippetSuggest();

        var caret = InputBox.CaretPosition;
        // If the backward position cannot be resolved, the range collapses at the caret and the
        // content is inserted without removing the token.
        var range = new TextRange(caret.GetPositionAtOffset(-tokLen, LogicalDirection.Backward) ?? caret, caret);
        range.Text = item.Content;
        // The caret moves to the end of the inserted content so typing continues after it.
        InputBox.CaretPosition = range.End;
        InputBox.Focus();
    }

    // ── / コマンドポップアップ ─────────────────────────

    private void FilterSlashPopup(string query)
    {
        // Buttons are ordered with snippets first, followed by built-in entries reached through
        // SlashItemNames[i - snippetCount]; snippets compare ignoring case, while built-in names
        // are checked against this lowercased query.
        var q = query.ToLowerInvariant();
        var items = SlashItems;
        int snippetCount = _slashSnippetItems.Count;
        bool anyVisible = false;
        for (int i = 0; i < items.Length; i++)
        {
            // The sheet entry also stays visible when any of its aliases starts with the query.
            bool vis = i < snippetCount
                ? _slashSnippetItems[i].Shortcut.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                : SlashItemNames[i - snippetCount].StartsWith(q)
                  || (SlashItemNames[i - snippetCount] == "sheet"
                      && SheetAliases.Any(a => a.StartsWith(q, StringComparison.OrdinalIgnoreCase)));
            items[i].Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            if (vis) anyVisible = true;
        }
        // With nothing left to show, the popup closes instead of displaying an empty list.
        if (!anyVisible) { CloseSlashPopup(); return; }

        // セパレータの表示制御（スニペット末尾・組み込みコード末尾の各グループ末尾に 1 本）
        var snippetTail = items.Take(snippetCount).Any(b => b.Visibility == Visibility.Visible);
        // The four entries right after the snippets form the code group and everything after them
        // forms the rest; with 3 snippets, indices 3 to 6 are code entries and 7 onward are the
        // rest.
        var codeTail    = items.Skip(snippetCount).Take(4).Any(b => b.Visibility == Visibility.Visible);
        var todoOnly    = items.Skip(snippetCount + 4).Any(b => b.Visibility == Visibility.Visible);
        // A separator appears only between two groups that both have visible entries.
        SlashSeparator.Visibility          = (codeTail && todoOnly) ? Visibility.Visible : Visibility.Collapsed;
        SlashSnippetSeparator.Visibility   = (snippetTail && (codeTail || todoOnly)) ? Visibility.Visible : Visibility.Collapsed;

        // On first display the popup fades in with a duration argument of 100, and the first
        // visible entry is selected.
        if (!IsPopupShown(SlashCommandPopup))
        {
            FadePopupIn(SlashCommandPopup, SlashPopupBorder, 100.0);
            SetSlashSelection(FirstVisibleSlashIdx());
        }
        else if (_slashCmdIdx < 0 || items[_slashCmdIdx].Visibility != Visibility.Visible)
        {
            // An already open popup keeps its selection unless filtering has hidden that entry.
            SetSlashSelection(FirstVisibleSlashIdx());
        }
    }

    private int FirstVisibleSlashIdx()
    {
        var items = SlashItems;
        for (int i = 0; i < items.Length; i++)
            if (items[i].Visibility == Visibility.Visible) return i;
        // Zero is returned when nothing is visible; FilterSlashPopup closes the popup before
        // reaching that case.
        return 0;
    }

    private int NextVisibleSlashIdx(int from)
    {
        var items = SlashItems;
        // The search wraps around: with 5 items, starting from 4 it checks 0 first; if no other
        // entry is visible the loop stops back at from and returns it.
        int idx = (from + 1) % items.Length;
        while (idx != from && items[idx].Visibility != Visibility.Visible)
            idx = (idx + 1) % items.Length;
        return idx;
    }

    private int PrevVisibleSlashIdx(int from)
    {
        var items = SlashItems;
        // Adding items.Length keeps the modulo non-negative: from 0 with 5 items gives 4.
        int idx = (from - 1 + items.Length) % items.Length;
        while (idx != from && items[idx].Visibility != Visibility.Visible)
            idx = (idx - 1 + items.Length) % items.Length;
        return idx;
    }

    private void CloseSlashPopup()
    {
        // The index and every Tag are cleared before the fade-out, so a reopened popup starts with
        // nothing marked.
        _slashCmdIdx = -1;
        foreach (var b in SlashItems) b.Tag = null;
        FadePopupOut(SlashCommandPopup, SlashPopupBorder, 80.0);
    }

    private void SetSlashSelection(int idx)
    {
        _slashCmdIdx = idx;
        var items = SlashItems;
        for (int i = 0; i < items.Length; i++)
            items[i].Tag = i == idx ? "selected" : null;
    }

    private void ActivateSlashCommand(int idx)
    {
        // Indices below the snippet count are snippet entries; the rest are built-in commands.
        if (idx < _slashSnippetItems.Count)
        {
            // スニペット: 本文をエディタ全体に置換（入力中の `/xxx` トークンは上書きされる）
            var snip = _slashSnippetItems[idx];
            CloseSlashPopup();
            // Clearing the blocks and setting the text replaces the whole editor, not just the
            // typed token.
            InputBox.Document.Blocks.Clear();
            new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd).Text = snip.Content;
            InputBox.CaretPosition = InputBox.Document.ContentEnd;
            InputBox.Focus();
            return;
        }
        // The built-in index is shifted by the snippet count: with 2 snippets, idx 5 reads
        // SlashItemLangs[3].
        var lang = SlashItemLangs[idx - _slashSnippetItems.Count];
        if (lang == "sheet")
        {
            // Each mode branch empties the editor so the typed "/command" does not remain behind
            // the panel.
            InputBox.Document.Blocks.Clear();
            CloseSlashPopup();
            SetSheetMode(true);
        }
        else if (lang == "todo")
        {
            InputBox.Document.Blocks.Clear();
            CloseSlashPopup();
            SetTodoMode(true);
        }
        else if (lang == TimerLang)
        {
            InputBox.Document.Blocks.Clear();
            CloseSlashPopup();
            SetTimerMode(true);
        }
        else
        {
            InputBox.Document.Blocks.Clear();
            CloseSlashPopup();
            // The language is set before SetCodeMode so the code panel opens with it.
            _codeLanguage = lang;
            SetCodeMode(true, true);
            CodeInputBox.Focus();
        }
    }

    // ── 表モード管理 ───────────────────────────────────

    private void SetSheetMode(bool on)
    {
        // This guard makes repeat calls harmless and stops the mutual SetXxxMode(false) calls from
        // recursing.
        if (_sheetMode == on) return;
        AnchorMemoScrollToBottomEdge(); // 下端に貼り付いていたらモード切替でもスクロールしない
        _sheetMode = on;
        if (on)
        {
            // Other active modes are switched off first, so only the sheet panel replaces the
            // input box.
            if (_codeMode)  SetCodeMode(false, applyToVm: true);
            if (_todoMode)  SetTodoMode(false);
            if (_timerMode) SetTimerMode(false);
            InputBox.Visibility          = Visibility.Collapsed;
            SheetInputContainer.Visibility = Visibility.Visible;
            // Rows are loaded only on the first open; after that the send, popup and reset paths
            // call LoadRows themselves to clear the grid.
            if (!_sheetInitialized)
            {
                SheetInput.LoadRows();
                _sheetInitialized = true;
            }

            // レイアウトパスの後に最初のセルへフォーカスを移す。
            // TryFocus を直接呼ぶと ContentPresenter 未生成で失敗してしまうため Dispatcher 経由。
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => SheetInput.FocusFirstCell()));
        }
        else
        {
            SheetInputContainer.Visibility = Visibility.Collapsed;
            InputBox.Visibility            = Visibility.Visible;
            InputBox.Focus();
        }
        UpdateOuterSelectedTagsVisibility();
    }

    private async void SheetPopupBtn_Click(object sender, RoutedEventArgs e)
    {
        // Rows, sizes and highlight are captured before leaving the mode, because LoadRows below
        // resets the grid.
        var rows       = SheetInput.GetRows();
        var colW       = SheetInput.GetColWidths();
        var rowH       = SheetInput.GetRowHeights();
        var hlRow      = SheetInput.HighlightRow;
        var hlCol      = SheetInput.HighlightCol;
        SetSheetMode(false);
        SheetInput.LoadRows();
        if (_codeMode) SetCodeMode(false, applyToVm: true);
        // The plain-text draft is cleared so it does not linger behind the dialog.
        Vm.NewMemoText = "";

        // A null result means the dialog produced no message, and nothing is sent.
        var message = Views.TableEditorDialog.ShowNew(rows, colW, rowH, hlRow, hlCol);
        if (message is null) return;
        await Vm.SendPlainMessageAsync(message, true);
    }

    private void SheetCloseBtn_Click(object sender, RoutedEventArgs e) => SetSheetMode(false);

    /// <summary>コードモードを閉じて入力に戻る。コードモードでなければ false。</summary>
    public bool TryCloseCodeMode()
    {
        // The return value tells the caller whether this call closed a mode.
        if (!_codeMode) return false;
        SetCodeMode(false, applyToVm: true);
        InputBox.Focus();
        return true;
    }

    /// <summary>表モードを閉じて入力に戻る。表モードでなければ false。</summary>
    public bool TryCloseSheetMode()
    {
        if (!_sheetMode) return false;
        SetSheetMode(false);
        return true;
    }

    private async void SheetSendBtn_Click(object sender, RoutedEventArgs e) => await SendSheetAsync();

    private async Task SendSheetAsync()
    {
        // A send that arrives after the mode has already closed does nothing.
        if (!_sheetMode) return;
        // The message is formatted from the live grid before the grid is reset.
        var message = TableBlockParser.Format(SheetInput.GetRows(), SheetInput.GetColWidths(), SheetInput.GetRowHeights(),
            SheetInput.HighlightRow, SheetInput.HighlightCol);
        SetSheetMode(false);
        // Because _sheetInitialized is already true, the next SetSheetMode(true) will not reload,
        // so the grid is reset here.
        SheetInput.LoadRows();
        await Vm.SendPlainMessageAsync(message, true);
    }

    private void SheetResetBtn_Click(object sender, RoutedEventArgs e)
    {
        SheetInput.LoadRows();
        // LoadRows はレイアウト生成後に非同期ロードするため、直後の TryFocus は失敗する。
        // SetSheetMode(true) と同じく Dispatcher 経由でレイアウトパス後にフォーカスを移す。
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => SheetInput.FocusFirstCell()));
    }

    /// <summary>
    /// 表ブロックのメモを TableEditorDialog で編集し、結果を保存する。
    /// </summary>
    private async void OpenTableEditorForEdit(MemoMessage m)
    {
        // Content that does not parse as a table block is ignored and the dialog never opens.
        var result = TableBlockParser.TryParse(m.Content);
        if (!result.IsTable) return;

        var message = Views.TableEditorDialog.ShowEdit(result);
        if (message is null) return;
        // Editing flags are cleared only after the save completes; a cancelled dialog leaves the
        // message still in edit mode.
        await SaveInlineEditChangesAsync(m, message);
        m.IsEditing = false;
        m.EditIsTableBlock = false;
        InputBox.Focus();
    }

    /// <summary>
    /// インライン編集バーの「表エディタ」ボタンから TableEditorDialog を開く。
    /// </summary>
    private void InlineSheetEditBtn_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element is walked to its message under edit; nothing happens when none is
        // found.
        if (sender is FrameworkElement fe
            && FindEditingMessage(fe) is { } m)
            OpenTableEditorForEdit(m);
    }

    // ── TODO モード ────────────────────────────────

    private void SetTodoMode(bool on)
    {
        // The same guard as the sheet mode applies here against repeats and recursion.
        if (_todoMode == on) return;
        AnchorMemoScrollToBottomEdge(); // 下端に貼り付いていたらモード切替でもスクロールしない
        _todoMode = on;
        if (on)
        {
            if (_codeMode)  SetCodeMode(false, applyToVm: true);
            if (_sheetMode) SetSheetMode(false);
            if (_timerMode) SetTimerMode(false);
            InputBox.Visibility           = Visibility.Collapsed;
            TodoInputContainer.Visibility = Visibility.Visible;
            // The list always holds at least one blank row when the panel opens.
            if (_todoInputItems.Count == 0) _todoInputItems.Add(new TodoEditItem());
            // Focus is deferred until after layout; Func<bool> is used because Focus returns a
            // bool.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Func<bool>(() => TodoTitleInput.Focus()));
        }
        else
        {
            TodoInputContainer.Visibility = Visibility.Collapsed;
            InputBox.Visibility           = Visibility.Visible;
            InputBox.Focus();
        }
        UpdateOuterSelectedTagsVisibility();
    }

    private void TodoCloseBtn_Click(object sender, RoutedEventArgs e) => SetTodoMode(false);

    private void TodoResetBtn_Click(object sender, RoutedEventArgs e)
    {
        // A reset leaves an empty title and exactly one blank item row.
        TodoTitleInput.Clear();
        _todoInputItems.Clear();
        _todoInputItems.Add(new TodoEditItem());
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Func<bool>(() => TodoTitleInput.Focus()));
    }

    /// <summary>TODO モードを閉じて入力に戻る。TODO モードでなければ false。</summary>
    public bool TryCloseTodoMode()
    {
        if (!_todoMode) return false;
        SetTodoMode(false);
        return true;
    }

    // ── Timer モード ───────────────────────────────────────────

    private void SetTimerMode(bool on)
    {
        // The same guard as the other modes; unlike them, this setter does not update the outer
        // tag visibility.
        if (_timerMode == on) return;
        AnchorMemoScrollToBottomEdge();
        _timerMode = on;
        if (on)
        {
            if (_codeMode)  SetCodeMode(false, applyToVm: true);
            if (_sheetMode) SetSheetMode(false);
            if (_todoMode)  SetTodoMode(false);
            InputBox.Visibility          = Visibility.Collapsed;
            TimerInputContainer.Visibility = Visibility.Visible;
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Func<bool>(() => TimerMinInput.Focus()));
        }
        else
        {
            // Leaving the mode drops the edit target and puts the fields back to "00", so the next
            // open starts a new timer.
            _editingTimerMsg             = null;
            TimerInputContainer.Visibility = Visibility.Collapsed;
            TimerHourInput.Text = TimerMinInput.Text = TimerSecInput.Text = "00";
            InputBox.Visibility          = Visibility.Visible;
            InputBox.Focus();
        }
    }

    private void OnTimerStateTick(TimeSpan remaining, TimeSpan total, bool isActive, bool isPaused)
    {
        // While active, remaining time is rounded up to whole seconds, so 4.2 seconds left shows
        // as 5 and the display does not read zero before the end.
        if (isActive)
        {
            ActiveTimerText   = TimerBlockParser.DisplayText(TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds)));
            ActiveTimerTotal  = total;
            // The ratio is the elapsed fraction: total 60 s with 15 s left gives 0.75; a zero
            // total yields 1.0 and avoids dividing by zero.
            ActiveTimerRatio  = total.TotalSeconds > 0
                ? Math.Clamp(1.0 - remaining.TotalSeconds / total.TotalSeconds, 0.0, 1.0)
                : 1.0;
            ActiveTimerIsActive = true;
            ActiveTimerIsPaused = isPaused;
        }
        else if (total > TimeSpan.Zero)
        {
            // 完了: 合計時間を表示し、進行率は満了
            ActiveTimerText   = TimerBlockParser.DisplayText(total);
            // Once a timer has finished, its total is displayed and the ratio stays full.
            ActiveTimerTotal  = total;
            ActiveTimerRatio  = 1.0;
            ActiveTimerIsActive = false;
            ActiveTimerIsPaused = false;
        }
        else
        {
            // With no timer at all, the display is blanked.
            ActiveTimerText     = string.Empty;
            ActiveTimerTotal    = TimeSpan.Zero;
            ActiveTimerRatio    = 0;
            ActiveTimerIsActive = false;
            ActiveTimerIsPaused = false;
        }
    }

    private void TimerCloseBtn_Click(object sender, RoutedEventArgs e) => SetTimerMode(false);

    /// <summary>タイマーモードを閉じて入力に戻る。タイマーモードでなければ false。</summary>
    public bool TryCloseTimerMode()
    {
        if (!_timerMode) return false;
        SetTimerMode(false);
        return true;
    }

    private void TimerStartBtn_Click(object sender, RoutedEventArgs e) => StartTimerFromInput();

    // hh:mm:ss で秒まで。起動した時刻を開始とし、既存があれば置き換える
    private async void StartTimerFromInput()
    {
        // A failed parse leaves the value at 0, so an empty hour field counts as zero; minutes
        // over 59 still work, since new TimeSpan(0, 90, 0) is 1 h 30 min.
        int.TryParse(TimerHourInput.Text, out var h);
        int.TryParse(TimerMinInput.Text,  out var m);
        int.TryParse(TimerSecInput.Text,  out var s);
        var duration = new TimeSpan(h, m, s);
        // A zero duration does nothing and leaves the timer panel open.
        if (duration <= TimeSpan.Zero) return;
        // The edit target is read before SetTimerMode(false) clears it.
        var editing = _editingTimerMsg;
        SetTimerMode(false);
        // The timer starts before the message is sent or saved, so it runs even while the save is
        // still awaited.
        TimerPopup.StartNewBackground(duration);
        var message = TimerBlockParser.Format(duration);
        // タイマーバブルの編集起動: 編集モードを抜けて同じメモ本文を書き換え（タイマーは継続）
        if (editing is not null)
            await Vm.EditMemoCommand.ExecuteAsync((editing.Id, message));
        else
            await Vm.SendPlainMessageAsync(message, false);
    }

    /// <summary>タイマーバブルの再生ボタン: 設定した時間でタイマーを新規起動（既存は置き換え停止）。</summary>
    private void TimerBubblePlayBtn_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the raw message text; only content that parses as a timer block
        // starts anything.
        if (sender is FrameworkElement fe && fe.Tag is string raw && TimerBlockParser.TryParse(raw) is { IsTimer: true } r)
            TimerPopup.StartNewBackground(r.Duration);
    }

    /// <summary>
    /// Pause and popup both act on TimerPopup's single current timer, whichever bubble is clicked.
    /// </summary>
    private void TimerBubblePauseBtn_Click(object sender, RoutedEventArgs e)   => TimerPopup.TogglePause();
    private void TimerBubblePopupBtn_Click(object sender, RoutedEventArgs e)   => TimerPopup.ShowPopup();

    // ── Timer 時分秒フィールド ──────────────────────────────
    private void TimerField_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Input containing any character outside 0 to 9 is rejected, including full-width digits.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    private void TimerField_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            StartTimerFromInput();
        }
        else if (e.Key == Key.Escape)
        {
            // タイマーモードを閉じて入力欄へフォーカスを戻す（既存 Esc の動作に合わせ）
            e.Handled = true;
            SetTimerMode(false);
        }
        else if (e.Key == Key.Space)
        {
            // Space is swallowed here because the digit filter above does not see it.
            e.Handled = true;
        }
        else if (e.Key == Key.Left || e.Key == Key.Right)
        {
            if (sender is not TextBox tb) return;
            // Arrow keys behave normally inside the text; only at the left or right edge do they
            // jump to the neighbouring field.
            bool atEdge = e.Key == Key.Left ? tb.CaretIndex == 0 : tb.CaretIndex == tb.Text.Length;
            if (!atEdge) return;
            e.Handled = true;
            if (e.Key == Key.Left)
            {
                // The hour field has no left neighbour and the seconds field none to the right;
                // the key is still handled, so the caret just stays put.
                if      (tb == TimerMinInput) { TimerHourInput.Focus(); TimerHourInput.CaretIndex = TimerHourInput.Text.Length; }
                else if (tb == TimerSecInput) { TimerMinInput.Focus();  TimerMinInput.CaretIndex  = TimerMinInput.Text.Length; }
            }
            else
            {
                if      (tb == TimerHourInput) { TimerMinInput.Focus(); TimerMinInput.CaretIndex = 0; }
                else if (tb == TimerMinInput)  { TimerSecInput.Focus(); TimerSecInput.CaretIndex = 0; }
            }
        }
    }

    // 時/分 の各フィールドが最大桁まで入力されたら次のフィールドへ自動フォーカス。秒はそのまま。
    private void TimerField_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Requiring timer mode keeps the "00" reset, which runs after _timerMode is cleared, from
        // moving focus between fields.
        if (!_timerMode || sender is not TextBox tb || tb.Text.Length < tb.MaxLength) return;
        if      (tb == TimerHourInput) TimerMinInput.Focus();
        else if (tb == TimerMinInput)  TimerSecInput.Focus();
    }

    /// <summary>
    /// Selecting everything on focus means typing replaces the "00" placeholder.
    /// </summary>
    private void TimerField_GotFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }

    private async void TodoSendBtn_Click(object sender, RoutedEventArgs e) => await SendTodoAsync();

    private void TodoInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Only the exact Ctrl modifier counts; Ctrl+Shift+S is not a save.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            // The send runs without waiting, because the key handler is synchronous.
            _ = SendTodoAsync();
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            FocusNextTodoRow((TextBox)sender, TodoInputItemsList, _todoInputItems);
        }
    }

    private async System.Threading.Tasks.Task SendTodoAsync()
    {
        if (!_todoMode) return;
        var title = TodoTitleInput.Text.Trim();
        // Items are trimmed and blank ones dropped, so a row of spaces is never sent.
        var items = _todoInputItems
            .Select(i => new TodoBlockParser.TodoItem(i.Text.Trim(), i.Done))
            .Where(i => i.Text.Length > 0)
            .ToList();
        if (title.Length == 0 && items.Count == 0) { SetTodoMode(false); return; }
        var message = TodoBlockParser.Format(title, items);
        SetTodoMode(false);
        // Title and items are cleared after the mode closes, so the next open starts blank.
        TodoTitleInput.Text = "";
        _todoInputItems.Clear();
        await Vm.SendPlainMessageAsync(message, true);
    }

    // ── Inline todo edit ─────────────────────────────────

    private async System.Threading.Tasks.Task SaveInlineTodoAsync(MemoMessage m)
    {
        var title = m.EditTodoTitle.Trim();
        var items = m.EditTodoItems
            .Select(i => new TodoBlockParser.TodoItem(i.Text.Trim(), i.Done))
            .Where(i => i.Text.Length > 0)
            .ToList();
        // An empty result leaves the message content as it was and saves only its tags.
        if (title.Length > 0 || items.Count > 0)
        {
            var message = TodoBlockParser.Format(title, items);
            await SaveInlineEditChangesAsync(m, message);
        }
        else
        {
            await SaveInlineEditTagsAsync(m);
        }
        // Edit mode ends after either save path finishes.
        m.IsEditing = false;
        InputBox.Focus();
    }

    /// <summary>todo の保存キー: Ctrl+S。</summary>
    private static bool IsTodoSaveKey(KeyEventArgs e) =>
        e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control;

    private async void InlineTodoBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The edit area's DataContext is the message being edited inline; an item row's is its item.
        if (sender is not TextBox tb || (FindTodoEditRoot(tb) as FrameworkElement)?.DataContext is not MemoMessage m) return;
        // Escape ends editing without saving anything.
        if (e.Key == Key.Escape) { m.IsEditing = false; e.Handled = true; InputBox.Focus(); }
        else if (IsTodoSaveKey(e)) { e.Handled = true; await SaveInlineTodoAsync(m); }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            // The item list is searched only within this message's edit area.
            var il = FindDescendantItemsControl(FindTodoEditRoot(tb));
            if (il is not null) FocusNextTodoRow(tb, il, m.EditTodoItems);
        }
    }
}
