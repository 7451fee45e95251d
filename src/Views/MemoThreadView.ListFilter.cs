/*
 * Keeps a chat-style memo list usable while its contents change. It holds the reading position
 * when older memos are inserted, and it filters the list by checked state and by a debounced text
 * or tag query. A search bar slides open and closed on Ctrl+F. The current query in _searchQuery
 * is shared by the filter predicate, the debounce timer, the full load for search and the match
 * counter, while _searchBarAnim lets only the newest open or close animation finish its cleanup.
 * On a DataContext change, popup view models get topmost handling, prepend callbacks and property
 * sync, while other handlers swap in a notepad, pin the list width, run the pin and completed-item
 * menus and route focus to the active input.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElneRo.Services;
using ElneRo.ViewModels;
using ElneRo.Models;

namespace ElneRo.Views;

public partial class MemoThreadView : UserControl
{
    #region Prepend (이전 메시지 로드 시 스크롤 보정)

    /// <summary>
    /// Installs two view-model callbacks that keep the visible memo in place while older memos are
    /// inserted above it. The before-callback records an anchor item and its offset from the
    /// viewport top. The after-callback finds that item again once layout has caught up and scrolls
    /// by the difference.
    /// </summary>
    private void WirePrependCallbacks(IRoomVm vm)
    {
        vm.OnBeforePrependOlder = () =>
        {
            // The flag is raised before the null check. The after-callback's finally block clears
            // it even when there is no scroll viewer and it returns early.
            _isPrepending = true;
            if (_memoScroll == null) return;

            _prependAnchorItem = null;
            _prependAnchorOffset = 0;
            // Forces a layout pass so container positions match the current scroll offset before
            // measuring.
            _memoScroll.UpdateLayout();

            // 현재 뷰포트에 걸쳐 있는 첫 항목을 앵커로 삼는다
            foreach (var item in MemoList.Items)
            {
                var container = MemoList.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                // Virtualized items without a realized container are skipped.
                if (container == null) continue;

                var pos = container.TranslatePoint(new Point(0, 0), _memoScroll);
                // The first item whose bottom edge is below the viewport top is the topmost item
                // still showing. Example: an item at Y = -30 with height 50 ends at 20, so it is
                // chosen with offset -30 even though its top is scrolled off.
                if (pos.Y + container.ActualHeight > 0)
                {
                    _prependAnchorItem = item;
                    _prependAnchorOffset = pos.Y;
                    break;
                }
            }
        };

        vm.OnAfterPrependOlder = () =>
        {
            // Posted at Render priority so the inserted items have been generated and laid out
            // before the anchor is measured again.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (_prependAnchorItem == null || _memoScroll == null) return;
                    // Makes sure the anchor has a realized container after the insert. This may
                    // itself move the viewport, and the delta below absorbs that.
                    MemoList.ScrollIntoView(_prependAnchorItem);
                    _memoScroll.UpdateLayout();

                    var container = MemoList.ItemContainerGenerator.ContainerFromItem(_prependAnchorItem) as FrameworkElement;
                    if (container == null) return;

                    var newPos = container.TranslatePoint(new Point(0, 0), _memoScroll);
                    // Delta is how far the anchor drifted. Example: recorded at -30 and now at 370
                    // after 400 px of memos went in above, so the offset grows by 400 and the
                    // anchor sits at -30 again.
                    var delta = newPos.Y - _prependAnchorOffset;
                    // Drift under half a pixel is ignored to avoid needless sub-pixel scrolling.
                    if (Math.Abs(delta) > 0.5)
                        _memoScroll.ScrollToVerticalOffset(_memoScroll.VerticalOffset + delta);
                }
                finally
                {
                    // Runs on every path, including the early returns, so the prepend flag is
                    // cleared and the view model's completion callback fires.
                    _isPrepending = false;
                    vm.OnAfterPrependOlderCompleted?.Invoke();
                }
            }, System.Windows.Threading.DispatcherPriority.Render);
        };
    }

    #endregion
    #region Input focus

    private void ScheduleRoomInputFocus()
    {
        // Focus is skipped when no room is selected and for notepad rooms.
        if (DataContext is not IRoomVm vm) return;
        if (vm.SelectedThreadRoom?.Id is not { } rid) return;
        if (SettingsService.IsNotepadRoom(rid)) return;
        // ContextIdle defers focusing until layout and pending input are processed. The
        // loaded-and-visible check runs at that point because the view may have been hidden or
        // unloaded in between.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded || !IsVisible) return;
            FocusActiveInput();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>현재 입력 모드에 맞는 입력란에 포커스</summary>
    public void FocusActiveInput()
    {
        if (_codeMode)
        {
            CodeInputBox.Focus();
            MoveCodeInputCaretToEnd();
        }
        else if (_sheetMode)
        {
            SheetInput.FocusFirstCell();
        }
        else if (_todoMode)
        {
            TodoTitleInput.Focus();
        }
        else if (_timerMode)
        {
            TimerMinInput.Focus();
        }
        else
        {
            FocusInputBoxAtEnd();
        }
    }

    private void DropInputFocus()
    {
        // Making the control itself focusable lets it take keyboard focus, which pulls focus out
        // of whichever input box held it.
        Focusable = true;
        Keyboard.Focus(this);
    }

    #endregion

    #region Checked 필터

    /// <summary>
    /// Re-evaluation only matters while checked items are hidden. InvokeAsync moves the refresh out
    /// of the property-change notification.
    /// </summary>
    private void Msg_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // 체크 변경 시 필터 재평가
        if (e.PropertyName == "Checked" && Vm.HideChecked)
            Dispatcher.InvokeAsync(RefreshFilter);
    }

    /// <summary>
    /// The filter goes on the default collection view of MemoDisplayList, which WPF shares among
    /// all bindings to that collection that lack their own view. The eye icon and menu text are
    /// then synced.
    /// </summary>
    private void ApplyFilterBinding()
    {
        if (DataContext is not IRoomVm vm) return;
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(vm.MemoDisplayList);
        view.Filter = FilterPredicate;
        ApplyHideCheckedUI();
    }

    /// <summary>
    /// Rules apply in this order. Non-memo items are hidden during a search. With HideChecked on, a
    /// date divider stays only if its date group has an unchecked memo, and checked memos are
    /// hidden even while searching. With no query every remaining memo shows; otherwise a memo
    /// shows if its content or a tag name contains the query, ignoring case.
    /// </summary>
    private bool FilterPredicate(object item)
    {
        bool hasSearch = !string.IsNullOrEmpty(_searchQuery);

        // 메모가 아닌 항목(날짜 구분선 등)은 숨김 필터 대상 아님
        // 단, 검색 중일 때 날짜 구분선은 항상 숨김
        if (item is not MemoMessage msg)
        {
            if (hasSearch) return false;

            // Each divider scans the whole display list, matching memos by comparing DateKey with
            // the divider's Label.
            if (item is DateDividerItem dd && DataContext is IRoomVm vmDivider && vmDivider.HideChecked)
            {
                // 해당 날짜 그룹에 체크 안 된 항목이 하나라도 있으면 구분선 표시
                return vmDivider.MemoDisplayList
                    .OfType<MemoMessage>()
                    .Any(mm => mm.DateKey == dd.Label && !mm.Checked);
            }
            return true;
        }

        if (DataContext is IRoomVm vm && vm.HideChecked && msg.Checked)
            return false;

        if (!hasSearch) return true;

        bool contentMatch = msg.Content?.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase) == true;
        // A leading '#' is stripped for tag matching only. Example: the query "#work" matches a
        // tag named "work" or "homework", but content must contain "#work" itself. A query of just
        // "#" leaves tagQuery empty, so only content can match.
        string tagQuery = _searchQuery.TrimStart('#');
        bool tagMatch = tagQuery.Length > 0 &&
            msg.BubbleTags.Any(t => t.Name.Contains(tagQuery, StringComparison.OrdinalIgnoreCase));
        return contentMatch || tagMatch;
    }

    /// <summary>
    /// Folds many requests into one Background-priority refresh of divider visibility. It is
    /// skipped when checked items aren't hidden or a search is active, since dividers are already
    /// hidden during a search.
    /// </summary>
    private void ScheduleDividerRefresh()
    {
        if (_dividerRefreshScheduled) return;
        if (DataContext is not IRoomVm vm) return;
        if (!vm.HideChecked || !string.IsNullOrEmpty(_searchQuery)) return;

        _dividerRefreshScheduled = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is reset before refreshing so a request arriving later can schedule another
            // refresh. The conditions are tested again because they may have changed while the
            // refresh was queued.
            _dividerRefreshScheduled = false;
            if (DataContext is IRoomVm v && v.HideChecked && string.IsNullOrEmpty(_searchQuery))
                System.Windows.Data.CollectionViewSource.GetDefaultView(v.MemoDisplayList).Refresh();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Refreshing the shared view reruns FilterPredicate on every item, and then the match count is
    /// updated.
    /// </summary>
    private void RefreshFilter()
    {
        if (DataContext is not IRoomVm vm) return;
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(vm.MemoDisplayList);
        view.Refresh();
        UpdateSearchCount(view);
    }

    private void UpdateSearchCount(System.ComponentModel.ICollectionView view)
    {
        if (string.IsNullOrEmpty(_searchQuery))
        {
            SearchCount.Text = "";
            return;
        }
        // Counts the items that pass the filter. Dividers are filtered out during a search, so
        // this equals the number of matching memos.
        int count = System.Linq.Enumerable.Count(System.Linq.Enumerable.Cast<object>(view));
        SearchCount.Text = $"{count}건";
    }

    private void SearchToggle_Click(object sender, RoutedEventArgs e) => ToggleSearchBar();

    #endregion

    #region 메모 리스트 너비 고정

    public double MemoListWidth => MemoList.ActualWidth;
    /// <summary>
    /// A NaN Width means no fixed width has been set locally, so the list sizes automatically.
    /// </summary>
    public bool IsMemoListWidthPinned => !double.IsNaN(MemoList.Width);

    /// <summary>너비가 주어지면 MemoList 너비를 고정하고 오른쪽 정렬, 아니면 기본값으로 되돌린다.</summary>
    public void PinMemoListWidth(double? width)
    {
        // A null, zero or negative width unpins: ClearValue removes the local values so the styled
        // or default width and alignment apply again.
        if (width is double w && w > 0)
        {
            MemoList.Width = w;
            MemoList.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            return;
        }

        MemoList.ClearValue(FrameworkElement.WidthProperty);
        MemoList.ClearValue(FrameworkElement.HorizontalAlignmentProperty);
    }

    #endregion

    #region 노트패드 토글

    /// <summary>
    /// State and visibility change before the await, so the input bar is already gone while the
    /// notepad loads. Without a room id nothing changes.
    /// </summary>
    private async void ShowNotepad()
    {
        var room = Vm?.SelectedThreadRoom;
        string? roomId = room?.Id;
        if (string.IsNullOrEmpty(roomId)) return;
        _notepadVisible = true;
        NotepadHost.Visibility = Visibility.Visible;
        InputBarRoot.Visibility = Visibility.Collapsed;
        await NotepadHost.ShowNotepadAsync(roomId);
    }

    private void HideNotepad()
    {
        _notepadVisible = false;
        NotepadHost.Visibility = Visibility.Collapsed;
        InputBarRoot.Visibility = Visibility.Visible;
    }

    #endregion
    #region 새 창으로 열기
    private void OpenInNewWindow_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the view is hosted by the main view model; in a popup this does nothing.
        if (DataContext is MainViewModel vm && vm.SelectedThreadRoom is { } room)
            vm.OpenAsPopup(room);
    }

    private void BackToMain_Click(object sender, RoutedEventArgs e)
    {
        // The reverse path: a popup asks its main view model to take the room back by id.
        if (DataContext is PopupRoomVm popup && popup.SelectedThreadRoom is { } room)
            popup.MainVm.BringPopupToMain(room.Id);
    }

    private void TopmostToggle_Click(object sender, RoutedEventArgs e)
    {
        // Topmost toggling applies to popups only.
        if (Vm.IsPopup)
        {
            Vm.IsTopMost = !Vm.IsTopMost;
            UpdateTopmostButton(Vm.IsTopMost);
        }
    }

    private void MemoThreadView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaches from the previous view model first so handlers don't pile up across DataContext
        // swaps. Removing a handler that was never attached is harmless.
        if (e.OldValue is IRoomVm oldVm)
            oldVm.PropertyChanged -= PopupVm_PropertyChanged;

        if (e.NewValue is IRoomVm vm)
        {
            // In this handler, the topmost button, the PropertyChanged subscription, the prepend
            // callbacks and the shared list behaviours are set up for popup view models alone.
            if (vm.IsPopup)
            {
                TopmostBtn.Visibility = BackToMainBtn.Visibility = Visibility.Visible;
                vm.PropertyChanged += PopupVm_PropertyChanged;
                UpdateTopmostButton(vm.IsTopMost);
                WirePrependCallbacks(vm);
                WireSharedListBehaviors(vm);
                if (vm.SelectedThreadRoom?.IsQuickNotes == true)
                    ApplyQuickNotesMode();
            }
        }
    }

    private void ApplyQuickNotesMode()
    {
        InputBarRoot.Visibility = Visibility.Visible;
        BackToMainBtn.Visibility = Visibility.Collapsed;
        MoreMenuBtn.Visibility = Visibility.Collapsed;
    }

    private void PopupVm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Maps view-model changes onto the view. IsTopMost restyles the button, and a non-null
        // PinnedMessage adds 40 px of top padding to the list. NewMemoText is pushed into the
        // input UI, and NewMemoTagIds resyncs the selected tags.
        if (e.PropertyName == "IsTopMost")
            UpdateTopmostButton(Vm.IsTopMost);
        else if (e.PropertyName == "PinnedMessage")
            MemoList.Padding = Vm.PinnedMessage != null
                ? new Thickness(0, 40, 0, 0)
                : new Thickness(0);
        else if (e.PropertyName == "NewMemoText")
        {
            // The guard stops re-entry: if applying the text writes back to NewMemoText and raises
            // this event again, the nested call returns at once.
            if (_suppressSync) return;
            _suppressSync = true;
            ApplyNewMemoTextToUI(Vm.NewMemoText ?? "");
            _suppressSync = false;
        }
        else if (e.PropertyName == "NewMemoTagIds")
            SyncSelectedTagsFromVm(Vm.NewMemoTagIds);
    }

    private void UpdateTopmostButton(bool isTopmost)
    {
        // Returns quietly while the named icon does not exist yet.
        if (TopmostIcon == null) return;
        TopmostIcon.Stroke = isTopmost
            ? (System.Windows.Media.Brush)FindResource("PrimaryBrush")
            : (System.Windows.Media.Brush)FindResource("TextMutedBrush");
        TopmostBtn.ToolTip = isTopmost ? "항상 위 켜짐" : "항상 위";
    }

    /// <summary>배율이 1일 때 헤더 핀 아이콘을 1px 아래로</summary>
    private void ApplyHeaderIconScaleOffset(int scale)
    {
        // Scale 1 gives a 1 px top margin; any other scale gives 0.
        double iconDy = scale == 1 ? 1d : 0d;
        HeaderPinBox.Margin = new Thickness(-3, iconDy, 6, 0);
    }

    #endregion

    #region 수정 버블 언어 선택

    private void EditCodeLanguageBtn_Click(object sender, RoutedEventArgs e)
    {
        var btn = (Button)sender;
        // Context menus sit outside the visual tree and don't inherit DataContext, so the button's
        // memo is copied in. EditCodeLangItem_Click reads it back from the menu.
        btn.ContextMenu!.DataContext = btn.DataContext;
        btn.ContextMenu.PlacementTarget = btn;
        btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        btn.ContextMenu.IsOpen = true;
    }

    private void EditCodeLangItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item) return;
        if (item.Parent is not ContextMenu cm) return;
        if (cm.DataContext is not MemoMessage m) return;

        // The menu item's header text becomes the language, falling back to "Code" when the header
        // is null.
        m.EditLanguage = item.Header?.ToString() ?? "Code";

        // Rehighlights only while the edit box is shown. The flag is raised around the call so
        // code that checks it can tell the change came from here, and finally clears it even if
        // highlighting throws.
        if (_editingCodeRich != null && _editingCodeRich.IsVisible)
        {
            _suppressEditCodeHighlight = true;
            try
            {
                RehighlightRich(_editingCodeRich, m.EditLanguage.ToLowerInvariant());
            }
            finally
            {
                _suppressEditCodeHighlight = false;
            }
        }
    }


    #endregion
    #region 입력 바

    private void MoreMenuBtn_Click(object sender, RoutedEventArgs e)
    {
        var btn = (Button)sender;
        // Opens the button's context menu below it on a plain click.
        btn.ContextMenu.PlacementTarget = btn;
        btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        btn.ContextMenu.IsOpen = true;
    }

    private void MoreContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // 스레드 고유 상태는 메뉴가 열릴 때 biding 없이 즉시 반영
        ApplyPinMenuUI();
    }

    private void ApplyRoomTypeHeaderUI()
    {
        // A null room id counts as not notepad, so the search button and checked-item menu entries
        // stay visible.
        var rid = Vm?.SelectedThreadRoom?.Id;
        bool isNotepad = rid != null && SettingsService.IsNotepadRoom(rid);
        SearchBtn.Visibility = isNotepad ? Visibility.Collapsed : Visibility.Visible;
        var vis = isNotepad ? Visibility.Collapsed : Visibility.Visible;
        HideCheckedMenuItem.Visibility = vis;
        ClearCheckedMenuItem.Visibility = vis;
        MoreMenuSep1.Visibility = vis;
    }

    private void ApplyPinMenuUI()
    {
        // When pinned, the icon is filled and stroked with the primary brush; otherwise it is an
        // outline in the text brush. TryFindResource gives null for a missing key, leaving that
        // brush empty.
        bool pinned = Vm.SelectedThreadRoom?.Pinned == true;
        PinMenuItem.Header = pinned ? "핀 해제" : "핀 설정";

        var normalBrush = System.Windows.Application.Current.TryFindResource("TextBrush") as System.Windows.Media.Brush;
        var primaryBrush = System.Windows.Application.Current.TryFindResource("PrimaryBrush") as System.Windows.Media.Brush;
        PinMenuIcon.Fill   = pinned ? primaryBrush : System.Windows.Media.Brushes.Transparent;
        PinMenuIcon.Stroke = pinned ? primaryBrush : normalBrush;
    }

    private async void PinToggle_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedThreadRoom == null) return;
        await Vm.TogglePinCommand.ExecuteAsync(Vm.SelectedThreadRoom.Id);
    }

    private void HideCheckedToggle_Click(object sender, RoutedEventArgs e)
    {
        // After the flag flips, the filter reruns and layout is forced so Items reflects the new
        // filter. The list then scrolls to the last item still shown.
        Vm.HideChecked = !Vm.HideChecked;
        ApplyHideCheckedUI();
        RefreshFilter();
        MemoList.UpdateLayout();
        if (MemoList.Items.Count > 0)
            MemoList.ScrollIntoView(MemoList.Items[MemoList.Items.Count - 1]);
    }

    private void ApplyHideCheckedUI()
    {
        // Shows the eye-off icon while checked items are hidden. The icon stays unchanged if the
        // geometry resource is missing.
        string key = Vm.HideChecked ? "IconEyeOff" : "IconEye";
        if (Application.Current.TryFindResource(key) is System.Windows.Media.Geometry geo)
            HideCheckedIcon.Data = geo;
        HideCheckedMenuItem.Header = Vm.HideChecked ? "완료된 채팅 보이기" : "완료된 채팅 숨기기";
    }

    private async void ClearChecked_Click(object sender, RoutedEventArgs e)
    {
        // Reads MemoMessages rather than the filtered view, so the current search doesn't narrow
        // the selection. Checked memos whose content is exactly "--" are left out of both the
        // count and the delete.
        var checkedItems = Vm.MemoMessages.Where(m => m.Checked && m.Content != "--").ToList();
        if (checkedItems.Count == 0)
        {
            ConfirmDialog.Alert("완료 항목 없음", "삭제할 완료 항목이 없습니다.", "확인", "IconMessageSquare");
            return;
        }

        bool ok = ConfirmDialog.Show(
            "완료 항목 일괄 삭제",
            $"완료 처리된 항목 {checkedItems.Count}개를 모두 삭제하시겠습니까?",
            "삭제",
            "IconEraser");
        if (!ok) return;
        // Deletes all confirmed ids in a single call.
        await Vm.BulkDeleteMemosAsync(checkedItems.Select(m => m.Id));
    }

    private void ToggleSearchBar()
    {
        if (_searchBarOpen)
            CloseSearchBar();
        else
            OpenSearchBar();
    }

    /// <summary>검색바가 이미 열려 있으면 애니메이션 없이 입력창만 포커스.</summary>
    private void OpenSearchBar()
    {
        if (_searchBarOpen)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            return;
        }

        _searchBarOpen = true;

        // The start height is the bar's current height when visible, so reopening during a close
        // continues from there instead of jumping to zero.
        double fromHeight = SearchBar.Visibility == Visibility.Visible ? SearchBar.ActualHeight : 0;
        // Removing the running animation, setting Height to NaN and updating layout measures the
        // bar's natural height. 53 is used if that measurement gives zero.
        SearchBar.BeginAnimation(FrameworkElement.HeightProperty, null);
        SearchBtn.Tag = "active";
        SearchBar.Opacity = 1;
        SearchBar.Height = double.NaN;
        SearchBar.Visibility = Visibility.Visible;
        SearchBar.UpdateLayout();

        double targetHeight = SearchBar.ActualHeight > 0 ? SearchBar.ActualHeight : 53;
        SearchBar.Height = fromHeight;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(fromHeight, targetHeight,
            new Duration(TimeSpan.FromMilliseconds(200)))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        // If a later open or close has replaced this animation, its completion is ignored.
        // Otherwise the animation is removed and Height returns to auto so the bar can resize with
        // its content.
        anim.Completed += (_, _) =>
        {
            if (_searchBarAnim != anim) return;
            _searchBarAnim = null;
            SearchBar.BeginAnimation(FrameworkElement.HeightProperty, null);
            SearchBar.Height = double.NaN;
        };
        _searchBarAnim = anim;
        SearchBar.BeginAnimation(FrameworkElement.HeightProperty, anim);

        // Focus is posted at Input priority so it lands after the bar has become visible.
        Dispatcher.BeginInvoke(() =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void CloseSearchBar()
    {
        // When the bar is already closed, this just returns focus to the memo input.
        if (!_searchBarOpen)
        {
            InputBox.Focus();
            return;
        }

        _searchBarOpen = false;
        SearchBtn.Tag = null;
        // Clearing the text fires SearchBox_TextChanged, which restarts the debounce. Stopping the
        // timer right after cancels that tick, and the query is emptied directly.
        SearchBox.Text = "";
        _searchDebounce?.Stop();
        _searchQuery = "";

        // Animates from the current height down to 0, assuming 53 when the bar hasn't been
        // measured.
        double fromHeight = SearchBar.ActualHeight > 0 ? SearchBar.ActualHeight : 53;
        SearchBar.BeginAnimation(FrameworkElement.HeightProperty, null);
        SearchBar.Height = fromHeight;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(fromHeight, 0,
            new Duration(TimeSpan.FromMilliseconds(180)))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
        };
        // Same stale-animation guard as opening. The filter is refreshed and the list scrolled to
        // the bottom only after the bar has collapsed.
        anim.Completed += (_, _) =>
        {
            if (_searchBarAnim != anim) return;
            _searchBarAnim = null;
            SearchBar.Visibility = Visibility.Collapsed;
            SearchBar.BeginAnimation(FrameworkElement.HeightProperty, null);
            SearchBar.Height = double.NaN;
            RefreshFilter();
            ScrollToBottom();
        };
        _searchBarAnim = anim;
        SearchBar.BeginAnimation(FrameworkElement.HeightProperty, anim);
        InputBox.Focus();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The trimmed query is stored at once, but filtering waits. Each keystroke restarts the
        // 180 ms timer, so typing "memo" quickly triggers a single refresh.
        _searchQuery = SearchBox.Text?.Trim() ?? "";
        _searchDebounce ??= CreateSearchDebounce();
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private System.Windows.Threading.DispatcherTimer CreateSearchDebounce()
    {
        var t = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        // Stopping inside Tick makes the timer fire once until the next keystroke restarts it.
        t.Tick += (_, _) =>
        {
            t.Stop();
            RefreshFilter();
            if (!string.IsNullOrEmpty(_searchQuery))
                ScheduleFullLoadForSearch();
        };
        return t;
    }

    private void ScheduleFullLoadForSearch()
    {
        // Requests are folded into one, and only a main view model gets the full load. The query
        // is checked again after the await because it may have been cleared while loading.
        if (_fullLoadForSearchScheduled) return;
        if (DataContext is not MainViewModel vm) return;

        _fullLoadForSearchScheduled = true;
        Dispatcher.BeginInvoke(async () =>
        {
            _fullLoadForSearchScheduled = false;
            if (string.IsNullOrEmpty(_searchQuery)) return;
            await vm.EnsureFullyLoadedForSearchAsync();
            if (!string.IsNullOrEmpty(_searchQuery))
                RefreshFilter();
            KeepSearchFocus();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the search box closes the bar.
        if (e.Key == Key.Enter)
        {
            CloseSearchBar();
            e.Handled = true;
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The Control mask also matches when Shift or Alt are held.
        if (e.Key == Key.F &&
            (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            ToggleSearchBar();
            e.Handled = true;
            return;
        }

        // Handled in the preview phase, so while the bar is open Enter never reaches inner
        // controls such as InputBox.
        if (e.Key == Key.Enter && _searchBarOpen)
        {
            CloseSearchBar();
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    // ── 창 단위 검색 단축키 (포커스 위치 무관) ──
    // 숨김 상태인 인스턴스는 건너뛴다.

    private void HookWindowSearchShortcut()
    {
        // Hooks the hosting window so Ctrl+F works anywhere in it. The reference check avoids
        // subscribing twice, and the previous window is unhooked first when the view moves to
        // another window.
        var window = Window.GetWindow(this);
        if (ReferenceEquals(window, _shortcutWindow)) return;
        UnhookWindowSearchShortcut();
        _shortcutWindow = window;
        if (window != null)
        {
            window.PreviewKeyDown += Window_SearchShortcut_PreviewKeyDown;
            window.Deactivated += Window_Deactivated_CloseInlineDropdowns;
        }
    }

    private void UnhookWindowSearchShortcut()
    {
        if (_shortcutWindow == null) return;
        _shortcutWindow.PreviewKeyDown -= Window_SearchShortcut_PreviewKeyDown;
        _shortcutWindow.Deactivated -= Window_Deactivated_CloseInlineDropdowns;
        _shortcutWindow = null;
    }

    private void Window_Deactivated_CloseInlineDropdowns(object? sender, EventArgs e)
    {
        // Losing window activation closes the hashtag dropdown if it is open.
        if (_hashTagDropdownOpen) CloseHashTagDropdown();
    }

    private void Window_SearchShortcut_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A key already handled elsewhere, for instance by another instance of this view in the
        // same window, is left alone so the search isn't toggled twice.
        if (e.Handled || !IsVisible) return;
        if (e.Key == Key.F &&
            (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            ToggleSearchBar();
            e.Handled = true;
        }
    }

    /// <summary>비동기 로드·재필터 직후 검색창 포커스 복귀.</summary>
    private void KeepSearchFocus()
    {
        // Does nothing once the bar is closed. The check inside the posted action covers a close
        // between scheduling and running.
        if (!_searchBarOpen) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_searchBarOpen && !SearchBox.IsKeyboardFocused)
                SearchBox.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    #endregion
}
