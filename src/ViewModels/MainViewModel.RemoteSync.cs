/*
 * Keeps the main window's memo list, its popup windows and the project and group lists in step
 * with the backend. Room memos are fetched off the UI thread and decrypted with the key from
 * _keyStore, then applied on the dispatcher, and only if the same room is still selected. Remote
 * inserts, updates and deletes go to the main list first and are then forwarded to popup windows.
 * Project and group commands write to Supabase before changing local objects, so a failed call
 * leaves the UI unchanged. Locked groups stay hidden until their id is in _groupLastUsed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Views;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>
    /// 전문검색용 — 보이는 페이지를 넘어 방의 메모를 전부 읽고 합친다.
    /// </summary>
    public async Task EnsureFullyLoadedForSearchAsync()
    {
        // A null _pagedRoomId is also what this method leaves behind after a full load, so a
        // second search call in the same room returns here without fetching again.
        if (SelectedThreadRoom is null || _pagedRoomId is null) return;
        var key = _keyStore.GetKey();
        if (key is null) return;
        var roomId = SelectedThreadRoom.Id;
        // 비동기 동안 화면에 들어온 새 메모는 신선한 목록에 없을 수 있으니
        // 본 id를 기억해 병합 때 유지한다
        var shownIds = MemoMessages.Select(m => m.Id).ToHashSet();

        List<MemoMessage> fresh;
        try
        {
            fresh = await Task.Run(async () =>
                BuildMemosFromRows(await _supabase.LoadMemoRowsAsync(roomId), key));
        }
        catch
        {
            // Failing quietly leaves the paging fields untouched, so the list keeps paging as
            // before and a later search can try again.
            return;
        }
        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            // The user may have switched rooms during the fetch. Merging this room's memos into
            // another room's list would mix them, so the result is dropped.
            if (SelectedThreadRoom?.Id != roomId) return;
            ReconcileMemos(RoomVmHelpers.MergeFresh(MemoMessages, shownIds, fresh));
            // These assignments mark the room as fully loaded. HasMoreOlder is raised by hand
            // because the backing field is set directly.
            _pagedRoomId = null;
            _hasMoreOlder = false;
            _loadedRoomId = roomId;
            OnPropertyChanged(nameof(HasMoreOlder));
            RebuildDisplayList();
        });
    }

    /// <summary>
    /// 폴더에 들어가면 그 안의 방 중 캐시에 없는 방의 본문을 백그라운드에서
    /// 평문 캐시로 미리 채운다.
    /// </summary>
    private async Task PrefetchFolderMemosAsync(string folderId, System.Threading.CancellationToken ct)
    {
        var key = _keyStore.GetKey();
        if (key is null) return;
        // Rooms already in _memoCache are skipped, so entering a folder whose rooms are all cached
        // costs no network call.
        var roomIds = ThreadRooms
            .Where(t => t.FolderId == folderId)
            .Select(t => t.Id)
            .Where(id => !_memoCache.ContainsKey(id))
            .ToList();
        if (roomIds.Count == 0) return;
        // The fetch and the decryption of every room run on a pool thread, so the UI thread is not
        // blocked while a large folder loads.
        await Task.Run(() => PrefetchRoomsAsync(roomIds, key, ct));
    }

    /// <summary>
    /// 방들의 평문을 복호화해 _memoCache에 채운다. 취소되면 멈추고,
    /// 현재 보고 있는 방은 건너뛴다 (뷰가 소유).
    /// </summary>
    private async Task PrefetchRoomsAsync(List<string> roomIds, byte[] key, System.Threading.CancellationToken ct)
    {
        string? mark = null;
        try
        {
            // The mark is read before the rows, so it can never be newer than the data it gets
            // stored with.
            mark = await _supabase.GetMemoChangeMarkAsync();
        }
        catch { /* 표식 실패 — 표식 없이 진행 */ }
        List<MemoMessageRow> rows;
        try
        {
            rows = await _supabase.LoadMemoRowsForRoomsAsync(roomIds);
        }
        catch { return; } // 배경 작업 — 실패해도 소음 없이 넘어간다
        if (ct.IsCancellationRequested) return;
        // 화면에만 있는 새 메모(_pageSnapshots)는 병합으로 보존한다.
        var byRoom = rows.Where(r => !string.IsNullOrEmpty(r.ThreadRoomId)).ToLookup(r => r.ThreadRoomId!);
        foreach (var roomId in roomIds)
        {
            if (ct.IsCancellationRequested) return;
            // The selected room's list belongs to the view. Overwriting its cache entry here could
            // replace newer on-screen edits.
            if (roomId == SelectedThreadRoom?.Id) continue;
            var built = FilterTombstoned(BuildMemosFromRows(byRoom[roomId], key));
            // For example, if the snapshot holds memo X that is local-only and not yet in the
            // fetched rows, X is appended. A local-only memo whose id the server already returned
            // is skipped, so no id appears twice.
            if (_pageSnapshots.TryGetValue(roomId, out var snap))
                built.AddRange(snap.Messages.Where(m => RoomVmHelpers.IsLocalOnly(m)
                    && built.All(x => x.Id != m.Id)));
            _memoCache[roomId] = built;
            // When no mark could be read, the old mark is removed so it is not paired with content
            // it does not describe.
            if (mark is not null) _cacheMarks[roomId] = mark;
            else _cacheMarks.TryRemove(roomId, out _);
        }
    }

    /// <summary>
    /// 최근 다른 방으로 옮겨진 메모를 목록에서 뺀다 — 옮긴 원본 행이
    /// 늦게 도착해도 되살아나지 않도록.
    /// </summary>
    private List<MemoMessage> FilterTombstoned(List<MemoMessage> list)
    {
        // When nothing has been moved away recently, the same list instance is returned without
        // copying.
        if (_recentlyMovedAwayIds.IsEmpty) return list;
        return list.Where(m => !_recentlyMovedAwayIds.ContainsKey(m.Id)).ToList();
    }

    internal void HandleRemoteInsert(MemoMessageRow row)
    {
        // Without a key nothing can be decrypted, so the insert is ignored instead of showing
        // ciphertext.
        if (_keyStore.GetKey() is not { } b) return;
        if (_recentlyMovedAwayIds.ContainsKey(row.Id)) return; // 옮겨진 메모 — 원본 행의 전송이 늦게 도착한 것
        // 같은 방을 보고 있는 팝업 창 쪽에도 통지
        ApplyInsertToOpenPopups(row);
        if (row.ThreadRoomId != SelectedThreadRoom?.Id) return;
        string content;
        // If decryption fails the memo is still added, with a placeholder text, so its id, order
        // and check state stay in sync.
        try { content = CryptoService.Decrypt(b, row.Content); }
        catch { content = "[복호화 오류]"; }

        var msg = new MemoMessage
        {
            Id = row.Id,
            ThreadRoomId = row.ThreadRoomId,
            Content = content,
            Checked = row.Checked,
            SortOrder = row.SortOrder,
            CreatedAt = row.CreatedAt ?? "",
            TagIds = row.TagIds ?? row.TagId,
            ParentId = row.ParentId,
        };
        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            // Both checks are repeated on the UI thread because the selected room or the
            // moved-away set can change between queuing and running.
            if (row.ThreadRoomId != SelectedThreadRoom?.Id) return;
            if (_recentlyMovedAwayIds.ContainsKey(row.Id)) return; // 큐잉된 사이 옮겨짐
            // 이미 목록에 있으면 중복 추가하지 않는다
            if (MemoMessages.Any(m => m.Id == row.Id)) return;
            MemoMessages.Add(msg);
            RebuildDisplayList();
            if (SelectedThreadRoom is not null)
                RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        });
    }

    private void HandleRemoteUpdate(MemoMessageRow row)
    {
        // Only memos already in the main list are updated. A row for a memo that is not loaded is
        // not inserted here. The lookup runs on the UI thread, which alone changes the list.
        var existing = WpfApplication.Current.Dispatcher.Invoke(() => MemoMessages.FirstOrDefault(m => m.Id == row.Id));
        if (existing is null) return;
        if (_keyStore.GetKey() is not { } b) return;
        string content;
        try { content = CryptoService.Decrypt(b, row.Content); }
        catch { content = existing.Content; }

        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            // 쓰는 도중 도착한 옛값의 에코는 건너뛴다 (화면의 낙관적 상태 유지)
            if (_pendingContentWrites.TryGetValue(row.Id, out var pend) && content != pend) return;
            if (_pendingCheckedWrites.TryGetValue(row.Id, out var pendChecked)
                && row.Checked != pendChecked) return;
            // When content and check state match and SortOrder is either absent or equal, the row
            // brings nothing new, and rebuilding would only cause needless redrawing.
            if (existing.Content == content && existing.Checked == row.Checked
                && (row.SortOrder is null || row.SortOrder == existing.SortOrder)) return;  // 내 저장의 에코 — 되그림·되정렬 건너뜀
            // A remote change to this memo supersedes any local check toggle still waiting in its
            // debounce, so that timer is cancelled and disposed.
            if (_checkDebounce.TryGetValue(row.Id, out var cts))
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
                _checkDebounce.Remove(row.Id);
            }
            existing.Content = content;
            existing.Checked = row.Checked;
            if (row.SortOrder is not null)   // 원격 재정렬에 화면도 따라감, 미확정(null) = 유지
                existing.SortOrder = row.SortOrder;
            RebuildDisplayList();
            if (SelectedThreadRoom is not null)
            {
                // Entries whose content is exactly "--" are excluded both from the unchecked count
                // and when picking the last memo's check state.
                SelectedThreadRoom.UncheckedCount = MemoMessages.Count(x => !x.Checked && x.Content != "--");
                SelectedThreadRoom.LastMemoChecked = MemoMessages.LastOrDefault(x => x.Content != "--")?.Checked ?? false;
            }
        });

        // 같은 방을 보고 있는 팝업 창 쪽에도 통지 (수정/체크 전파)
        foreach (var vm in _popupWindows.Values.Select(w => w.DataContext as PopupRoomVm)
                     .Where(vm => vm?.SelectedThreadRoom?.Id == row.ThreadRoomId))
            vm!.ApplyRemoteUpdate(row);
    }

    private void HandleRemoteDelete(string id)
    {
        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            var existing = MemoMessages.FirstOrDefault(m => m.Id == id);
            if (existing is null) return;
            MemoMessages.Remove(existing);
            RebuildDisplayList();
            if (SelectedThreadRoom is not null)
                RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        });
        // Only the id is known for a delete, so every popup is told and each ignores ids it does
        // not hold.
        foreach (var vm in _popupWindows.Values.Select(w => w.DataContext as PopupRoomVm)
                     .Where(v => v is not null))
            vm!.ApplyRemoteDelete(id);
    }

    #region Projects

    /// <summary>
    /// CreatedAt 기준으로 정렬하되, 위치가 바뀐 항목만 Move한다.
    /// </summary>
    private static void SortCollectionInPlace<T>(ObservableCollection<T> col, Func<T, string> key)
    {
        // Keys that cannot be parsed sort as DateTime.MinValue and go first. OrderBy is stable, so
        // equal keys keep their current relative order.
        var sorted = col.OrderBy(x => ParseUpdatedAtOrDefault(key(x), DateTime.MinValue)).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            // Example: [C3, A1, B2] sorts to [A, B, C]. At i=0 A is at 1 and moves to 0, giving
            // [A, C, B]. At i=1 B is at 2 and moves to 1, giving [A, B, C]. At i=2 C is already in
            // place, so only two Move notifications are raised instead of a full reset.
            int cur = col.IndexOf(sorted[i]);
            if (cur != i) col.Move(cur, i);
        }
    }

    /// <summary>
    /// 이름을 다듬고 최대 길이로 자른다 — 빈 이름 거부는 각 명령이 한다.
    /// </summary>
    private static string NormalizeName(string name)
    {
        // A null name becomes empty. Only the trimmed text counts toward NameMaxLength, so
        // surrounding spaces never push a name over the limit.
        var t = (name ?? string.Empty).Trim();
        return t.Length > NameMaxLength ? t[..NameMaxLength] : t;
    }

    [RelayCommand]
    private async Task AddProject(string name)
    {
        name = NormalizeName(name);
        if (string.IsNullOrWhiteSpace(name)) return;
        var created = await _supabase.AddProjectAsync(name);
        var project = created;
        // If the server returns no CreatedAt, the local UTC time stands in so the project still
        // has a sort key.
        if (string.IsNullOrEmpty(project.CreatedAt))
            project.CreatedAt = DateTime.UtcNow.ToString("o");

        // 그룹 보는 중에 만들면 그 그룹에 바로 배치
        var groupId = SelectedProjectGroupId;
        if (groupId is not null)
        {
            // If the group assignment throws, the project is still added, without a group, so it
            // appears in the archive.
            try
            {
                await _supabase.SetProjectGroupAsync(project.Id, groupId);
                project.ProjectGroupId = groupId;
            }
            catch (Exception)
            {
            }
        }

        // 이미 목록에 들어와 있으면 중복 추가 대신 그룹만 반영한다
        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            // Another path may already have added this project by the time this runs. Checking the
            // id avoids a duplicate entry and only carries over the group.
            var existing = Projects.FirstOrDefault(p => p.Id == project.Id);
            if (existing is null)
            {
                Projects.Add(project);
                SortCollectionInPlace(Projects, p => p.CreatedAt);
            }
            else if (existing.ProjectGroupId != project.ProjectGroupId)
            {
                existing.ProjectGroupId = project.ProjectGroupId;
                ProjectGroupFilterChanged?.Invoke();
            }
        });
    }

    /// <summary>
    /// 프로젝트의 그룹 소속이나 그룹 구성이 바뀌었을 때(보기 필터 갱신용).
    /// </summary>
    public event Action? ProjectGroupFilterChanged;

    /// <summary>
    /// 현재 선택된 그룹 (보관함 보기면 null)
    /// </summary>
    public ProjectGroup? SelectedProjectGroup =>
        ProjectGroups.FirstOrDefault(g => g.Id == SelectedProjectGroupId);

    /// <summary>
    /// 실제 소속 그룹 id(보기 필터와 무관): 없는 그룹을 가리키면 보관함(null).
    /// </summary>
    public string? EffectiveGroupId(Project p)
    {
        var gid = p.ProjectGroupId;
        // A project whose group id points to a group not in ProjectGroups counts as archived. This
        // also covers the case where groups failed to load.
        return gid is not null && ProjectGroups.Any(g => g.Id == gid) ? gid : null;
    }

    public bool IsInSelectedGroup(Project p) => EffectiveGroupId(p) == SelectedProjectGroupId;

    #region 그룹 보기 복원 (보던 방 기억)

    /// <summary>
    /// 보던 방을 캡처해 그룹별로 기억: 방을 보는 중이면 그 방, 폴더만
    /// 보는 중이면 그 폴더다. 둘 다 해당 안 되면 비움.
    /// </summary>
    private void RememberGroupView(string? groupId)
    {
        // A room is remembered only if its project belongs to the given group. A folder is used
        // only when no room applies or the room has no folder.
        var room = SelectedThreadRoom is { } r && ProjectInGroup(r.ProjectId, groupId) ? r : null;
        var folderId = room?.FolderId ?? (SelectedFolder is { } f && ProjectInGroup(f.ProjectId, groupId) ? f.Id : null);
        if (room is null && folderId is null)
            _groupLastView.Remove(groupId ?? "");
        else
            _groupLastView[groupId ?? ""] = (folderId, room?.Id);
        bool ProjectInGroup(string projectId, string? gid)
        {
            var p = Projects.FirstOrDefault(x => x.Id == projectId);
            return p is not null && EffectiveGroupId(p) == gid;
        }
    }

    /// <summary>
    /// 그룹 보기로 돌아오면 마지막에 보던 폴더와 방으로 복원한다.
    /// 잠금으로 접근할 수 없는 것과 팝업으로 열린 방은 복원하지 않는다.
    /// </summary>
    private void RestoreGroupView(string? groupId)
    {
        // 이미 보던 화면이 있으면 존중
        if (SelectedThreadRoom is not null || SelectedFolder is not null) return;
        if (!_groupLastView.TryGetValue(groupId ?? "", out var last)) return;
        // The folder is restored first and the room afterwards. The room selection runs without
        // being awaited, through FireAndForget.
        if (Folders.FirstOrDefault(f => f.Id == last.FolderId) is { } folder
            && Accessible(folder.ProjectId))
            SelectedFolder = folder;
        if (ThreadRooms.FirstOrDefault(t => t.Id == last.RoomId) is { } room
            && Accessible(room.ProjectId)
            && !IsRoomOpenAsPopup(room.Id))
            FireAndForget(SelectThreadRoomAsync(room), "RestoreGroupView");
        // A project that cannot be found, or whose group is not locked, yields a null group, which
        // IsGroupAccessible accepts.
        bool Accessible(string? projectId) => IsGroupAccessible(LockedGroupOfProject(projectId));
    }

    #endregion

    /// <summary>그룹 불러오기</summary>
    public async Task LoadProjectGroupsAsync()
    {
        List<ProjectGroup> groups;
        try { groups = await _supabase.LoadProjectGroupsAsync(); }
        catch (Exception) { groups = new(); }  // 실패해도 보관함으로 동작
        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            ProjectGroups.Clear();
            foreach (var g in groups)
            {
                g.IsSessionOpen = _groupLastUsed.ContainsKey(g.Id);  // 열린 그룹 표시 유지
                ProjectGroups.Add(g);
            }
            _projectGroupsLoaded = true;
            // The change handler is called directly because assigning the same id again would not
            // run it. The handler may need the groups that have just loaded.
            OnSelectedProjectGroupIdChanged(SelectedProjectGroupId);
        });
    }

    public async Task AddProjectGroupAsync(string name)
    {
        name = NormalizeName(name);
        if (string.IsNullOrWhiteSpace(name)) return;
        // The colour is chosen from the groups that exist before the new one is added.
        var key = ProjectGroup.NextColorKey(ProjectGroups);  // 다음 기본 색
        var created = await _supabase.AddProjectGroupAsync(name, key);
        ProjectGroups.Add(created);
        SelectedProjectGroupId = created.Id;  // 새 그룹으로 들어간다
    }

    public async Task RenameProjectGroupAsync(ProjectGroup group, string name)
    {
        name = NormalizeName(name);
        if (string.IsNullOrWhiteSpace(name)) return;
        await _supabase.RenameProjectGroupAsync(group.Id, name);
        group.Name = name;
        OnPropertyChanged(nameof(SelectedProjectGroup));  // 헤더 갱신
    }

    public async Task DeleteProjectGroupAsync(ProjectGroup group)
    {
        // If the server call throws, no local state has changed yet.
        await _supabase.DeleteProjectGroupAsync(group.Id);  // FK set null로 보관함으로 간다
        foreach (var p in Projects.Where(p => p.ProjectGroupId == group.Id))
            p.ProjectGroupId = null;  // UI 즉시 보관함으로 (에코보다 선행)
        ProjectGroups.Remove(group);

        // When the group being viewed is deleted, the view moves to the archive. Otherwise the
        // selection stays, so the filter event has to be raised explicitly.
        if (SelectedProjectGroupId == group.Id)
        {
            SelectedProjectGroupId = null;  // 자기 보기를 삭제하면 보관함으로
        }
        else
        {
            ProjectGroupFilterChanged?.Invoke();
        }
    }

    public Task ReorderProjectGroupAsync(string sourceId, string targetId, bool insertBefore)
    {
        var source = ProjectGroups.FirstOrDefault(g => g.Id == sourceId);
        var target = ProjectGroups.FirstOrDefault(g => g.Id == targetId);
        if (source is null || target is null || source.Id == target.Id) return Task.CompletedTask;
        // Group order is carried in each group's CreatedAt, read and written through these
        // lambdas. The always-true filter lets every group take part.
        return ReorderByCreatedAtAsync(
            ProjectGroups, source, target, insertBefore,
            _ => true,
            g => g.CreatedAt,
            (g, s) => g.CreatedAt = s,
            (g, t) => _supabase.SetProjectGroupCreatedAtAsync(g.Id, t));
    }

    /// <summary>프로젝트를 다른 그룹(또는 보관함 null)으로 옮긴다</summary>
    public async Task MoveProjectToGroupAsync(Project project, string? groupId)
    {
        // Moving a project to the group it is already in skips the server call and the filter
        // event.
        if (project.ProjectGroupId == groupId) return;
        await _supabase.SetProjectGroupAsync(project.Id, groupId);
        project.ProjectGroupId = groupId;
        ProjectGroupFilterChanged?.Invoke();
    }

    [RelayCommand]
    private async Task DeleteSeparator(string id)
    {
        var p = Projects.FirstOrDefault(x => x.Id == id);
        // Only separator entries may be deleted this way, and they are deleted permanently.
        if (p is null || !p.IsSeparator) return;
        await _supabase.PermanentDeleteProjectAsync(id);
        Projects.Remove(p);
    }

    [RelayCommand]
    private async Task RenameProject((string Id, string Name) args)
    {
        var name = NormalizeName(args.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        // The server is renamed even when the project is missing from the local list. In that case
        // only the notifications below run.
        await _supabase.RenameProjectAsync(args.Id, name);
        var proj = Projects.FirstOrDefault(x => x.Id == args.Id);
        if (proj is not null) proj.Name = name;
        OnPropertyChanged(nameof(Projects));
        OnPropertyChanged(nameof(RoomHeaderPath));   // 목록 행과 같은 이름을 본문 빵가루에도
    }

    public event Action? ProjectVisualChanged;

    [RelayCommand]
    private async Task ChangeProjectIcon((string Id, string Icon) args)
    {
        await _supabase.ChangeProjectIconAsync(args.Id, args.Icon);
        var proj = Projects.FirstOrDefault(x => x.Id == args.Id);
        if (proj is not null) proj.Icon = args.Icon;
        OnPropertyChanged(nameof(Projects));
        OnPropertyChanged(nameof(RoomHeaderPath));   // 목록 행과 같은 이름을 본문 빵가루에도
        ProjectVisualChanged?.Invoke();
    }

    /// <summary>
    /// 이 PC에 남은 옛 로컬 색을 아직 색이 비어 있는 프로젝트에 한해 서버로
    /// 이관해 다른 기기에서도 보이게 한다 (색이 이미 있는 프로젝트는 서버가 우선).
    /// </summary>
    private async Task MigrateLocalColorsAsync(List<Project> projects)
    {
        var local = LocalColorStore.Load();
        if (local.Count == 0) return;
        // Only projects without a colour take a local one, so colours already on the server win.
        // The local value is set before its write starts.
        await Task.WhenAll(projects
            .Where(p => string.IsNullOrEmpty(p.Color) && local.ContainsKey(p.Id))
            .Select(p =>
            {
                p.Color = local[p.Id];
                return _supabase.ChangeProjectColorAsync(p.Id, p.Color);
            }));
        // If any write fails, WhenAll throws before this line, so the local store is kept for
        // another attempt.
        LocalColorStore.Clear();
    }

    [RelayCommand]
    private async Task ChangeProjectColor((string Id, string Color) args)
    {
        await _supabase.ChangeProjectColorAsync(args.Id, args.Color);
        var proj = Projects.FirstOrDefault(x => x.Id == args.Id);
        if (proj is not null) proj.Color = args.Color;
        OnPropertyChanged(nameof(Projects));
        OnPropertyChanged(nameof(RoomHeaderPath));   // 목록 행과 같은 이름을 본문 빵가루에도
        ProjectVisualChanged?.Invoke();
    }

    #endregion

    #region 그룹 잠금

    /// <summary>
    /// 잠금 해제 요청 (창 쪽에서 주입).
    /// </summary>
    public Func<string?, bool>? RequestUnlock { get; set; }

    /// <summary>
    /// 그룹이 다시 잠겼을 때 알린다.
    /// </summary>
    public event Action<string>? GroupRelocked;

    /// <summary>
    /// A null or empty id finds nothing, so it is treated as having no locked group.
    /// </summary>
    private Project? FindProject(string? id) => string.IsNullOrEmpty(id) ? null : Projects.FirstOrDefault(p => p.Id == id);
    private ProjectGroup? FindGroup(string? id) => id is null ? null : ProjectGroups.FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// 소속 그룹이 잠금이면 그 그룹을, 아니면 null
    /// </summary>
    private ProjectGroup? LockedGroupOfProject(string? projectId)
    {
        var p = FindProject(projectId);
        // The effective group is used, so a project pointing at a deleted group is never treated
        // as locked.
        return p is not null && FindGroup(EffectiveGroupId(p)) is { IsLocked: true } g ? g : null;
    }

    /// <summary>
    /// 잠금이 아니거나, 이 창에서 이미 열린 그룹이면 접근 가능하다.
    /// </summary>
    public bool IsGroupAccessible(ProjectGroup? group) => group is null || !group.IsLocked || _groupLastUsed.ContainsKey(group.Id);
    public bool IsProjectAccessible(string? projectId) => IsGroupAccessible(LockedGroupOfProject(projectId));

    /// <summary>접근 가능하면 그대로, 아니면 잠금 해제를 시도한다</summary>
    public bool EnsureGroupUnlocked(ProjectGroup? group) => IsGroupAccessible(group) || UnlockAllGroups(group);
    public bool EnsureProjectUnlocked(string? projectId) => EnsureGroupUnlocked(LockedGroupOfProject(projectId));
    #endregion
}
