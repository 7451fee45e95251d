/*
 * Keeps the unlock sessions of locked groups and applies create, rename, recolour, pin, delete and
 * reorder actions to projects, folders and rooms. A successful unlock prompt opens a session for
 * each locked group. Each session is a last-used time in _groupLastUsed. Touching a selected room,
 * folder, project or group refreshes only sessions that already exist. A one-second
 * DispatcherTimer ends idle sessions, relocking groups that are still locked and closing their
 * popups and selections. Most CRUD commands await the Supabase call before changing the local
 * collections.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Models;
using ElneRo.Views;
using System.Windows.Media;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
using ElneRo.Services;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    // ── グループ解錠セッション ───────────────────────────────

    /// <summary>ロック中のグループが残っていれば、1 回の認証でそれらをすべて解錠する。
    /// 認証がキャンセルされたら false を返す。</summary>
    public bool EnsureAllProjectsUnlocked()
    {
        // Returns true at once when every group is accessible, so the prompt only appears when at
        // least one group is locked.
        var firstLocked = ProjectGroups.FirstOrDefault(g => !IsGroupAccessible(g));
        return firstLocked is null || UnlockAllGroups(firstLocked);
    }

    /// <summary>
    /// <paramref name="shown"/> の名前で解錠の許可を 1 回もらう。許可されたら、その瞬間にロック
    /// されていた全グループの解錠セッションを同時に開始する。
    /// </summary>
    private bool UnlockAllGroups(ProjectGroup shown)
    {
        // A missing RequestUnlock handler gives null, which counts as a refusal just like false.
        if (RequestUnlock?.Invoke(shown.Name) != true) return false;
        // Only the groups still inaccessible when the prompt returns get a session, so one answer
        // unlocks them all. ToList fixes that set before MarkGroupUsed starts changing session
        // state.
        foreach (var g in ProjectGroups.Where(g => !IsGroupAccessible(g)).ToList())
            MarkGroupUsed(g.Id);
        return true;
    }

    /// <summary>
    /// グループをロック / ロック解除する。ロック解除には解錠が必要。
    /// ロックしたら直ちに再ロックし、解除したら解錠セッションを終える。
    /// </summary>
    public async Task SetGroupLockedAsync(ProjectGroup group, bool locked)
    {
        // Unlocking needs EnsureGroupUnlocked to pass first; locking needs no prompt. The server
        // is updated before any local state changes.
        if (!locked && !EnsureGroupUnlocked(group)) return;
        await _supabase.SetProjectGroupLockedAsync(group.Id, locked);
        // LockedAt holds a round-trip ("o") UTC timestamp while locked and null while unlocked.
        group.LockedAt = locked ? DateTime.UtcNow.ToString("o") : null;
        // Locking ends the session and closes the group's windows at once. Unlocking only drops
        // the session entry, since no relock will be needed.
        if (locked) RelockGroup(group.Id);
        else EndGroupSession(group.Id);
    }

    /// <summary>
    /// Opens or restarts a session, with a full progress value of 1.0. The timer is created lazily
    /// on the first call and shared by all sessions, so later calls only record the time.
    /// </summary>
    private void MarkGroupUsed(string groupId)
    {
        _groupLastUsed[groupId] = DateTime.Now;
        var group = FindGroup(groupId);
        if (group != null) { group.IsSessionOpen = true; group.SessionRemaining = 1.0; }
        if (_groupRelockTimer != null) return;
        _groupRelockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each tick first relocks idle groups, which removes their entries, then recomputes the
        // remaining fraction of every session still open. If GroupUnlockIdle is two minutes, 30
        // seconds idle gives 1 - 0.25 = 0.75, and the clamp keeps the value within 0..1.
        _groupRelockTimer.Tick += (_, _) =>
        {
            var now = DateTime.Now;
            RelockIdleGroups(now);
            foreach (var (groupId, lastUsed) in _groupLastUsed)
            {
                var group = FindGroup(groupId);
                if (group != null)
                    group.SessionRemaining = Math.Clamp(1.0 - (now - lastUsed) / GroupUnlockIdle, 0, 1);
            }
        };
        _groupRelockTimer.Start();
    }

    /// <summary>選択中の部屋・フォルダ・プロジェクト・グループについて、
    /// 解錠セッションの最終操作時刻を更新する。</summary>
    public void TouchProjectActivity()
    {
        // Each overload refreshes only sessions already in _groupLastUsed, so activity alone never
        // opens a session or reopens an expired one.
        TouchProjectActivity(SelectedThreadRoom?.ProjectId);
        TouchProjectActivity(SelectedFolder?.ProjectId);
        TouchProjectActivity(SelectedProject?.Id);
        var groupId = SelectedProjectGroupId;
        if (groupId != null && _groupLastUsed.ContainsKey(groupId))
            _groupLastUsed[groupId] = DateTime.Now;
    }

    /// <summary>そのプロジェクトが属する解錠状態の鍵付きグループの解錠時刻を更新する。</summary>
    public void TouchProjectActivity(string? projectId)
    {
        // A project with no session-holding locked group is ignored, including a null projectId,
        // subject to what LockedGroupOfProject returns.
        var g = LockedGroupOfProject(projectId);
        if (g != null && _groupLastUsed.ContainsKey(g.Id)) _groupLastUsed[g.Id] = DateTime.Now;
    }

    /// <summary>
    /// The comparison is inclusive: a session exactly GroupUnlockIdle old counts as idle. The
    /// result is a copied list, so callers can remove entries from the dictionary while looping
    /// over it.
    /// </summary>
    internal static List<string> IdleSessionIds(
        IReadOnlyDictionary<string, DateTime> lastUsed, DateTime now)
        => lastUsed.Where(kv => now - kv.Value >= GroupUnlockIdle).Select(kv => kv.Key).ToList();

    private void RelockIdleGroups(DateTime now)
    {
        // A group that is still locked gets a full relock. A group that was unlocked in the
        // meantime, or no longer exists, only has its session entry removed.
        foreach (var groupId in IdleSessionIds(_groupLastUsed, now))
            if (FindGroup(groupId)?.IsLocked == true) RelockGroup(groupId);
            else EndGroupSession(groupId);
    }

    /// <summary>
    /// Removes the entry and clears IsSessionOpen but leaves SessionRemaining as it was.
    /// </summary>
    private void EndGroupSession(string id)
    {
        _groupLastUsed.Remove(id);
        var group = FindGroup(id);
        if (group != null) group.IsSessionOpen = false;
    }

    /// <summary>
    /// Ends the session, then closes popups for rooms in the group's projects. It also clears any
    /// selected room, folder or group inside it and raises GroupRelocked with the id.
    /// </summary>
    private void RelockGroup(string id)
    {
        EndGroupSession(id);
        // The group's remembered view is discarded along with the session.
        _groupLastView.Remove(id);

        // このグループの中にあるプロジェクト（= そのプロジェクトのすべての部屋）を探す。
        var projectIds = Projects.Where(p => EffectiveGroupId(p) == id).Select(p => p.Id).ToHashSet();
        // ── 開いているポップアップのうち、このグループに属するものを閉じる ──────────────
        foreach (var (roomId, win) in _popupWindows.ToList())
        {
            // A popup whose room is not in ThreadRooms has no project id and stays open.
            var projectId = ThreadRooms.FirstOrDefault(r => r.Id == roomId)?.ProjectId;
            if (projectId != null && projectIds.Contains(projectId)) win.Close();
        }
        var selPid = SelectedThreadRoom?.ProjectId;
        if (selPid != null && projectIds.Contains(selPid))
            CloseRoom(SelectedThreadRoom!.Id);
        var folderPid = SelectedFolder?.ProjectId;
        if (folderPid != null && projectIds.Contains(folderPid))
            SelectedFolder = null;
        if (SelectedProjectGroupId == id) SelectedProjectGroupId = null;
        GroupRelocked?.Invoke(id);
    }

    // ── Project CRUD ──
    [RelayCommand]
    private async Task DeleteProject(string id)
    {
        // The project, its folders and its rooms are captured before any await, so the same items
        // are deleted on the server and removed locally.
        var p = Projects.FirstOrDefault(x => x.Id == id);
        var projectFolders = Folders.Where(f => f.ProjectId == id).ToList();
        var projectThreads = ThreadRooms.Where(t => t.ProjectId == id).ToList();
        var projectRoomIds = projectThreads.Select(t => t.Id).ToList();

        // Deletes run one at a time: project, then folders, then each room with its local settings
        // cleanup. If a call throws, the later deletes and the local removal do not run.
        await _supabase.DeleteProjectAsync(id);
        foreach (var f in projectFolders) await _supabase.DeleteFolderAsync(f.Id);
        foreach (var t in projectThreads)
        {
            await _supabase.DeleteThreadRoomAsync(t.Id);
            CleanupDeletedRoom(t.Id);
        }

        // Collection changes are marshalled to the UI thread, because the code after an await may
        // resume elsewhere.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (p != null) Projects.Remove(p);
            foreach (var f in projectFolders) Folders.Remove(f);
            foreach (var t in projectThreads) ThreadRooms.Remove(t);
        });

        // Open rooms and the selection are cleared only after the items have left the collections.
        CloseRooms(projectRoomIds);
        if (SelectedProject?.Id == id) { SelectedProject = null; SelectedFolder = null; }
        if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(DeleteProject));
    }

    // ── Folder CRUD ──
    [RelayCommand]
    private async Task AddFolder((string projectId, string name) args)
    {
        // An empty or whitespace name after normalisation makes the command a no-op.
        var trimmed = NormalizeName(args.name);
        if (string.IsNullOrWhiteSpace(trimmed)) return;
        var folder = await _supabase.AddFolderAsync(args.projectId, trimmed);
        // A missing server timestamp is replaced with the current UTC time, so the CreatedAt sort
        // below has a value to order by.
        if (string.IsNullOrEmpty(folder.CreatedAt)) folder.CreatedAt = DateTime.UtcNow.ToString("o");
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The id check stops a duplicate when a folder with the same id is already present.
            if (!Folders.Any(f => f.Id == folder.Id))
            {
                Folders.Add(folder);
                SortCollectionInPlace(Folders, f => f.CreatedAt);
            }
            OnPropertyChanged(nameof(Folders));
        });
    }

    [RelayCommand]
    private async Task RenameFolder((string id, string name) args)
    {
        var name = NormalizeName(args.name);
        if (string.IsNullOrWhiteSpace(name)) return;
        // The server rename comes first. A local folder not found in Folders is skipped, but
        // change notification is still raised.
        await _supabase.RenameFolderAsync(args.id, name);
        var folder = Folders.FirstOrDefault(x => x.Id == args.id);
        if (folder != null) folder.Name = name;
        OnPropertyChanged(nameof(Folders));
        if (folder != SelectedFolder) OnPropertyChanged(nameof(RoomHeaderPath));
    }

    [RelayCommand]
    private async Task ChangeFolderIcon((string id, string icon) args)
    {
        // The server change comes first, and the local folder is updated only if it is present.
        await _supabase.ChangeFolderIconAsync(args.id, args.icon);
        var folder = Folders.FirstOrDefault(x => x.Id == args.id);
        if (folder != null) folder.Icon = args.icon;
        OnPropertyChanged(nameof(Folders));
        OnPropertyChanged(nameof(RoomHeaderPath));
    }

    [RelayCommand]
    private async Task ChangeFolderColor((string id, string color) args)
    {
        await _supabase.ChangeFolderColorAsync(args.id, args.color);
        var folder = Folders.FirstOrDefault(x => x.Id == args.id);
        if (folder != null) folder.Color = args.color;
        OnPropertyChanged(nameof(Folders));
        OnPropertyChanged(nameof(RoomHeaderPath));
    }

    [RelayCommand]
    private async Task DeleteFolder(string id)
    {
        var f = Folders.FirstOrDefault(x => x.Id == id);
        var folderThreads = ThreadRooms.Where(t => t.FolderId == id).ToList();
        await _supabase.DeleteFolderAsync(id);
        foreach (var t in folderThreads)
        {
            await _supabase.DeleteThreadRoomAsync(t.Id);
            CleanupDeletedRoom(t.Id);
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (f != null) Folders.Remove(f);
            foreach (var t in folderThreads) ThreadRooms.Remove(t);
        });

        CloseRooms(folderThreads.Select(t => t.Id));
        if (SelectedFolder?.Id == id) SelectedFolder = null;
        if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(DeleteFolder));
    }

    // ── ThreadRoom CRUD ──
    [RelayCommand]
    private async Task AddThreadRoom((string projectId, string folderId, string title) args)
    {
        // Follows the same steps as AddFolder, then marks global search stale after the room is
        // added.
        var title = NormalizeName(args.title);
        if (string.IsNullOrWhiteSpace(title)) return;
        var room = await _supabase.AddThreadRoomAsync(args.projectId, args.folderId, title);
        if (string.IsNullOrEmpty(room.CreatedAt)) room.CreatedAt = DateTime.UtcNow.ToString("o");
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (!ThreadRooms.Any(t => t.Id == room.Id))
            {
                ThreadRooms.Add(room);
                SortCollectionInPlace(ThreadRooms, t => t.CreatedAt);
            }
            OnPropertyChanged(nameof(ThreadRooms));
            OnPropertyChanged(nameof(FolderThreadRoomCount));
        });
        InvalidateGlobalSearch(false);
    }

    [RelayCommand]
    private async Task RenameThreadRoom((string id, string title) args)
    {
        var title = NormalizeName(args.title);
        if (string.IsNullOrWhiteSpace(title)) return;
        await _supabase.RenameThreadRoomAsync(args.id, title);
        var t = ThreadRooms.FirstOrDefault(x => x.Id == args.id);
        if (t != null) t.Title = title;
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
    }

    [RelayCommand]
    private async Task DeleteThreadRoom(string id)
    {
        var t = ThreadRooms.FirstOrDefault(x => x.Id == id);
        await _supabase.DeleteThreadRoomAsync(id);
        CleanupDeletedRoom(id);

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (t != null) ThreadRooms.Remove(t);
        });

        // The collection expression passes a one-element list to the same CloseRooms used by the
        // bulk deletes.
        CloseRooms([id]);
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
        if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(DeleteThreadRoom));
    }

    /// <summary>
    /// Drops every per-room setting held by SettingsService, so a deleted room leaves no stored
    /// directories or URL behind.
    /// </summary>
    private void CleanupDeletedRoom(string roomId)
    {
        SettingsService.RemoveClaudeCodeRoomDir(roomId);
        SettingsService.RemoveOpenCodeRoomDir(roomId);
        SettingsService.RemoveAiChatRoomDir(roomId);
        SettingsService.RemoveBrowserRoomUrl(roomId);
    }

    [RelayCommand]
    private async Task TogglePin(string id)
    {
        var t = ThreadRooms.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        // The local Pinned value flips only after the server call succeeds.
        bool newVal = !t.Pinned;
        await _supabase.SetThreadRoomPinnedAsync(id, newVal);
        t.Pinned = newVal;
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
    }

    /// <summary>ドラッグ＆ドロップによる並び替え。
    /// ドロップ位置の直前または直後に挿入できるように、現在の表示順の両隣のタイムスタンプの
    /// 中間値を新しい作成日時に使う（表示順は作成日時の昇順）。</summary>
    public async Task ReorderThreadRoomAsync(string sourceId, string targetId, bool insertBefore)
    {
        var src = ThreadRooms.FirstOrDefault(x => x.Id == sourceId);
        var tgt = ThreadRooms.FirstOrDefault(x => x.Id == targetId);
        // Dropping a room on itself, or on an id that is not found, does nothing.
        if (src == null || tgt == null || src.Id == tgt.Id) return;
        // Reordering is only allowed within one folder and one pinned state, because display order
        // is by CreatedAt inside that group.
        if (src.Pinned != tgt.Pinned || src.FolderId != tgt.FolderId) return;

        // The dragged room is left out, so the target's neighbours are the rooms it will actually
        // sit between. Without this, a room dragged onto its own next neighbour would take itself
        // as "prev". Unparsable timestamps sort as the current time.
        var ordered = ThreadRooms
            .Where(t => t.Pinned == src.Pinned && t.FolderId == src.FolderId && t.Id != src.Id)
            .OrderBy(t => ParseUpdatedAtOrDefault(t.CreatedAt, DateTime.UtcNow))
            .ToList();
        int idx = ordered.FindIndex(t => t.Id == tgt.Id);
        if (idx < 0) return;

        // When the target has no neighbour on the chosen side, the new time is 1 ms off the
        // target. For a first target at 10:00:02.000, insertBefore gives 10:00:01.999.
        var tgtTime = ParseUpdatedAtOrDefault(tgt.CreatedAt, DateTime.UtcNow);
        DateTime newTime;
        if (insertBefore)
        {
            // An unparsable previous timestamp falls back to DateTime.MinValue, and an unparsable
            // next one to DateTime.MaxValue.
            var prev = idx - 1 >= 0 ? (DateTime?)ParseUpdatedAtOrDefault(ordered[idx - 1].CreatedAt, DateTime.MinValue) : null;
            newTime = prev.HasValue ? Midpoint(prev.Value, tgtTime) : tgtTime.AddMilliseconds(-1);
        }
        else
        {
            var next = idx + 1 < ordered.Count ? (DateTime?)ParseUpdatedAtOrDefault(ordered[idx + 1].CreatedAt, DateTime.MaxValue) : null;
            newTime = next.HasValue ? Midpoint(tgtTime, next.Value) : tgtTime.AddMilliseconds(1);
        }

        // The change is optimistic: the new time is shown first and reverted if the server call
        // throws. The revert raises only ThreadRooms.
        var oldCreatedAt = src.CreatedAt;
        src.CreatedAt = newTime.ToString("o");
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
        try
        {
            await _supabase.SetThreadRoomCreatedAtAsync(sourceId, newTime);
        }
        catch
        {
            src.CreatedAt = oldCreatedAt;
            OnPropertyChanged(nameof(ThreadRooms));
        }
    }

    /// <summary>複数の部屋を、anchorId の部屋の直前（または直後）にまとめて並び替え。</summary>
    public async Task ReorderThreadRoomsAsync(IList<string> sourceIds, string anchorId, bool insertBefore)
    {
        var anchor = ThreadRooms.FirstOrDefault(x => x.Id == anchorId);
        // An empty id list or a missing anchor ends the call before anything changes.
        if (anchor == null || sourceIds.Count == 0) return;

        // Rooms in another folder or pin state, and the anchor itself, are ignored. Sorting by
        // current time keeps the moved rooms in their existing relative order.
        var srcs = ThreadRooms
            .Where(t => sourceIds.Contains(t.Id) && t.Id != anchorId && t.Pinned == anchor.Pinned && t.FolderId == anchor.FolderId)
            .OrderBy(t => ParseUpdatedAtOrDefault(t.CreatedAt, DateTime.UtcNow))
            .ToList();
        if (srcs.Count == 0) return;

        // With three rooms the offsets are -3, -2, -1 ms before the anchor, or +1, +2, +3 ms after
        // it.
        var baseT = ParseUpdatedAtOrDefault(anchor.CreatedAt, DateTime.UtcNow);
        for (int i = 0; i < srcs.Count; i++)
        {
            // insertBefore: 対象の直前に並ぶように、基準より1,2,3…ms手前
            // それ以外: 対象の直後に並ぶように、基準より1,2,3…ms後
            int delta = insertBefore ? -(srcs.Count - i) : (i + 1);
            var newTime = baseT.AddMilliseconds(delta);
            // Each room is saved on its own, so a failure reverts only that room's time.
            var oldCreatedAt = srcs[i].CreatedAt;
            srcs[i].CreatedAt = newTime.ToString("o");
            try
            {
                await _supabase.SetThreadRoomCreatedAtAsync(srcs[i].Id, newTime);
            }
            catch
            {
                // 1つ失敗したらその部屋だけロールバックし、残りは続ける
                srcs[i].CreatedAt = oldCreatedAt;
            }
        }
        // Notification is raised once, after all saves have been attempted.
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
    }

    /// <summary>
    /// 選択中のメモの ID をまとめて取り出し、選択モードを抜ける。
    /// </summary>
    public List<string> TakeSelectedMemoIdsAndExitSelectionMode()
    {
        // Blank ids are dropped, and the ids are read before selection mode is turned off.
        var ids = MemoMessages.Where(m => m.IsSelected).Select(m => m.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        IsSelectionMode = false;
        return ids;
    }

    /// <summary>
    /// Used for CreatedAt values. Empty or unparsable input returns the caller's fallback.
    /// </summary>
    private static DateTime ParseUpdatedAtOrDefault(string? s, DateTime fallback)
    {
        // Supabase の timestamptz はマイクロ秒精度のため、書式を固定せずカルチャ不変でパースする。
        if (string.IsNullOrEmpty(s)) return fallback;
        // AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal returns
        // the result in UTC, so times from both sources compare on one clock.
        if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt)) return dt;
        return fallback;
    }

    // ── Project reorder ──
    /// <summary>プロジェクトのドラッグ＆ドロップによる並び替え。
    /// ドロップ位置の直前または直後に挿入できるように、現在の表示順の両隣のタイムスタンプの
    /// 中間値を新しい作成日時に使う（表示順は作成日時の昇順）。</summary>
    public Task ReorderProjectAsync(string sourceId, string targetId, bool insertBefore)
        => ReorderProjectListAsync(Projects, sourceId, targetId, insertBefore);

    /// <summary>
    /// Unlike rooms, projects have no folder or pin restriction, so the filter passed below accepts
    /// every item.
    /// </summary>
    private Task ReorderProjectListAsync(ObservableCollection<ElneRo.Models.Project> list, string sourceId, string targetId, bool insertBefore)
    {
        var src = list.FirstOrDefault(x => x.Id == sourceId);
        var tgt = list.FirstOrDefault(x => x.Id == targetId);
        if (src == null || tgt == null || src.Id == tgt.Id) return Task.CompletedTask;
        // The shared helper receives the CreatedAt getter and setter, plus the call that saves a
        // project's new time to the server.
        return this.ReorderByCreatedAtAsync(list, src, tgt, insertBefore,
            _ => true,
            p => p.CreatedAt,
            (p, s) => p.CreatedAt = s,
            (p, t) => _supabase.SetProjectCreatedAtAsync(p.Id, t));
    }
}
