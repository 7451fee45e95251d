/*
 * Drives the quick-search popup: it parses the typed text into a filter and keyword, rebuilds a
 * flat list of section headers and rows from the main view model's rooms, folders, projects, tags
 * and memo search, and tracks keyboard selection over it. Changing SearchText,
 * IncludeCompletedChats or the watched room and collection events all lead back to Rebuild.
 * Rebuild sets SelectedIndex, which sets SelectedItem, which starts UpdatePreviewAsync to fill
 * PreviewLines for the chosen row. BeginSession must run before change notifications cause
 * rebuilds, and EndSession stops them and cancels any preview load in flight.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElneRo.Models;
using ElneRo.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ElneRo.ViewModels;

public partial class GlobalSearchViewModel : ObservableObject
{
    /// <summary>
    /// Used for the date chips and the AM/PM time text in preview lines.
    /// </summary>
    private static readonly CultureInfo KoCulture = CultureInfo.GetCultureInfo("ko-KR");
    /// <summary>
    /// Caps the memos fetched for a room or tag preview and the rooms listed in a folder preview.
    /// </summary>
    private const int PreviewCount = 30;

    private readonly MainViewModel _main;

    /// <summary>
    /// At most one project, one folder and one tag are expanded in place at a time; each id names
    /// the row whose children are currently inserted, and null means none.
    /// </summary>
    private string? _expandedProjectId;
    private string? _expandedFolderId;
    private string? _expandedTagId;
    /// <summary>
    /// Set while a background rebuild is queued so a burst of change notifications schedules only
    /// one.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Belongs to the newest preview load; cancelling it makes an earlier load drop its result
    /// after its await.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Selection key of the preview last drawn; matching keys skip a reload, and it is reset to
    /// null to force one.
    /// </summary>
    private string? _previewKey;

    [ObservableProperty]
    private SearchResultItem? _selectedItem;

    [ObservableProperty]
    private SearchFilter _activeFilter;

    [ObservableProperty]
    private bool _includeCompletedChats;

    [ObservableProperty]
    private bool _showEmptyState;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _searchTerm = "";

    [ObservableProperty]
    private int _selectedIndex = -1;

    [ObservableProperty]
    private string _emptyText = "찾은 결과가 없습니다.";

    [ObservableProperty]
    private bool _isPreviewVisible = true;

    [ObservableProperty]
    private string _previewTitle = "";

    [ObservableProperty]
    private string _previewPath = "";

    [ObservableProperty]
    private string _previewEmptyText = "";

    [ObservableProperty]
    private bool _isPreviewLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewSelecting))]
    private int _previewSelectedIndex = -1;

    /// <summary>
    /// True while keyboard focus is inside the preview pane, meaning some preview line is picked.
    /// </summary>
    public bool IsPreviewSelecting => PreviewSelectedIndex >= 0;

    /// <summary>
    /// Carries the index in PreviewLines that the view should scroll into view after a preview is
    /// filled.
    /// </summary>
    public event Action<int>? PreviewScrollRequested;

    public ObservableCollection<SearchResultItem> Results { get; } = new();

    public ObservableCollection<SearchPreviewLine> PreviewLines { get; } = new();

    public GlobalSearchViewModel(MainViewModel main, SupabaseService supabase)
    {
        _main = main;

        // Keeps room subscriptions matched to the collection: rooms that leave are unhooked and
        // new ones are hooked, so row text stays current.
        _main.ThreadRooms.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
                foreach (ThreadRoom room in e.OldItems.OfType<ThreadRoom>())
                    room.PropertyChanged -= ThreadRoom_PropertyChanged;
            if (e.NewItems != null)
                foreach (ThreadRoom room in e.NewItems.OfType<ThreadRoom>())
                    room.PropertyChanged += ThreadRoom_PropertyChanged;
            RefreshCurrentResults();
        };
        foreach (ThreadRoom room in _main.ThreadRooms)
            room.PropertyChanged += ThreadRoom_PropertyChanged;

        // Project or folder changes can alter names, counts and paths shown in rows, so the list
        // is rebuilt.
        _main.Projects.CollectionChanged += (_, _) => RefreshCurrentResults();
        _main.Folders.CollectionChanged += (_, _) => RefreshCurrentResults();
    }

    private void ThreadRoom_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only properties shown on result rows, or LastMemoChecked, which decides whether a room
        // is visible, trigger a refresh.
        if (e.PropertyName is nameof(ThreadRoom.Title)
            or nameof(ThreadRoom.LastMemoChecked)
            or nameof(ThreadRoom.UncheckedCount)
            or nameof(ThreadRoom.Preview)
            or nameof(ThreadRoom.UpdatedAt))
            RefreshCurrentResults();
    }

    // 변경 통보가 몰려도 한 번으로 모아 다시 만든다. 검색이 열려 있을 때만 한다.
    public void RefreshCurrentResults()
    {
        // While the popup is closed this does nothing, and while a refresh is already queued extra
        // calls are absorbed by the flag.
        if (!_main.IsGlobalSearchOpen || _refreshQueued)
            return;

        _refreshQueued = true;
        // Background priority runs the rebuild after pending input and rendering, so many changes
        // in one pass cost one rebuild that keeps the current selection.
        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            _refreshQueued = false;
            if (_main.IsGlobalSearchOpen)
                Rebuild(keepSelection: true);
        });
    }

    public void BeginSession()
    {
        // The open flag goes up first, because RefreshCurrentResults ignores changes until it is
        // set.
        _main.IsGlobalSearchOpen = true;
        // Clearing the key makes the first selection of the session redraw its preview even if the
        // key matches the last one.
        _previewKey = null;
        // 포함 스위치는 팝업에서 임시로 쓰는 상태라 매 열림마다 기본값으로 돌아간다.
        IncludeCompletedChats = false;
        // Setting a non-empty text to empty already rebuilds through OnSearchTextChanged, so
        // Rebuild is called directly only when the text was empty.
        if (SearchText.Length > 0)
            SearchText = "";
        else
            Rebuild();
    }

    public void EndSession()
    {
        // The flag is cleared before the text reset, so any refresh already queued finds the popup
        // closed and skips its rebuild.
        _main.IsGlobalSearchOpen = false;
        _previewCts?.Cancel();
        SearchText = "";
        _main.ClearSearchCache();
    }

    // ---- 입력 해석 ----

    private static (SearchFilter filter, string keyword) Parse(string text)
    {
        string t = text.TrimStart();
        if (t.StartsWith('#'))
            return (SearchFilter.Tag, t[1..].Trim());
        if (t.StartsWith('/'))
            return (SearchFilter.Chat, t[1..].Trim());
        return (SearchFilter.All, t.Trim());
    }

    // 버튼으로 접두를 붙이거나 뺀다 — 이미 붙어 있으면 글자를 늘리지 않고 뗀다.
    public string ApplyPrefix(string currentText, char prefix)
    {
        // The keyword is kept and only the prefix changes. For example "#abc" with '#' gives
        // "abc", "/abc" with '#' gives "#abc", and "abc" with '/' gives "/abc".
        string keyword = Parse(currentText).keyword;
        string trimmed = currentText.TrimStart();
        if (trimmed.Length > 0 && trimmed[0] == prefix)
            return keyword;
        return prefix + keyword;
    }

    // ---- 목록 구성 ----

    private void Rebuild(bool keepSelection = false)
    {
        // The selection is remembered by key rather than by index, because the rows are rebuilt
        // and may shift.
        string? prevKey = keepSelection ? SelectedItem?.SelectionKey : null;

        var (filter, keyword) = Parse(SearchText);
        ActiveFilter = filter;
        SearchTerm = keyword;

        // Clearing the rows removes every inserted child row, so the expansion ids are reset to
        // match.
        Results.Clear();
        SelectedIndex = -1;
        _expandedProjectId = null;
        _expandedFolderId = null;
        _expandedTagId = null;

        // The tag filter lists all matching tags, the memo filter lists up to 50 memo hits, empty
        // text shows recent rooms, and any other text searches every group.
        if (filter == SearchFilter.Tag)
            BuildTags(keyword, int.MaxValue);
        else if (filter == SearchFilter.Chat)
            BuildMessages(keyword, 50);
        else if (keyword.Length == 0)
            BuildDefault();
        else
            BuildAll(keyword);

        ShowEmptyState = Results.Count == 0;
        // Under the memo filter with no keyword BuildMessages adds nothing, so the empty view asks
        // for input instead of reporting no results.
        EmptyText = filter == SearchFilter.Chat && keyword.Length == 0
            ? "찾을 메모 내용을 입력하세요."
            : "찾은 결과가 없습니다.";

        // When the old key is gone, or no selection was kept, the first non-header row is
        // selected, or -1 if the list is empty.
        int restored = prevKey == null ? -1 : IndexOfKey(prevKey);
        SelectedIndex = restored >= 0 ? restored : NextSelectable(-1, 1);
    }

    private int IndexOfKey(string key)
    {
        // Headers are skipped so a header row is never restored as the selection.
        for (int i = 0; i < Results.Count; i++)
        {
            if (Results[i].Kind != SearchResultKind.SectionHeader && Results[i].SelectionKey == key)
                return i;
        }
        return -1;
    }

    // 검색어가 없을 때 — 최근 12개 평면 리스트.
    private void BuildDefault()
    {
        // Rooms are sorted newest first by UpdatedAt; a missing or unreadable date sorts as
        // DateTime.MinValue, which puts it last.
        AddGroup("최근 기록",
            _main.ThreadRooms.Where(r => IsVisibleRoom(r)).OrderByDescending(r => ParseUtc(r.UpdatedAt) ?? DateTime.MinValue)
                .Take(12).Select(r => MakeRoomItem(r)));
    }

    private void BuildAll(string kw)
    {
        // Groups appear in a fixed order with caps of 5 rooms, 3 folders, 3 projects, 3 tags and 8
        // memos; AddGroup drops any group with no matches.
        AddGroup("기록",
            Rank(_main.ThreadRooms.Where(r => IsVisibleRoom(r)), r => r.Title, kw).Take(5).Select(r => MakeRoomItem(r)));

        AddGroup("폴더",
            Rank(_main.Folders.Where(f => !IsHidden(f.Name)), f => f.Name, kw).Take(3).Select(f => MakeFolderItem(f)));

        AddGroup("프로젝트",
            Rank(ActiveProjects(), p => p.Name, kw).Take(3).Select(MakeProjectItem));

        BuildTags(kw.TrimStart('#').Trim(), 3);
        BuildMessages(kw, 8);
    }

    private void BuildTags(string kw, int limit)
    {
        // The tag store is loaded on demand before its items are read.
        TagService.EnsureLoaded();
        AddGroup("태그", Rank(TagService.Items, t => t.Name, kw).Take(limit).Select(MakeTagItem));
    }

    private void BuildMessages(string kw, int limit)
    {
        // With an empty keyword the memo search is skipped, so no memo group appears.
        if (kw.Length == 0)
            return;

        var items = new System.Collections.Generic.List<SearchResultItem>();
        // The limit is passed to the search and hidden or unknown rooms are filtered afterwards,
        // so fewer than limit rows can appear; completed rooms are handled by the search flag
        // instead of IsVisibleRoom.
        foreach ((string roomId, string memoId, string text, string createdAt) in _main.SearchMessages(kw, limit, IncludeCompletedChats))
        {
            ThreadRoom? room = _main.ThreadRooms.FirstOrDefault(r => r.Id == roomId);
            if (room == null || IsHidden(room.Title))
                continue;

            items.Add(MakeMessageItem(room, memoId, BuildMessagePreviewForSearch(text, kw), createdAt));
        }

        AddGroup("메모", items);
    }

    private void AddGroup(string title, System.Collections.Generic.IEnumerable<SearchResultItem> items)
    {
        // The sequence is materialized once so the header is added only when at least one row
        // follows.
        var list = items.ToList();
        if (list.Count == 0)
            return;

        Results.Add(MakeSectionHeader(title));
        foreach (var item in list)
            Results.Add(item);
    }

    // 이름 앞이 맞는 것과 가운데서 맞는 것을 가른다.
    private static System.Collections.Generic.IEnumerable<T> Rank<T>(System.Collections.Generic.IEnumerable<T> source,
                                                                     Func<T, string> name, string kw)
    {
        // With an empty keyword nothing is filtered and the source order is kept.
        if (kw.Length == 0)
            return source;

        // Names are matched without case; prefix matches come first and each half keeps its source
        // order. For example keyword "ab" over "xab", "abc", "ab" gives "abc", "ab", "xab". A null
        // name counts as empty and never matches.
        return source
            .Select((x, i) => (item: x, order: i, text: name(x) ?? ""))
            .Where(t => t.text.Contains(kw, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.text.StartsWith(kw, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(t => t.order)
            .Select(t => t.item);
    }

    /// <summary>
    /// Separator entries in the project list are left out of search.
    /// </summary>
    private IEnumerable<Project> ActiveProjects() => _main.Projects.Where(p => !p.IsSeparator);

    // ---- 선택 이동 ----

    private int NextSelectable(int from, int dir)
    {
        // The start index itself is excluded; the walk moves one row at a time in the given
        // direction and returns -1 if it runs off either end.
        for (int i = from + dir; i >= 0 && i < Results.Count; i += dir)
        {
            if (Results[i].Kind != SearchResultKind.SectionHeader)
                return i;
        }
        return -1;
    }

    // 여러 칸씩 움직여도 제목 줄에 멈추지 않는다. 끝에 닿으면 멈춘다.
    public void MoveBy(int steps)
    {
        // With no rows there is nothing to select and the index is left alone.
        if (Results.Count == 0)
            return;

        // Each step finds the next non-header row and the walk stops at the end. For example, with
        // rows [header, A, B, header, C] and A selected, MoveBy(3) lands on C, the last row.
        int dir = Math.Sign(steps);
        int target = SelectedIndex;
        for (int n = 0; n < Math.Abs(steps); n++)
        {
            // Moving up with nothing selected starts past the last row, so the first upward step
            // picks the bottom row.
            int next = NextSelectable(target < 0 && dir < 0 ? Results.Count : target, dir);
            if (next < 0)
                break;
            target = next;
        }

        if (target >= 0)
            SelectedIndex = target;
    }

    public bool ExecuteSelected(bool alt = false)
    {
        // A stale or -1 index runs nothing and reports that the popup should stay open.
        if (SelectedIndex < 0 || SelectedIndex >= Results.Count)
            return false;

        var item = Results[SelectedIndex];
        // The alternate action is used only when the row has one, and it always reports close;
        // otherwise the main action runs and the row's ShouldClose is returned.
        if (alt && item.AltAction != null)
        {
            item.AltAction();
            return true;
        }

        item.Action?.Invoke();
        return item.ShouldClose;
    }

    // ---- 행 안에서 펼치기 (한 번에 한 가지만) ----

    private void ToggleProject(Project p)
    {
        // Pressing the expanded project again collapses it; any other project replaces the current
        // expansion, so only one project is open at a time.
        if (_expandedProjectId == p.Id)
        {
            CollapseProject();
            return;
        }
        CollapseProject();

        // The anchor is the project row itself, and folder rows are inserted right after it in the
        // collection's order.
        var anchor = Results.FirstOrDefault(r => r.ItemId == p.Id && r.Kind == SearchResultKind.Project);
        if (anchor == null)
            return;

        // Children carry depth 1 and the project id as GroupId, which is how CollapseProject finds
        // them again.
        int at = Results.IndexOf(anchor) + 1;
        foreach (Folder f in _main.Folders.Where(f => f.ProjectId == p.Id && !IsHidden(f.Name)))
            Results.Insert(at++, MakeFolderItem(f, depth: 1, groupId: p.Id));

        anchor.IsExpanded = true;
        _expandedProjectId = p.Id;
    }

    private void CollapseProject()
    {
        if (_expandedProjectId == null)
            return;

        // The folder expansion is closed first, because its room rows carry the folder id as
        // GroupId and would not be removed by the project id alone.
        CollapseFolder();
        var anchor = Results.FirstOrDefault(r => r.ItemId == _expandedProjectId && r.Kind == SearchResultKind.Project);
        if (anchor != null)
            anchor.IsExpanded = false;

        // The matching rows are copied to a list first so the collection is not changed while it
        // is being enumerated.
        foreach (var row in Results.Where(r => r.GroupId == _expandedProjectId).ToList())
            Results.Remove(row);

        _expandedProjectId = null;
    }

    private void ToggleFolder(Folder f)
    {
        if (_expandedFolderId == f.Id)
        {
            CollapseFolder();
            return;
        }
        CollapseFolder();

        var anchor = Results.FirstOrDefault(r => r.ItemId == f.Id && r.Kind == SearchResultKind.Folder);
        if (anchor == null)
            return;

        int at = Results.IndexOf(anchor) + 1;
        // Only rooms visible under the current completed-room switch are inserted, at depth 2 with
        // the folder id as GroupId.
        foreach (ThreadRoom room in _main.ThreadRooms.Where(r => r.FolderId == f.Id && IsVisibleRoom(r)))
            Results.Insert(at++, MakeRoomItem(room, depth: 2, groupId: f.Id));

        anchor.IsExpanded = true;
        _expandedFolderId = f.Id;
    }

    private void CollapseFolder()
    {
        if (_expandedFolderId == null)
            return;

        var anchor = Results.FirstOrDefault(r => r.ItemId == _expandedFolderId && r.Kind == SearchResultKind.Folder);
        if (anchor != null)
            anchor.IsExpanded = false;

        foreach (var row in Results.Where(r => r.GroupId == _expandedFolderId).ToList())
            Results.Remove(row);

        _expandedFolderId = null;
    }

    private void ToggleTag(TagItem t)
    {
        if (_expandedTagId == t.Id)
        {
            CollapseTag();
            return;
        }
        CollapseTag();

        var anchor = Results.FirstOrDefault(r => r.ItemId == t.Id && r.Kind == SearchResultKind.Tag);
        if (anchor == null)
            return;

        int at = Results.IndexOf(anchor) + 1;
        // Up to 100 tagged memos are inserted under the tag row, with hidden or unknown rooms
        // skipped; the preview text is built with no keyword, so it is never cut.
        foreach ((string roomId, string memoId, string text, string createdAt, _) in
                 _main.SearchByTags([t.Id], 100, IncludeCompletedChats))
        {
            ThreadRoom? room = _main.ThreadRooms.FirstOrDefault(r => r.Id == roomId);
            if (room == null || IsHidden(room.Title))
                continue;

            Results.Insert(at++, MakeMessageItem(room, memoId, BuildMessagePreviewForSearch(text, ""), createdAt,
                                                 depth: 1, groupId: t.Id));
        }

        anchor.IsExpanded = true;
        _expandedTagId = t.Id;
    }

    private void CollapseTag()
    {
        if (_expandedTagId == null)
            return;

        var anchor = Results.FirstOrDefault(r => r.ItemId == _expandedTagId && r.Kind == SearchResultKind.Tag);
        if (anchor != null)
            anchor.IsExpanded = false;

        foreach (var row in Results.Where(r => r.GroupId == _expandedTagId).ToList())
            Results.Remove(row);

        _expandedTagId = null;
    }

    // ---- 미리보기 ----

    public async Task UpdatePreviewAsync()
    {
        SearchResultItem? item = SelectedItem;
        string? key = item?.SelectionKey;

        // 미리보기를 숨겨 놓은 동안에는 새로 그리지 않는다 — 쉬는 동안 DB를 치지 않는다.
        if (!IsPreviewVisible)
            return;
        // Reselecting the same row does not reload; a null key never matches, so clearing the
        // selection always clears the pane.
        if (key != null && key == _previewKey)
            return;
        _previewKey = key;

        // Any earlier load is cancelled and a new token source is created, so only the newest call
        // applies its result.
        _previewCts?.Cancel();
        var cts = _previewCts = new CancellationTokenSource();

        // Leaving the preview before clearing lets OnPreviewSelectedIndexChanged unmark the old
        // line while it is still in PreviewLines.
        LeavePreview();
        PreviewLines.Clear();
        PreviewEmptyText = "";
        IsPreviewLoading = false;
        PreviewTitle = "";
        PreviewPath = "";

        if (item == null)
            return;

        switch (item.Kind)
        {
            case SearchResultKind.Room:
            case SearchResultKind.Message:
            {
                ThreadRoom? room = _main.ThreadRooms.FirstOrDefault(r => r.Id == item.RoomId);
                if (room == null)
                    return;

                PreviewTitle = room.Title;
                PreviewPath = RoomPath(room);

                // A memo row asks for memos around that memo, while a room row passes null.
                string? around = item.Kind == SearchResultKind.Message ? item.ItemId : null;
                IsPreviewLoading = true;
                var memos = await _main.GetPreviewMemosAsync(room.Id, PreviewCount, around, cts.Token);
                // A newer selection cancels this token during the await, and then the stale memos
                // are dropped without touching the pane.
                if (cts.IsCancellationRequested)
                    return;
                IsPreviewLoading = false;

                // Room titles are left empty because every memo comes from the same room, whose
                // title is already in the header.
                int foundIndex = AddBubbles(memos.Select(m => (m.Id, m.Content, m.Attachment, m.CreatedAt, m.IsChecked,
                                                               ((string RoomTitle, string RoomId)?)("", room.Id))), around);
                if (PreviewLines.Count == 0)
                    PreviewEmptyText = "아직 메모가 없습니다.";
                else
                    PreviewScrollRequested?.Invoke(foundIndex >= 0 ? foundIndex : PreviewLines.Count - 1);
                break;
            }

            case SearchResultKind.Folder:
            {
                Folder? folder = _main.Folders.FirstOrDefault(f => f.Id == item.ItemId);
                if (folder == null)
                    return;

                PreviewTitle = folder.Name;
                PreviewPath = _main.Projects.FirstOrDefault(p => p.Id == folder.ProjectId)?.Name ?? "";

                // Visible rooms of the folder are listed newest first, up to PreviewCount, with a
                // missing date sorting last.
                foreach (ThreadRoom r in _main.ThreadRooms
                             .Where(r => r.FolderId == folder.Id && IsVisibleRoom(r))
                             .OrderByDescending(r => ParseUtc(r.UpdatedAt) ?? DateTime.MinValue)
                             .Take(PreviewCount))
                {
                    PreviewLines.Add(new SearchPreviewLine
                    {
                        IsRow = true,
                        Text = r.Title,
                        Sub = RoomPreviewText(r),
                        Time = r.TimeDisplay,
                        IconKey = "IconMessageSquare",
                        IconColorHex = r.ProjectColor,
                    });
                }
                if (PreviewLines.Count == 0)
                    PreviewEmptyText = "기록이 없습니다.";
                else
                    PreviewScrollRequested?.Invoke(0);
                break;
            }

            case SearchResultKind.Project:
            {
                Project? project = _main.Projects.FirstOrDefault(p => p.Id == item.ItemId);
                if (project == null)
                    return;

                PreviewTitle = project.Name;
                foreach (Folder f in _main.Folders.Where(f => f.ProjectId == project.Id && !IsHidden(f.Name)))
                {
                    PreviewLines.Add(new SearchPreviewLine
                    {
                        IsRow = true,
                        Text = f.Name,
                        Sub = $"기록 {CountRooms(f.Id)}개",
                        IconKey = string.IsNullOrEmpty(f.Icon) ? "IconFolder" : f.Icon,
                        IconColorHex = string.IsNullOrEmpty(f.Color) ? "#F59E0B" : f.Color,
                    });
                }
                if (PreviewLines.Count == 0)
                    PreviewEmptyText = "폴더가 없습니다.";
                else
                    PreviewScrollRequested?.Invoke(0);
                break;
            }

            case SearchResultKind.Tag:
            {
                PreviewTitle = item.Title;
                // The search result is reversed in place before it is shown, so the list then
                // scrolls to the end.
                var results = _main.SearchByTags([item.ItemId], PreviewCount, IncludeCompletedChats);
                results.Reverse();
                AddBubbles(results.Select(h => (
                    h.Id, h.Text, h.Attachment, h.CreatedAt, false,
                    ((string RoomTitle, string RoomId)?)(
                        _main.ThreadRooms.FirstOrDefault(r => r.Id == h.ThreadRoomId)?.Title ?? "",
                        _main.ThreadRooms.FirstOrDefault(r => r.Id == h.ThreadRoomId) is ThreadRoom room && !IsHidden(room.Title) ? room.Id : null))), null);
                if (PreviewLines.Count == 0)
                    PreviewEmptyText = "이 태그가 달린 메모가 없습니다.";
                else
                    PreviewScrollRequested?.Invoke(PreviewLines.Count - 1);
                break;
            }

            default:
                PreviewEmptyText = "미리 볼 내용이 없습니다.";
                break;
        }
    }

    // 파일 메모는 따라붙은 설명(캡션)을 미리보기 본문으로 보인다.
    private int AddBubbles(IEnumerable<(string id, string content, AttachmentInfo? attachment, string createdAt, bool isChecked, (string RoomTitle, string RoomId)? room)> memos,
                           string? foundId)
    {
        // Returns the index in PreviewLines of the last line whose id equals foundId, or -1 when
        // there is none.
        int foundIndex = -1;
        DateTime? prevDay = null;
        foreach ((string id, string content, AttachmentInfo? attachment, string createdAt, bool isChecked, (string RoomTitle, string RoomId)? room) in memos)
        {
            DateTime? dt = ParseUtc(createdAt)?.ToLocalTime();
            string? dateChip = null;
            if (dt is DateTime d)
            {
                DateTime day = d.Date;
                // A date chip is shown only when the local day differs from the last dated line;
                // the first dated line always gets one, and undated lines leave prevDay alone.
                if (day != prevDay)
                {
                    dateChip = d.ToString("M월 d일 (ddd)", KoCulture);
                    prevDay = day;
                }
            }

            if (id == foundId)
                foundIndex = PreviewLines.Count;

            // Non-image attachments are treated as files whose caption is the text; image
            // attachments keep the memo content and add their Url.
            AttachmentInfo? file = attachment is { IsImage: false } ? attachment : null;
            PreviewLines.Add(new SearchPreviewLine
            {
                Text = ((file != null ? file.Caption : content) ?? "").Trim(),
                ImageUrl = attachment is { IsImage: true } ? attachment.Url : null,
                FileName = file?.Name,
                FileMeta = file != null ? FileMetaText(file, dt) : "",
                Sub = room?.RoomTitle ?? "",
                Time = dt?.ToString("tt hh:mm", KoCulture) ?? "",
                DateChip = dateChip,
                IsFound = id == foundId,
                IsChecked = isChecked,
                RoomId = room?.RoomId,
                MemoId = id,
            });
        }
        return foundIndex;
    }

    private static string FileMetaText(AttachmentInfo file, DateTime? createdLocal)
    {
        // The expiry text appears only when the creation time is known and the file has an expiry;
        // it is the local creation day plus 30 days. Empty parts are dropped, so a file with no
        // expiry shows only its size.
        string expiry = createdLocal is DateTime c && file.HasExpiry
            ? $"만료일자 {c.Date.AddDays(30):yyyy.MM.dd}" : "";
        return string.Join(" / ", new[] { file.SizeDisplay, expiry }.Where(s => s.Length > 0));
    }

    // 미리보기 안으로 들어간다 — 찾은 메모나 맨 아래 칸에 선다.
    public bool EnterPreview()
    {
        // It returns false when the pane is hidden or when no line can be jumped to, so the caller
        // keeps focus on the results list.
        if (!IsPreviewVisible)
            return false;

        int pick = FirstPreviewPick(PreviewLines);
        if (pick < 0)
            return false;

        PreviewSelectedIndex = pick;
        return true;
    }

    public void MovePreviewBy(int steps)
    {
        if (IsPreviewSelecting)
            PreviewSelectedIndex = StepPreviewPick(PreviewLines, PreviewSelectedIndex, steps);
    }

    public void LeavePreview()
    {
        PreviewSelectedIndex = -1;
    }

    // 처음 들어가면 찾은 메모에 선다.
    private static int FirstPreviewPick(System.Collections.Generic.IList<SearchPreviewLine> lines)
    {
        var picks = JumpableLines(lines);
        if (picks.Count == 0)
            return -1;

        int found = picks.FindLastIndex(i => lines[i].IsFound);
        return picks[found >= 0 ? found : picks.Count - 1];
    }

    // 제목·구분·날짜 줄에는 서지 않는다. 칸을 건너다니되 끝을 넘지 않는다.
    private static int StepPreviewPick(System.Collections.Generic.IList<SearchPreviewLine> lines, int at, int steps)
    {
        var picks = JumpableLines(lines);
        int index = picks.IndexOf(at);
        return index < 0 ? at : picks[Math.Clamp(index + steps, 0, picks.Count - 1)];
    }

    private static System.Collections.Generic.List<int> JumpableLines(System.Collections.Generic.IList<SearchPreviewLine> lines)
        => Enumerable.Range(0, lines.Count).Where(i => lines[i].CanJump).ToList();

    public bool ExecutePreviewSelected()
    {
        if (PreviewSelectedIndex < 0 || PreviewSelectedIndex >= PreviewLines.Count)
            return false;

        SearchPreviewLine line = PreviewLines[PreviewSelectedIndex];
        if (!line.CanJump)
            return false;

        // The returned task is not awaited, so true means only that a jump was started.
        _main.JumpToMessageAsync(line.RoomId!, line.MemoId!);
        return true;
    }

    partial void OnSearchTextChanged(string value)
    {
        Rebuild();
    }

    partial void OnSelectedIndexChanged(int value)
    {
        // An index outside the rows, including -1, clears the selected item.
        SelectedItem = value >= 0 && value < Results.Count ? Results[value] : null;
    }

    partial void OnSelectedItemChanged(SearchResultItem? value)
    {
        // The preview task is started and not awaited, and its cancellation token source handles
        // overlapping selections.
        _ = UpdatePreviewAsync();
    }

    partial void OnIncludeCompletedChatsChanged(bool value)
    {
        // Toggling completed rooms changes which rooms and memos are shown, so the list is rebuilt
        // while keeping the selection when it is still present.
        Rebuild(keepSelection: true);
    }

    partial void OnIsPreviewVisibleChanged(bool value)
    {
        LeavePreview();
        // Clearing the key makes showing the pane redraw even the same selection, since updates
        // are skipped while it is hidden.
        _previewKey = null;
        if (value)
            _ = UpdatePreviewAsync();
        _main.RequestSessionSave?.Invoke();
    }

    partial void OnPreviewSelectedIndexChanged(int oldValue, int newValue)
    {
        // Each bound check guards against an index that no longer fits the lines when they were
        // just cleared or refilled.
        if (oldValue >= 0 && oldValue < PreviewLines.Count)
            PreviewLines[oldValue].IsSelected = false;
        if (newValue >= 0 && newValue < PreviewLines.Count)
            PreviewLines[newValue].IsSelected = true;
    }

    // ---- 행 만들기 ----

    private static SearchResultItem MakeSectionHeader(string title) => new()
    {
        Kind = SearchResultKind.SectionHeader,
        Title = title,
        ShouldClose = false,
    };

    /// <summary>
    /// The folder count leaves out hidden folders, the same way the expansion does.
    /// </summary>
    private SearchResultItem MakeProjectItem(Project p) => new()
    {
        Kind = SearchResultKind.Project,
        Title = p.Name,
        Subtitle = $"폴더 {_main.Folders.Count(f => f.ProjectId == p.Id && !IsHidden(f.Name))}개",
        IconKey = string.IsNullOrEmpty(p.Icon) ? "IconBox" : p.Icon,
        IconColorHex = string.IsNullOrEmpty(p.Color) ? "#3B82F6" : p.Color,
        ItemId = p.Id,
        ShouldClose = false,
        CanExpand = true,
        Action = () => ToggleProject(p),
    };

    /// <summary>
    /// Depth 0 is a folder found by search and shows its project as its path; depth 1 is a folder
    /// inserted under an expanded project, where that path is omitted.
    /// </summary>
    private SearchResultItem MakeFolderItem(Folder f, int depth = 0, string? groupId = null)
    {
        Project? project = _main.Projects.FirstOrDefault(p => p.Id == f.ProjectId);
        return new SearchResultItem
        {
            Kind = SearchResultKind.Folder,
            Title = f.Name,
            Path = depth == 0 ? (project?.Name ?? "") : "",
            Subtitle = $"기록 {CountRooms(f.Id)}개",
            IconKey = string.IsNullOrEmpty(f.Icon) ? "IconFolder" : f.Icon,
            IconColorHex = string.IsNullOrEmpty(f.Color) ? "#F59E0B" : f.Color,
            ItemId = f.Id,
            Depth = depth,
            GroupId = groupId,
            // 프로젝트를 펼쳐 나온 폴더(깊이 1)만 제자리에서 펼치고, 나머지는 폴더로 간다.
            ShouldClose = depth != 1,
            CanExpand = depth == 1,
            Action = depth == 1 ? () => ToggleFolder(f) : () => _main.NavigateToFolder(project!, f),
        };
    }

    /// <summary>
    /// Room rows use the room id as both item id and room id; depth 0 rows show a project › folder
    /// path, while inserted rows omit it.
    /// </summary>
    private SearchResultItem MakeRoomItem(ThreadRoom r, int depth = 0, string? groupId = null) => new()
    {
        Kind = SearchResultKind.Room,
        Title = r.Title,
        Path = depth == 0 ? RoomPath(r) : "",
        Subtitle = RoomPreviewText(r),
        Meta = r.TimeDisplay,
        BadgeCount = r.UncheckedCount,
        IconKey = "IconMessageSquare",
        IconColorHex = r.ProjectColor,
        ItemId = r.Id,
        RoomId = r.Id,
        Depth = depth,
        GroupId = groupId,
        Action = () => { _main.IsGlobalSearchOpen = false; _main.NavigateToRoom(r); },
        AltAction = () => { _main.IsGlobalSearchOpen = false; _main.OpenAsPopup(r); },
    };

    private SearchResultItem MakeTagItem(TagItem t) => new()
    {
        Kind = SearchResultKind.Tag,
        Title = "#" + t.Name,
        IconKey = "IconHash",
        IconColorHex = "#888888",
        ItemId = t.Id,
        ShouldClose = false,
        CanExpand = true,
        Action = () => ToggleTag(t),
    };

    /// <summary>
    /// Message rows use the memo id as ItemId, so SelectionKey and the preview can find that memo
    /// again.
    /// </summary>
    private SearchResultItem MakeMessageItem(ThreadRoom room, string memoId, string preview, string createdAt,
                                             int depth = 0, string? groupId = null)
    {
        DateTime? dt = ParseUtc(createdAt)?.ToLocalTime();
        return new SearchResultItem
        {
            Kind = SearchResultKind.Message,
            Title = room.Title,
            Path = RoomPath(room),
            Subtitle = preview,
            Meta = dt == null ? "" : dt.Value.Date == DateTime.Today ? FormatTime(dt.Value) : dt.Value.ToString("M'/'d"),
            IconKey = "IconMessageSquare",
            IconColorHex = room.ProjectColor,
            ItemId = memoId,
            RoomId = room.Id,
            GroupId = groupId,
            Depth = depth,
            Action = () => _main.JumpToMessageAsync(room.Id, memoId),
        };
    }

    // ---- 보조 ----

    private int CountRooms(string folderId) =>
        _main.ThreadRooms.Count(r => r.FolderId == folderId && IsVisibleRoom(r));

    private string RoomPath(ThreadRoom r)
    {
        Folder? folder = _main.Folders.FirstOrDefault(f => f.Id == r.FolderId);
        return BuildPath(_main.Projects.FirstOrDefault(p => p.Id == r.ProjectId)?.Name, folder?.Name);
    }

    private static string RoomPreviewText(ThreadRoom r)
        => r.PreviewIsImage ? "사진" : r.PreviewIsTable ? "표" : r.PreviewIsCode ? "코드" : CollapseWhitespace(r.Preview ?? "");

    private static string FormatTime(DateTime local) => local.ToString("HH:mm");

    /// <summary>
    /// A string with no offset is read as UTC and any offset is converted to UTC, so callers can
    /// apply ToLocalTime. Null or unreadable input gives null.
    /// </summary>
    private static DateTime? ParseUtc(string? s)
    {
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                 DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d)
            ? d
            : null;
    }

    /// <summary>
    /// Names wrapped in double underscores are hidden; "__x__" is hidden, while "____" is not
    /// because its length is only 4.
    /// </summary>
    private static bool IsHidden(string? name)
        => name != null && name.Length > 4 && name.StartsWith("__") && name.EndsWith("__");

    /// <summary>
    /// Completed rooms, meaning those whose last memo is checked, appear only when the switch is
    /// on.
    /// </summary>
    private bool IsVisibleRoom(ThreadRoom room)
        => !IsHidden(room.Title) && (IncludeCompletedChats || !room.LastMemoChecked);

    private static string BuildPath(string? project, string? folder)
    {
        // Empty parts are skipped, so a room with only a project shows just that name without a
        // separator.
        var parts = new[] { project, folder }.Where(s => !string.IsNullOrEmpty(s));
        return string.Join(" › ", parts);
    }

    // 찾은 말이 뒤쪽에 있으면 바로 앞 단어 하나만 남기고 앞부분을 자른다.
    public static string BuildMessagePreviewForSearch(string? text, string keyword)
    {
        // Matches starting within the first 25 characters, or not found, return the whole text.
        // For example, in "alpha beta gamma delta epsilon zeta" the keyword "zeta" starts at index
        // 31, so the text is cut back to the word before it and gives "...epsilon zeta".
        string normalized = CollapseWhitespace(text);
        string value = keyword.Trim();
        if (normalized.Length == 0 || value.Length == 0)
            return normalized;

        int index = normalized.IndexOf(value, StringComparison.OrdinalIgnoreCase);
        if (index < 0 || index <= 24)
            return normalized;

        // If the match starts inside a word, this walks back to the start of that word.
        int wordStart = index;
        while (wordStart > 0 && !char.IsWhiteSpace(normalized[wordStart - 1]))
            wordStart--;

        int visibleStart = wordStart;
        int previousWordEnd = wordStart;
        while (previousWordEnd > 0 && char.IsWhiteSpace(normalized[previousWordEnd - 1]))
            previousWordEnd--;
        if (previousWordEnd > 0)
        {
            int previousWordStart = previousWordEnd;
            while (previousWordStart > 0 && !char.IsWhiteSpace(normalized[previousWordStart - 1]))
                previousWordStart--;
            visibleStart = previousWordStart;
        }

        // 앞 단어 하나는 보이도록 두고 '...'을 붙인다.
        return "..." + normalized[visibleStart..];
    }

    /// <summary>
    /// Only carriage returns, line feeds and spaces are collapsed, so "a\r\n  b" becomes "a b"
    /// while tabs are kept.
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        var parts = value.Replace('\r', ' ').Replace('\n', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts).Trim();
    }
}
