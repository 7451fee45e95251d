/*
 * Reorders folders within a project, moves folders between projects and rooms between folders, and
 * sends text, replies and dropped files. Order is kept in CreatedAt strings. PlanCreatedAtWrites
 * chooses new timestamps, which are set on the rows and shown in the collections before Supabase
 * calls persist them, and the local changes are undone if a call throws. Folders, ThreadRooms and
 * MemoMessages are shared state that these methods change and announce. Sends check the trimmed
 * text, the selected room and the key from _keyStore, then hand off to SendOneMessageAsync or, for
 * several files, to SendMultipleFilesAsync, which tracks optimistic bubbles in _pendingUploads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>
    /// Drops folder sourceId before or after folder targetId in the same project. Order lives in
    /// CreatedAt, so a reorder is a rewrite of those timestamps through the generic helper below,
    /// persisted with SetFolderCreatedAtAsync.
    /// </summary>
    public Task ReorderFolderAsync(string sourceId, string targetId, bool insertBefore)
    {
        var src = Folders.FirstOrDefault(x => x.Id == sourceId);
        var anchor = Folders.FirstOrDefault(x => x.Id == targetId);
        // Unknown ids and a folder dropped on itself do nothing; an already completed task is
        // returned so callers can await either way.
        if (src is null || anchor is null || src.Id == anchor.Id) return Task.CompletedTask;
        // Drops across projects are ignored here; MoveFolderToProjectAsync handles them because
        // they also change ProjectId and the folder's rooms.
        if (src.ProjectId != anchor.ProjectId) return Task.CompletedTask;

        var projectId = src.ProjectId;
        return ReorderByCreatedAtAsync(
            Folders, src, anchor, insertBefore,
            f => f.ProjectId == projectId,
            f => f.CreatedAt,
            (f, s) => f.CreatedAt = s,
            (f, t) => _supabase.SetFolderCreatedAtAsync(f.Id, t));
    }

    // Reorders one logical group by rewriting `createdAt`, applies the change locally first,
    // then persists in batches of 8; on failure the old values and position are restored.
    private async Task ReorderByCreatedAtAsync<T>(
        ObservableCollection<T> col, T src, T anchor, bool insertBefore,
        Func<T, bool> inGroup, Func<T, string?> getCreatedAt, Action<T, string> setCreatedAt,
        Func<T, DateTime, Task> persist) where T : class
    {
        // The group keeps collection order and leaves out src, so indices below are positions
        // among the other rows: collection [A, S, B, C] gives group [A, B, C].
        var group = col.Where(x => !ReferenceEquals(x, src) && inGroup(x)).ToList();
        var anchorIdx = group.FindIndex(x => ReferenceEquals(x, anchor));
        // An anchor that inGroup filtered out leaves everything untouched.
        if (anchorIdx < 0) return;

        // With group [A, B, C] and anchor B, insertBefore gives slot 1, otherwise slot 2.
        var finalIdx = insertBefore ? anchorIdx : anchorIdx + 1;
        var writes = PlanCreatedAtWrites(group, src, finalIdx, getCreatedAt, out var finalOrder);
        if (writes.Count == 0) return;

        // Old values are captured for every row of finalOrder, src included, before any write,
        // because the renormalising plan may touch any of them and the catch block restores them
        // by position.
        var oldCreatedAts = finalOrder.Select(getCreatedAt).ToList();
        var oldIdx = col.IndexOf(src);
        foreach (var (row, createdAt) in writes)
            setCreatedAt(row, createdAt.ToString("o"));
        MoveInto(col, src, group, finalIdx, oldIdx);

        try
        {
            // Chunks run one after another and the writes inside a chunk run concurrently, so at
            // most 8 persist calls are in flight; the first exception ends the loop, and later
            // chunks are never sent.
            foreach (var chunk in writes.Chunk(8))
                await Task.WhenAll(chunk.Select(w => persist(w.row, w.createdAt)));
        }
        catch
        {
            // Every row in finalOrder is restored, including rows whose write already reached the
            // server; a null original becomes an empty string.
            for (int i = 0; i < finalOrder.Count; i++)
                setCreatedAt(finalOrder[i], oldCreatedAts[i] ?? "");
            var currentIdx = col.IndexOf(src);
            // src is moved back only if it is still in the collection and sits elsewhere; the
            // target is clamped to the current collection size.
            if (currentIdx >= 0 && oldIdx >= 0 && currentIdx != oldIdx)
                col.Move(currentIdx, Math.Clamp(oldIdx, 0, col.Count - 1));
        }
    }

    /// Returns the (row, newCreatedAt) writes that place `src` at `finalIndex` within `group`.
    /// Common case: a single write giving the dragged row a value between its new neighbours.
    /// When no such value exists or the group is crowded, the whole group is re-spaced evenly
    /// and only rows whose value changes (plus the dragged row) are returned.
    internal static List<(T row, DateTime createdAt)> PlanCreatedAtWrites<T>(
        List<T> group, T src, int finalIndex, Func<T, string?> getCreatedAt, out List<T> finalOrder)
    {
        // finalOrder is the group with src inserted at the clamped slot; it goes back to the
        // caller so the same rows can be snapshotted and restored.
        finalOrder = new List<T>(group);
        finalOrder.Insert(Math.Clamp(finalIndex, 0, group.Count), src);

        // Neighbours come from group, not finalOrder: group[finalIndex - 1] ends up just before
        // src and group[finalIndex] just after it. UtcNow is the default passed for each parse,
        // and a missing neighbour at either end is null.
        DateTime? lower = finalIndex - 1 < 0
            ? null
            : ParseUpdatedAtOrDefault(getCreatedAt(group[finalIndex - 1]), DateTime.UtcNow);
        DateTime? upper = finalIndex >= group.Count
            ? null
            : ParseUpdatedAtOrDefault(getCreatedAt(group[finalIndex]), DateTime.UtcNow);
        var between = ReorderTimestamp.Between(lower, upper);
        // One write for src is enough only when Between returns a value and the existing group is
        // not crowded.
        if (between.HasValue && !IsCrowded(group, getCreatedAt))
            return [(src, between.Value)];

        // Gap too small to split further (or the group is crowded): rewrite the whole
        // group evenly spaced and in order.
        var spaced = ReorderTimestamp.Renormalized(
            finalOrder.Min(x => ParseUpdatedAtOrDefault(getCreatedAt(x), DateTime.UtcNow)),
            finalOrder.Count);
        var writes = new List<(T row, DateTime createdAt)>();
        // Renormalized starts from the earliest parsed value in finalOrder and gives one value per
        // row. Rows whose parsed value (MinValue when unparseable) already equals spaced[i] are
        // skipped: for finalOrder [A, S, B, C], if A and B already hold spaced[0] and spaced[2],
        // only S and C are written.
        for (int i = 0; i < finalOrder.Count; i++)
        {
            // src is written even when its value already matches, because MoveFolderToProjectAsync
            // looks up the src entry with First.
            if (ReferenceEquals(finalOrder[i], src) ||
                ParseUpdatedAtOrDefault(getCreatedAt(finalOrder[i]), DateTime.MinValue) != spaced[i])
                writes.Add((finalOrder[i], spaced[i]));
        }
        return writes;
    }

    /// <summary>
    /// True when two consecutive group rows, in list order, are less than 20 ticks (2 µs) apart. A
    /// later row holding an earlier time also counts, because its difference is negative. Ticks
    /// 1000 then 1015 differ by 15, so the group is crowded. Fewer than two rows gives false.
    /// </summary>
    private static bool IsCrowded<T>(List<T> group, Func<T, string?> getCreatedAt)
    {
        for (int i = 1; i < group.Count; i++)
        {
            var prev = ParseUpdatedAtOrDefault(getCreatedAt(group[i - 1]), DateTime.UtcNow);
            if (ParseUpdatedAtOrDefault(getCreatedAt(group[i]), DateTime.UtcNow).Ticks - prev.Ticks < 20L)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Moves src within the whole collection to the place finalIndex gives it among its group;
    /// other rows keep their relative order.
    /// </summary>
    private static void MoveInto<T>(ObservableCollection<T> col, T src, List<T> group, int finalIndex, int oldIdx)
    {
        if (oldIdx < 0 || col.Count == 0) return;

        // The target is the collection index of the row src should precede, or just after the
        // group's last row when src goes to the end; an empty group keeps src where it is.
        var targetIdx = finalIndex < group.Count
            ? col.IndexOf(group[finalIndex])
            : group.Count > 0 ? col.IndexOf(group[^1]) + 1 : oldIdx;
        if (targetIdx < 0) return;
        // Move takes src out before inserting, so a target after oldIdx shifts down by one. For
        // [A, S, B, C] with S placed before C, index 3 becomes 2, and Move(1, 2) yields [A, B, S,
        // C].
        if (targetIdx > oldIdx) targetIdx--;
        targetIdx = Math.Clamp(targetIdx, 0, col.Count - 1);
        if (targetIdx != oldIdx) col.Move(oldIdx, targetIdx);
    }

    /// <summary>
    /// Uses Between's value when it has one, otherwise lo plus 10 ticks (1 µs).
    /// </summary>
    private static DateTime Midpoint(DateTime lo, DateTime hi)
    {
        var mid = ReorderTimestamp.Between(lo, hi);
        if (!mid.HasValue) return lo.AddTicks(10L);
        return mid.GetValueOrDefault();
    }

    // A timestamp just after the latest of the given values (and not earlier than now).
    private static DateTime BottomTimestamp(IEnumerable<string> createdAts)
    {
        // Starting from UtcNow keeps the result at least now plus 1 ms, and unparseable values
        // fall to MinValue and never win. A newest value 5 s in the future yields that value plus
        // 1 ms.
        var latest = DateTime.UtcNow;
        foreach (var createdAt in createdAts)
        {
            var parsed = ParseUpdatedAtOrDefault(createdAt, DateTime.MinValue);
            if (parsed > latest) latest = parsed;
        }
        return latest.AddMilliseconds(1d);
    }

    /// <summary>
    /// Moves a folder into another project, before or after anchorFolderId, or at the end when the
    /// anchor is missing or not in that project. The folder's rooms follow it.
    /// </summary>
    public async Task MoveFolderToProjectAsync(string folderId, string targetProjectId, string? anchorFolderId = null, bool insertBefore = true)
    {
        var folder = Folders.FirstOrDefault(f => f.Id == folderId);
        var target = Projects.FirstOrDefault(p => p.Id == targetProjectId);
        if (folder is null || target is null || folder.ProjectId == targetProjectId) return;

        var oldProjectId = folder.ProjectId;
        var oldCreatedAt = folder.CreatedAt;
        var oldIdx = Folders.IndexOf(folder);

        // Rooms are gathered before ProjectId changes, so the same rooms are updated and rolled
        // back.
        var rooms = ThreadRooms.Where(t => t.FolderId == folderId).ToList();
        var group = Folders.Where(f => f.ProjectId == targetProjectId && f.Id != folderId).ToList();
        var anchorIdx = anchorFolderId is null ? -1 : group.FindIndex(f => f.Id == anchorFolderId);
        var finalIdx = anchorIdx < 0 ? group.Count : (insertBefore ? anchorIdx : anchorIdx + 1);
        var writes = PlanCreatedAtWrites(group, folder, finalIdx, f => f.CreatedAt, out var finalOrder);
        // First cannot miss, because each plan from PlanCreatedAtWrites contains the moved folder.
        // Its value travels with the move call, and the other rows become separate timestamp
        // writes.
        var folderCreatedAt = writes.First(w => ReferenceEquals(w.row, folder)).createdAt;
        var extraWrites = writes.Where(w => !ReferenceEquals(w.row, folder)).ToList();
        // Taken before the planned writes are applied, so the rollback restores the earlier
        // values.
        var oldGroupCreatedAts = finalOrder.Select(f => f.CreatedAt).ToList();

        folder.ProjectId = targetProjectId;
        foreach (var (row, createdAt) in writes) row.CreatedAt = createdAt.ToString("o");
        foreach (var r in rooms) r.ProjectId = targetProjectId;

        // The folder is removed first, so insertIdx is computed without it and needs no shift.
        // With an empty group it goes to the end of Folders.
        Folders.Remove(folder);
        var insertIdx = finalIdx < group.Count
            ? Folders.IndexOf(group[finalIdx])
            : group.Count > 0 ? Folders.IndexOf(group[^1]) + 1 : Folders.Count;
        Folders.Insert(Math.Clamp(insertIdx, 0, Folders.Count), folder);
        // When the moved folder is the selected one, the selected project follows it.
        if (SelectedFolder?.Id == folderId) SelectedProject = target;
        // Both properties are announced because ProjectId and CreatedAt were rewritten on existing
        // folder and room rows.
        OnPropertyChanged(nameof(Folders));
        OnPropertyChanged(nameof(ThreadRooms));

        try
        {
            // The move call goes first with the planned timestamp, then the group's other rewrites
            // go in chunks of 8, each chunk awaited before the next.
            await _supabase.MoveFolderToProjectAsync(folderId, targetProjectId, folderCreatedAt);
            foreach (var chunk in extraWrites.Chunk(8))
                await Task.WhenAll(chunk.Select(w =>
                    _supabase.SetFolderCreatedAtAsync(w.row.Id, w.createdAt)));
        }
        catch
        {
            // Any exception from these calls undoes every local change: the folder's project and
            // CreatedAt, the other group rows' timestamps, the rooms' project and the folder's
            // position.
            folder.ProjectId = oldProjectId;
            folder.CreatedAt = oldCreatedAt;
            for (int i = 0; i < finalOrder.Count; i++)
                if (!ReferenceEquals(finalOrder[i], folder)) finalOrder[i].CreatedAt = oldGroupCreatedAts[i];
            foreach (var r in rooms) r.ProjectId = oldProjectId;
            Folders.Remove(folder);
            Folders.Insert(Math.Clamp(oldIdx, 0, Folders.Count), folder);
            OnPropertyChanged(nameof(Folders));
            OnPropertyChanged(nameof(ThreadRooms));
        }
    }

    /// <summary>
    /// Moves a room into another folder and takes that folder's project. CreatedAt becomes a time
    /// just after the folder's newest room, so the room orders after them.
    /// </summary>
    public async Task MoveThreadRoomToFolderAsync(string roomId, string targetFolderId)
    {
        var room = ThreadRooms.FirstOrDefault(t => t.Id == roomId);
        var target = Folders.FirstOrDefault(f => f.Id == targetFolderId);
        if (room is null || target is null || room.FolderId == targetFolderId) return;

        var currentFolderId = room.FolderId;
        var oldProjectId = room.ProjectId;
        var oldCreatedAt = room.CreatedAt;

        // The room itself is excluded, so its own timestamp cannot push the new value later.
        var newCreatedAt = BottomTimestamp(ThreadRooms
            .Where(t => t.FolderId == targetFolderId && t.Id != roomId)
            .Select(t => t.CreatedAt));

        room.FolderId = targetFolderId;
        room.ProjectId = target.ProjectId;
        room.CreatedAt = newCreatedAt.ToString("o");
        OnPropertyChanged(nameof(ThreadRooms));
        // FolderThreadRoomCount is announced too, since per-folder counts depend on FolderId.
        OnPropertyChanged(nameof(FolderThreadRoomCount));
        try
        {
            await _supabase.MoveThreadRoomToFolderAsync(roomId, target.ProjectId, targetFolderId, newCreatedAt);
        }
        catch
        {
            room.FolderId = currentFolderId;
            room.ProjectId = oldProjectId;
            room.CreatedAt = oldCreatedAt;
            OnPropertyChanged(nameof(ThreadRooms));
            OnPropertyChanged(nameof(FolderThreadRoomCount));
        }
    }

    [RelayCommand]
    private async Task SendMemo()
    {
        // Increment returns the new depth, so a value above 1 means a send is already running;
        // this call undoes its increment and returns, dropping a double submit.
        if (Interlocked.Increment(ref _sendingMemoDepth) > 1)
        {
            Interlocked.Decrement(ref _sendingMemoDepth);
            return;
        }
        try
        {
            await SendMemoCore();
        }
        finally
        {
            // The slot is released even when the send throws, so later sends are not blocked.
            Interlocked.Decrement(ref _sendingMemoDepth);
        }
    }

    private async Task SendMemoCore()
    {
        var text = NewMemoText.Trim();
        if (string.IsNullOrEmpty(text)) return;
        if (SelectedThreadRoom is null) return;
        // Without a key nothing is sent, and the composer keeps its text because the text is
        // cleared only after this check.
        var key = _keyStore.GetKey();
        if (key is null) return;
        // Tags are read and the composer is cleared before the await, so the box empties at once
        // and text typed during the send is kept.
        var tagIds = NewMemoTagIds;
        NewMemoText = "";
        NewMemoTagIds = null;
        await SendOneMessageAsync(text, key, SelectedThreadRoom, tagIds: tagIds);
    }

    // Plain-text send into the open thread room from outside the composer.
    // useDraftTags: attaches the composer's draft tags to the new message and clears them.
    public async Task SendPlainMessageAsync(string text, bool useDraftTags = false)
    {
        // Null counts as empty, and text of only whitespace sends nothing.
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        if (SelectedThreadRoom is null) return;
        var key = _keyStore.GetKey();
        if (key is null) return;
        string? tagIds = null;
        // Draft tags are taken and cleared only on request; other callers leave the composer's
        // tags alone.
        if (useDraftTags)
        {
            tagIds = NewMemoTagIds;
            NewMemoTagIds = null;
        }
        await SendOneMessageAsync(text, key, SelectedThreadRoom, null, null, null, tagIds, null, null);
    }

    // Reply: create a child message with parent_id = parentId.
    public async Task AddReplyAsync(string parentId, string text)
    {
        text = (text ?? "").Trim();
        // Both a non-empty text and a parent id are required; the reply goes into the open room.
        if (text.Length == 0 || string.IsNullOrEmpty(parentId)) return;
        if (SelectedThreadRoom is null) return;
        var key = _keyStore.GetKey();
        if (key is null) return;
        await SendOneMessageAsync(text, key, SelectedThreadRoom, null, null, null, null, parentId, null);
    }

    // Without file upload rights only images are accepted.
    public async Task SendDroppedFilesAsync(IList<PendingFileEntry> files)
    {
        if (files is null || files.Count == 0) return;
        // Without CanUploadFiles, non-image entries are dropped silently, and nothing happens if
        // none remain.
        var accepted = CanUploadFiles ? files.ToList() : files.Where(f => f.IsImage).ToList();
        if (accepted.Count == 0) return;
        // The room is read once, so the whole drop goes to it even if the selection changes during
        // the awaits.
        var room = SelectedThreadRoom;
        if (room is null) return;
        var key = _keyStore.GetKey();
        if (key is null) return;

        // The turn is disposed when the method returns, after the sends finish; turn.Previous is
        // passed on as the insertAfter task.
        using var turn = RoomVmHelpers.TakeAttachmentTurn(room.Id);
        // A single file uses the one-message send with an empty caption; several files go to
        // SendMultipleFilesAsync.
        if (accepted.Count == 1)
        {
            await SendOneMessageAsync("", key, room, accepted[0].FilePath, accepted[0].FileName, accepted[0].Mime,
                null, null, turn.Previous);
            return;
        }
        await SendMultipleFilesAsync("", key, room, accepted, turn.Previous);
    }

    private void RemovePendingUpload(string roomId, MemoMessage msg)
    {
        if (_pendingUploads.TryGetValue(roomId, out var pending))
            pending.Remove(msg);
    }

    // Puts the real server-backed message where the temp was in the room's cached page and snapshot.
    private void ResolveTempInRoomCaches(string roomId, MemoMessage temp, MemoMessage real)
    {
        // Swap replaces the temp by reference in a new list, which is stored back rather than
        // edited in place; the snapshot keeps its second item.
        List<MemoMessage> Swap(List<MemoMessage> list) =>
            list.Select(m => ReferenceEquals(m, temp) ? real : m).ToList();

        if (_memoCache.TryGetValue(roomId, out var cached))
            _memoCache[roomId] = Swap(cached);
        if (_pageSnapshots.TryGetValue(roomId, out var snapshot))
            _pageSnapshots[roomId] = (Swap(snapshot.Item1), snapshot.Item2);
    }

    /// <summary>
    /// CreatedAt falls back when the row has none, TagIds falls back to TagId, and Checked starts
    /// false.
    /// </summary>
    private static MemoMessage RealFromRow(MemoMessageRow row, string content, string fallbackCreatedAt) =>
        new MemoMessage
        {
            Id = row.Id,
            ThreadRoomId = row.ThreadRoomId,
            Content = content,
            Checked = false,
            SortOrder = row.SortOrder,
            CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? fallbackCreatedAt : row.CreatedAt,
            TagIds = row.TagIds ?? row.TagId,
            ParentId = row.ParentId,
        };

    // Re-adds still-pending upload bubbles of the room that are not in the list yet.
    private void RestorePendingUploads(string roomId)
    {
        if (!_pendingUploads.TryGetValue(roomId, out var pending) || pending.Count == 0) return;
        foreach (var p in pending)
        {
            // Bubbles marked for deletion are skipped, and the Id match keeps a bubble already in
            // the list from being added twice.
            if (!p.IsDeleteRequested && !MemoMessages.Any(m => m.Id == p.Id))
                MemoMessages.Add(p);
        }
    }

    private async Task SendMultipleFilesAsync(string text, byte[] key, ThreadRoom room, List<PendingFileEntry> files, Task? insertAfter, string? tagIds = null, string? parentId = null)
    {
        // Stat each dropped file against the per-file cap, then check the account cap once.
        long[] fileSizes = new long[files.Count];
        // Sizes are read first. Unless the account is exempt, the first file over 50 MiB
        // (52,428,800 bytes) shows an alert and stops the whole drop before any bubble exists.
        for (int i = 0; i < files.Count; i++)
        {
            fileSizes[i] = new FileInfo(files[i].FilePath).Length;
            if (!_supabase.IsUploadLimitExempt && fileSizes[i] > 50L * 1024 * 1024)
            {
                // Invoke runs synchronously, so the lambda reads the current i.
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("업로드 불가",
                        $"'{files[i].FileName}' 파일이 최대 업로드 용량(50 MB)을 초과합니다.",
                        okText: "확인", iconKind: "IconPaperclip"));
                return;
            }
        }
        long usedBytes = 0;
        try
        {
            // If the usage lookup throws, usage counts as zero and only the dropped files count
            // toward the cap.
            usedBytes = await _supabase.GetMyStorageBytesAsync();
        }
        catch { /* Fall through with zero usage. */ }
        // The cap of 200 MiB (209,715,200 bytes) applies to used plus new bytes: 180 MiB used plus
        // 25 MiB dropped is 205 MiB, so the drop is refused.
        if (!_supabase.IsUploadLimitExempt && usedBytes + fileSizes.Sum() > 200L * 1024 * 1024)
        {
            Application.Current.Dispatcher.Invoke(() =>
                ConfirmDialog.Alert("스토리지 한도 초과",
                    "스토리지 한도(200 MB)를 초과합니다.\n" +
                    $"현재 사용량: {usedBytes / 1024.0 / 1024:F1} MB / 200 MB\n\n" +
                    "스토리지 패널에서 파일을 삭제 후 다시 시도하세요.",
                    okText: "확인", iconKind: "IconDatabase"));
            return;
        }

        // Give every file its own optimistic bubble right away. Only the first file
        // carries the typed text as its caption.
        var baseTime = DateTime.UtcNow;
        var tempMsgs = new List<MemoMessage>(files.Count);
        // CreatedAt is baseTime plus the file index in milliseconds, so bubbles keep drop order:
        // the third file gets baseTime + 2 ms.
        for (int f = 0; f < files.Count; f++)
        {
            var file = files[f];
            var caption = f == 0 ? text : "";
            // The MIME check decides whether a local preview path is set.
            var isImage = file.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
            var temp = new MemoMessage
            {
                Id = Guid.NewGuid().ToString(),
                ThreadRoomId = room.Id,
                Content = AttachmentInfo.Format("", file.FileName, file.Mime, fileSizes[f], caption),
                TagIds = tagIds,
                ParentId = parentId,
                IsUploadPending = true,
                IsUploading = false,
                UploadLocalPath = isImage ? file.FilePath : "",   // preview only for images
                Checked = false,
                CreatedAt = baseTime.AddMilliseconds(f).ToString("o"),
            };
            MemoMessages.Add(temp);
            tempMsgs.Add(temp);
        }
        // The bubbles are also kept per room in _pendingUploads, which RestorePendingUploads reads
        // to re-add them.
        if (!_pendingUploads.ContainsKey(room.Id)) _pendingUploads[room.Id] = [];
        _pendingUploads[room.Id].AddRange(tempMsgs);
        // The display list and room preview refresh once, after all bubbles are in.
        RebuildDisplayList();
        RefreshRoomPreviewFromMemos(room);

        // Serial (not Task.WhenAll): every upload updates the same shared message list.
        // Bubbles deleted while still pending are discarded instead of uploaded.
        for (int i = 0; i < files.Count; i++)
        {
            // Deletion is checked right before each upload, so a bubble removed while earlier
            // files were uploading is discarded instead of sent.
            if (tempMsgs[i].IsDeleteRequested)
            {
                await DiscardDeletedTempAsync(tempMsgs[i], room.Id, "", null);
                continue;
            }
            // Flags switch from pending to uploading only when this file's turn comes; later files
            // stay pending meanwhile.
            tempMsgs[i].IsUploadPending = false;
            tempMsgs[i].IsUploading = true;
            var file = files[i];
            var caption = i == 0 ? text : "";
            // Each upload gets its own temp bubble and the same insertAfter task; only the first
            // carries the caption.
            await UploadFileMessageAsync(caption, key, room, file.FilePath, file.FileName, file.Mime, tempMsgs[i],
                insertAfter, tagIds, parentId);
        }
    }
}
