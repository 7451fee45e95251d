/*
 * Runs the hashtag picker and tag chips for new and edited memos. Typed filter text goes through
 * FilterHashDropdown and RebuildHashTagButtons into one dropdown entry; arrow keys, Enter or a
 * click reach ActivateHashTagDropdown. For a new memo that entry toggles an id in _selectedTagIds,
 * which is mirrored as a comma list into NewMemoTagIds and drawn as chips; for a message being
 * edited it changes EditTagIds and saves. The dropdown members share _hashTagDropdownOpen,
 * _editingTagMessage, _hashTagActiveTokenLength and the index-aligned button and item lists. Tag
 * id strings are normalized through SplitTagIds and JoinTagIds before they are compared or stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.ViewModels;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;

namespace ElneRo.Views;

public partial class MemoThreadView : UserControl
{
    void FadePopupOut(Popup popup, UIElement border, double ms)
    {
        // A popup that is already closed gets no animation, so no pending close is queued for it.
        if (!popup.IsOpen) return;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(ms));
        fade.Completed += (_, _) =>
        {
            // The completion only closes the popup if this fade is still the one recorded for it,
            // so a stale fade finishing late cannot close a popup that a newer animation now owns.
            if (!_popupFades.TryGetValue(popup, out var current) || !ReferenceEquals(current, fade)) return;
            _popupFades.Remove(popup); popup.IsOpen = false;
        };
        _popupFades[popup] = fade;
        border.BeginAnimation(OpacityProperty, fade);
    }

    void FilterHashDropdown(string query)
    {
        // Only the new-memo case anchors the popup just above the input card; while a message is
        // being edited, the placement is left as it already is.
        if (_editingTagMessage == null)
        {
            HashTagDropdownPopup.PlacementTarget     = InputCard;
            HashTagDropdownPopup.Placement           = PlacementMode.Top;
            HashTagDropdownPopup.HorizontalOffset    = 0;
            HashTagDropdownPopup.VerticalOffset      = -3;
        }
        _hashTagDropdownOpen = true;
        _hashTagCurrentFilter = query;
        RebuildHashTagButtons(query);
        if (!IsPopupShown(HashTagDropdownPopup))
            FadePopupIn(HashTagDropdownPopup, HashTagDropdownBorder, 100);
        // The first entry is preselected so that Enter works at once; -1 means nothing is
        // selectable, for example when only the hint text is shown.
        SetHashTagDropdownSelection(_hashTagDropdownBtns.Count > 0 ? 0 : -1);
    }

    void CloseHashTagDropdown()
    {
        _hashTagDropdownOpen     = false;
        _editingTagMessage        = null;
        _hashTagInlineEditBox     = null;
        _hashTagCmdIdx            = -1;
        _hashTagCurrentFilter     = "";
        _hashTagActiveTokenLength = 0;
        foreach (var button in _hashTagDropdownBtns)
            button.Tag = null;
        FadePopupOut(HashTagDropdownPopup, HashTagDropdownBorder, 80);
    }

    void SetHashTagDropdownSelection(int idx)
    {
        _hashTagCmdIdx = idx;
        // The selected button gets Tag "selected" and every other button gets null.
        for (int i = 0; i < _hashTagDropdownBtns.Count; i++)
            _hashTagDropdownBtns[i].Tag = i == idx ? "selected" : null;
        if (idx < 0 || idx >= _hashTagDropdownBtns.Count) return;
        var btn = _hashTagDropdownBtns[idx];
        // Buttons that were just rebuilt are not laid out yet, so bringing them into view is
        // deferred to Loaded priority.
        if (btn.IsArrangeValid) btn.BringIntoView();
        else Dispatcher.BeginInvoke(new Action(() => btn.BringIntoView()), DispatcherPriority.Loaded);
    }

    bool HandleHashTagKey(Key key)
    {
        // Returns true only for keys it consumed, and only when no modifier is held, so Ctrl or
        // Shift combinations pass through.
        if (_hashTagDropdownOpen && Keyboard.Modifiers == ModifierKeys.None)
        {
            int itemCount = _hashTagDropdownBtns.Count;
            if (key == Key.Up && itemCount > 0)
            {
                // Up wraps around: with 3 items, index 0 or -1 goes to 2 and index 2 goes to 1.
                SetHashTagDropdownSelection(_hashTagCmdIdx <= 0 ? itemCount - 1 : _hashTagCmdIdx - 1);
                return true;
            }
            if (key == Key.Down && itemCount > 0)
            {
                // Down wraps around: with 3 items, -1 becomes 0 and 2 becomes 0.
                SetHashTagDropdownSelection((_hashTagCmdIdx + 1) % itemCount);
                return true;
            }
            if (key == Key.Enter && _hashTagCmdIdx >= 0)
            {
                ActivateHashTagDropdown(_hashTagCmdIdx);
                return true;
            }
            if (key == Key.Escape) { CloseHashTagDropdown(); return true; }
        }
        return false;
    }

    async void ActivateHashTagDropdown(int idx)
    {
        if (idx < 0 || idx >= _hashTagDropdownItems.Count) return;
        var tag = _hashTagDropdownItems[idx];
        // An item with an empty Id goes through creation rather than being toggled.
        if (tag.Id.Length == 0) { CreateAndApplyHashTag(tag.Name); return; }
        if (_editingTagMessage is { } message && _hashTagInlineEditBox is { } editBox)
        {
            // The token length is read before CloseHashTagDropdown, because closing resets it to 0
            // and the typed "#token" could then no longer be removed.
            int len = _hashTagActiveTokenLength;
            // Closing also clears _editingTagMessage, which is why the message and the edit box
            // were captured beforehand.
            CloseHashTagDropdown();
            ToggleEditingTag(message, tag);
            RemoveHashTagTokenFromInlineEditBox(editBox, len);
            editBox.Focus();
            await SaveInlineEditTagsAsync(message);
        }
        else
        {
            // ApplySelectedTag runs while the dropdown is still open, so its check-mark rebuild
            // happens before the close fades the popup out.
            ApplySelectedTag(tag);
            int len = _hashTagActiveTokenLength;
            CloseHashTagDropdown();
            RemoveHashTagTokenFromInputBox(len);
            InputBox.Focus();
        }
    }

    void HashTagDropdownItem_Click(object sender, RoutedEventArgs e)
    {
        int idx = _hashTagDropdownBtns.IndexOf((Button)sender);
        if (idx >= 0) ActivateHashTagDropdown(idx);
    }

    async void CreateAndApplyHashTag(string name)
    {
        // Every piece of state needed after the await is captured and the token removed first. The
        // await may finish after the user has moved on, so the results are checked again
        // afterwards.
        if (_editingTagMessage is { } message && _hashTagInlineEditBox is { } editBox)
        {
            int len = _hashTagActiveTokenLength;
            CloseHashTagDropdown();
            RemoveHashTagTokenFromInlineEditBox(editBox, len);
            editBox.Focus();
            var created = await CreateHashTagAsync(name);
            // If editing ended while the tag was being created, the new tag is dropped instead of
            // being written to a message that is no longer in edit mode.
            if (created == null || !message.IsEditing) return;
            AddEditingTag(message, created);
            await SaveInlineEditTagsAsync(message);
            return;
        }
        var screen = DataContext as IRoomVm;
        int tokenLength = _hashTagActiveTokenLength;
        CloseHashTagDropdown();
        RemoveHashTagTokenFromInputBox(tokenLength);
        InputBox.Focus();
        var tag = await CreateHashTagAsync(name);
        // A changed DataContext means another room is now shown, so the tag is not applied there.
        if (tag == null || !ReferenceEquals(DataContext, screen)) return;
        // ApplySelectedTag toggles, so an id that is already selected is skipped rather than
        // removed.
        if (!_selectedTagIds.Contains(tag.Id)) ApplySelectedTag(tag);
    }

    private async Task<TagItem?> CreateHashTagAsync(string name)
    {
        var tag = await TagService.GetOrCreateAsync(name);
        // A null result shows a toast and is passed on, and every caller returns early on it.
        if (tag == null) ShowToast("태그를 만들지 못했습니다");
        return tag;
    }


    /// <summary>
    /// Builds at most one entry: the existing tag with the normalized name, or a tag object that
    /// holds only that name. The two lists stay index-aligned with the buttons in HashTagHost.
    /// </summary>
    void RebuildHashTagButtons(string filter = "")
    {
        HashTagHost.Children.Clear();
        _hashTagDropdownBtns.Clear();
        _hashTagDropdownItems.Clear();
        var query = TagService.UsableName(filter);
        // When UsableName rejects the filter, a hint replaces the entries. One hint is for a blank
        // filter and the other is for a name that is not allowed.
        if (query == null)
        {
            HashTagHost.Children.Add(new TextBlock
            {
                Text = filter.Trim().Length == 0 ? "# 뒤에 태그 이름을 쓰세요." : "태그 이름에 공백이나 < 는 쓸 수 없습니다.",
                FontSize = (double)FindResource("Fs12"), Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(12, 6, 12, 6)
            });
            return;
        }
        var tag = TagService.FindByName(query) ?? new TagItem { Name = query };
        var btn = BuildHashTagMenuButton(tag);
        btn.Click += HashTagDropdownItem_Click;
        _hashTagDropdownBtns.Add(btn);
        _hashTagDropdownItems.Add(tag);
        HashTagHost.Children.Add(btn);
    }

    Button BuildHashTagMenuButton(TagItem tag)
    {
        // The check mark follows whichever selection is active, the new memo's ids or the edited
        // message's EditTagIds.
        bool selected = IsHashTagSelected(tag.Id);
        // The swatch colour is the same fixed gray for every tag.
        var color = (Color)ColorConverter.ConvertFromString("#888888");
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var hashSwatch = new Border
        {
            Background = new SolidColorBrush(color) { Opacity = 0.2 },
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "#",
                FontSize = (double)FindResource("Fs13"),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(color),
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        panel.Children.Add(hashSwatch);
        panel.Children.Add(new TextBlock { Text = tag.Name, FontSize = (double)FindResource("Fs13"), Foreground = (Brush)FindResource("TextBrush") });
        if (selected)
            panel.Children.Add(new TextBlock
            {
                Text = "✓",
                FontSize = (double)FindResource("Fs12"), Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            });
        return new Button
        {
            Style = (Style)FindResource("SlashMenuItem"),
            Content = panel
        };
    }

    bool IsHashTagSelected(string tagId)
    {
        // With no message being edited, selection means the new memo's ids; otherwise it means the
        // edited message's normalized EditTagIds.
        if (_editingTagMessage == null) return _selectedTagIds.Contains(tagId);
        return SplitTagIds(_editingTagMessage.EditTagIds).Contains(tagId);
    }

    void ApplySelectedTag(TagItem tag)
    {
        if (Vm is not { } vm) return;
        // Toggling keeps insertion order, and that order sets both the chip order and what
        // TryRemoveLastSelectedTagFromEmptyInput removes.
        if (_selectedTagIds.Contains(tag.Id))
            _selectedTagIds.Remove(tag.Id);
        else
            _selectedTagIds.Add(tag.Id);
        // For example, ids [a, b] become "a,b", and an empty list becomes null rather than "".
        vm.NewMemoTagIds = _selectedTagIds.Count > 0 ? string.Join(",", _selectedTagIds) : null;
        RebuildSelectedTagChips();
        if (_hashTagDropdownOpen) RebuildHashTagButtons(_hashTagCurrentFilter);
    }

    void ClearAllSelectedTags()
    {
        if (Vm is not { } vm) return;
        _selectedTagIds.Clear();
        vm.NewMemoTagIds = null;
        SelectedTagsArea.Children.Clear();
        SelectedTagsArea.Visibility = Visibility.Collapsed;
        // The code, sheet and todo modes' chip areas and the dropdown's marks are cleared too.
        foreach (var area in new[] { SelectedTagsAreaCode, SelectedTagsAreaSheet, SelectedTagsAreaTodo })
        { area.Children.Clear(); area.Visibility = Visibility.Collapsed; }
        if (_hashTagDropdownOpen) RebuildHashTagButtons(_hashTagCurrentFilter);
        UpdateInputBoxTopSpacing();
    }

    void SyncSelectedTagsFromVm(string? tagIds)
    {
        _selectedTagIds.Clear();
        // Entries are trimmed and duplicates dropped, so " a, ,a,b" becomes [a, b].
        if (!string.IsNullOrWhiteSpace(tagIds))
            foreach (var id in tagIds.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                if (!_selectedTagIds.Contains(id)) _selectedTagIds.Add(id);
        RebuildSelectedTagChips();
        if (_hashTagDropdownOpen) RebuildHashTagButtons(_hashTagCurrentFilter);
    }

    void RebuildSelectedTagChips()
    {
        // Each of the four areas gets its own chip instance, because one WPF element can only have
        // one parent.
        var areas = new[] { SelectedTagsArea, SelectedTagsAreaCode, SelectedTagsAreaSheet, SelectedTagsAreaTodo };
        foreach (var area in areas) { area.Children.Clear(); area.Visibility = Visibility.Collapsed; }
        if (_selectedTagIds.Count == 0) { UpdateInputBoxTopSpacing(); return; }
        foreach (var id in _selectedTagIds.ToList())
        {
            var tag = TagService.GetById(id);
            // Ids that GetById cannot resolve get no chip but stay in _selectedTagIds and
            // NewMemoTagIds.
            if (tag == null) continue;
            foreach (var area in areas)
                area.Children.Add(BuildSelectedTagChip(tag));
        }
        UpdateOuterSelectedTagsVisibility();
        UpdateInputBoxTopSpacing();

        // The three mode-specific areas are always shown when tags exist. Only the outer area
        // depends on the current mode, through UpdateOuterSelectedTagsVisibility.
        foreach (var area in areas.Where(a => a != SelectedTagsArea)) area.Visibility = Visibility.Visible;
    }

    void UpdateOuterSelectedTagsVisibility()
    {
        if (_selectedTagIds.Count == 0) { SelectedTagsArea.Visibility = Visibility.Collapsed; return; }
        SelectedTagsArea.Visibility = (_codeMode || _sheetMode || _todoMode) ? Visibility.Collapsed : Visibility.Visible;
    }

    void UpdateInputBoxTopSpacing()
    {
        bool hasTags = _selectedTagIds.Count > 0;
        // The top padding becomes 14 when chips are shown; otherwise it falls back to
        // BubbleCollapsedLines.
        InputBox.Padding = new Thickness(8, hasTags ? 14 : BubbleCollapsedLines, 10, 4);
        UpdateInputMinHeight();
    }

    FrameworkElement BuildSelectedTagChip(TagItem tag)
    {
        double fs = Vm?.BubbleFontSize ?? 14;
        // The chip font is two points below the bubble size, clamped to 10..14: 14 gives 12, 11
        // gives 10 and 20 gives 14.
        double fsChip = Math.Min(Math.Max(10, fs - 2), 14);
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 0)
        };
        chip.SetResourceReference(Border.BackgroundProperty, "TagChipBgBrush");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var name = new TextBlock { Text = "#" + tag.Name, FontSize = fsChip, VerticalAlignment = VerticalAlignment.Center };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TagChipTextBrush");
        panel.Children.Add(name);
        var removeBtn = new Button
        {
            Width = 14, Height = 14, Margin = new Thickness(6,0,0,0),
            IsTabStop = false, FocusVisualStyle = null,
            Cursor = System.Windows.Input.Cursors.Arrow,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Tag = tag.Id
        };
        removeBtn.SetResourceReference(Button.ForegroundProperty, "TextMutedBrush");
        var icon = new Path { Data = (Geometry)FindResource("IconX"), Width = 8, Height = 8, StrokeThickness = 1.7, Stretch = Stretch.Uniform };
        // The icon stroke is bound to the button's Foreground, so the hover handlers below
        // recolour the icon just by swapping Foreground.
        icon.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.Button), 1) });
        removeBtn.Content = icon;
        // This template is only a transparent Border around a centred ContentPresenter, so the
        // default button chrome is not drawn.
        var tmpl = new System.Windows.Controls.ControlTemplate(typeof(Button));
        var tBorder = new System.Windows.FrameworkElementFactory(typeof(Border));
        tBorder.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        var tContent = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        tContent.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        tContent.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        tBorder.AppendChild(tContent);
        tmpl.VisualTree = tBorder;
        removeBtn.Template = tmpl;
        removeBtn.MouseEnter += (_, _) => removeBtn.SetResourceReference(Button.ForegroundProperty, "TextBrush");
        removeBtn.MouseLeave += (_, _) => removeBtn.SetResourceReference(Button.ForegroundProperty, "TextMutedBrush");
        // Removal mirrors the id list into NewMemoTagIds the same way ApplySelectedTag does, then
        // redraws chips and dropdown check marks.
        removeBtn.Click += (_, _) => {
            _selectedTagIds.Remove(tag.Id);
            if (DataContext is IRoomVm vm)
                vm.NewMemoTagIds = _selectedTagIds.Count > 0 ? string.Join(",", _selectedTagIds) : null;
            RebuildSelectedTagChips();
            if (_hashTagDropdownOpen) RebuildHashTagButtons(_hashTagCurrentFilter);
        };
        panel.Children.Add(removeBtn);
        chip.Child = panel;
        return chip;
    }

    static List<string> SplitTagIds(string? tagIds)
    {
        if (string.IsNullOrWhiteSpace(tagIds)) return new List<string>();
        // Accepts comma lists and JSON-array-like text: "[\"a\", \"b\",\"a\"]" becomes [a, b].
        // Brackets and quotes are stripped from each piece, and duplicates are removed with
        // ordinal comparison.
        return tagIds
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(id => id.Trim().Trim('[', ']', '"'))
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    static string? JoinTagIds(IEnumerable<string> ids)
    {
        var values = ids.Select(id => id.Trim().Trim('[', ']', '"'))
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Returns null when no id remains, and order is kept, so [b, a] joins to "b,a".
        return values.Count == 0 ? null : string.Join(",", values);
    }

    /// <summary>
    /// Compares after normalizing both sides, so " a ,a" equals "a". Order still matters, so "a,b"
    /// differs from "b,a".
    /// </summary>
    static bool SameTagIds(string? left, string? right)
        => string.Equals(JoinTagIds(SplitTagIds(left)), JoinTagIds(SplitTagIds(right)), StringComparison.Ordinal);

    void PrepareEditTags(MemoMessage m)
    {
        // Seeds the edit copy with the message's normalized saved ids, so later saves compare like
        // with like.
        m.EditTagIds = JoinTagIds(SplitTagIds(m.TagIds));
        m.RefreshTagDisplay();
    }

    void ToggleEditingTag(MemoMessage m, TagItem tag)
    {
        var ids = SplitTagIds(m.EditTagIds);
        // Remove returns false when the id was absent, in which case the id is added instead.
        if (!ids.Remove(tag.Id)) ids.Add(tag.Id);
        m.EditTagIds = JoinTagIds(ids);
    }

    static void AddEditingTag(MemoMessage m, TagItem tag)
    {
        var ids = SplitTagIds(m.EditTagIds);
        if (!ids.Contains(tag.Id)) ids.Add(tag.Id);
        m.EditTagIds = JoinTagIds(ids);
    }

    async void EditTagRemoveBtn_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the TagItem that the chip was bound to.
        if (sender is not FrameworkElement fe || fe.DataContext is not TagItem tag) return;
        var message = FindEditingMessage(fe);
        if (message == null) return;
        var ids = SplitTagIds(message.EditTagIds);
        ids.Remove(tag.Id);
        message.EditTagIds = JoinTagIds(ids);
        if (message.IsAttachment)
        {
            // For attachments, focus goes back to the tag text box in the same
            // AttachmentTagColumn, so typing can continue after a removal.
            if (FindAncestorNamed(fe, "AttachmentTagColumn") is { } col && FindDescendantTextBox(col) is { } tb)
                tb.Focus();
        }
        await SaveInlineEditTagsAsync(message);
        // After the save, the dropdown for the same non-attachment message is rebuilt so the
        // removed tag loses its check mark.
        if (!message.IsAttachment && ReferenceEquals(_editingTagMessage, message) && _hashTagDropdownOpen)
            RebuildHashTagButtons(_hashTagCurrentFilter);
    }

    async Task SaveInlineEditTagsAsync(MemoMessage m)
    {
        var newIds = JoinTagIds(SplitTagIds(m.EditTagIds));
        // No save call is made when the normalized edit ids match the stored TagIds.
        if (SameTagIds(newIds, m.TagIds)) return;
        await Vm!.UpdateMemoTagsAsync(m.Id, newIds);
    }

    async Task SaveInlineEditChangesAsync(MemoMessage m, string newContent)
    {
        // Only trailing line breaks, spaces and tabs are trimmed; leading whitespace is kept.
        var trimmedContent = newContent?.TrimEnd('\r', '\n', ' ', '\t');
        // Content is saved only for non-attachment messages and only when it is non-empty and
        // changed. Tags are saved in every case.
        if (!m.IsAttachment && !string.IsNullOrEmpty(trimmedContent) && trimmedContent != m.Content)
            await Vm!.EditMemoCommand.ExecuteAsync((m.Id, trimmedContent));
        await SaveInlineEditTagsAsync(m);
    }

    internal enum TagEnter { None, Now, AfterIme }
    /// <summary>
    /// Plain Enter gives Now. ImeProcessed with ImeProcessedKey Enter gives AfterIme, and any other
    /// key gives None.
    /// </summary>
    internal static TagEnter TagInputEnter(Key key, Key imeProcessedKey)
        => key == Key.Enter ? TagEnter.Now
         : key == Key.ImeProcessed && imeProcessedKey == Key.Enter ? TagEnter.AfterIme
         : TagEnter.None;

    void AttachmentTagInput_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The box is only reset and focused when it becomes visible inside a bubble that is being
        // edited.
        if ((bool)e.NewValue && sender is TextBox tb && IsInsideEditingBubble(tb))
        {
            tb.Clear();
            tb.Focus();
            // 한 박자 늦게 보이는 요소(Focus 무시됨) 대비
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (tb.IsVisible && !tb.IsKeyboardFocused) tb.Focus();
            }));
        }
    }

    void AttachmentTagInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        switch (TagInputEnter(e.Key, e.ImeProcessedKey))
        {
            case TagEnter.Now:
                // Only the direct Enter is marked handled; the AfterIme path leaves the key event
                // alone.
                e.Handled = true;
                CommitAttachmentTagInput(tb);
                break;
            case TagEnter.AfterIme:
                // 한글 조합이 남은 텍스트보다 Enter가 먼저 오므로, 조합이 평문이 된 뒤 읽는다.
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => CommitAttachmentTagInput(tb)));
                break;
        }
    }

    async void CommitAttachmentTagInput(TextBox tb)
    {
        if (FindEditingMessage(tb) is not { } m || !m.IsAttachment || !m.IsEditing
            || tb.Text.Trim().TrimStart('#').Trim().Length == 0) return;
        var usable = TagService.UsableName(tb.Text);
        // A rejected name shows a toast and keeps the text in the box so it can be corrected.
        if (usable == null) { ShowToast("태그 이름에 공백이나 < 는 쓸 수 없습니다"); return; }
        // The text is cleared before the await, so the box is already empty while the tag is being
        // created.
        tb.Clear();
        var tag = await CreateHashTagAsync(usable);
        // If editing ended during creation, the tag is not added to the message.
        if (tag == null || !m.IsEditing) return;
        AddEditingTag(m, tag);
        await SaveInlineEditTagsAsync(m);
    }

    static FrameworkElement? FindAncestorNamed(DependencyObject? d, string name)
    {
        // Walks visual parents from the element itself upward and returns null when no element
        // with that name is found.
        while (d != null)
        {
            if (d is FrameworkElement fe && fe.Name == name) return fe;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    bool TryRemoveLastSelectedTagFromEmptyInput()
    {
        // Returns false, changing nothing, when no tags are selected, when the input holds
        // non-whitespace text, or when DataContext is not IRoomVm.
        if (_selectedTagIds.Count == 0) return false;
        var range = new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd);
        if (range.Text.Trim().Length > 0) return false;
        if (DataContext is not IRoomVm vm) return false;
        // Removes the most recently added id, because _selectedTagIds keeps insertion order.
        _selectedTagIds.RemoveAt(_selectedTagIds.Count - 1);
        vm.NewMemoTagIds = _selectedTagIds.Count > 0 ? string.Join(",", _selectedTagIds) : null;
        RebuildSelectedTagChips();
        if (_hashTagDropdownOpen) RebuildHashTagButtons(_hashTagCurrentFilter);
        return true;
    }
}
