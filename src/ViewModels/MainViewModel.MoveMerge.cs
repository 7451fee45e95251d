/*
 * Moves, merges and splits memos with an optimistic pattern: it changes MemoMessages and rebuilds
 * the display list first, then calls the Supabase service, and puts the memos back where a server
 * call fails. Affected ids go into _recentlyMovedAwayIds before the server work starts. They come
 * out again on failure, straight after a split, or after a 30-second delay once a move or merge
 * has succeeded. RebuildDisplayList is called after every list change. It turns the loaded
 * messages into date dividers, separators and top-level memos, then writes the list back to
 * _memoCache or _pageSnapshots for the loaded room. Room previews and unchecked counts are
 * recomputed from the local list, or reloaded from the server for rooms that are not open.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ElneRo.Models;
using ElneRo.Services;
using Newtonsoft.Json;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>Move selected memos to another room.</summary>
    public async Task MoveMemosAsync(string targetRoomId, IReadOnlyList<string> memoIds)
    {
        // Without a key nothing can be re-encrypted, so the method returns before touching the
        // list, the caches or the guard set.
        var key = _keyStore.GetKey();
        if (key == null) return;

        // The set removes duplicate ids. An empty request returns here.
        var movingIds = new HashSet<string>(memoIds);
        if (movingIds.Count == 0) return;

        // Target memos
        var movingMemos = MemoMessages.Where(m => movingIds.Contains(m.Id)).ToList();
        // Only memos present in the loaded MemoMessages are moved. Ids that are not loaded are
        // skipped, even if those memos exist on the server.
        if (movingMemos.Count == 0) return;

        // Capture source refresh info before optimistic removal
        var sourceRoom = SelectedThreadRoom;
        // The source room is captured before the first await because SelectedThreadRoom can change
        // while the server calls run. Later steps compare against this id to tell whether the
        // source room is still on screen.
        var sourceRoomId = sourceRoom?.Id;

        // ── 1) Optimistic UI removal ──
        // Mark as recently moved-away up front; failures are released again below.
        foreach (var id in movingIds) _recentlyMovedAwayIds[id] = 1;

        int removed = 0;
        // Walking backwards keeps RemoveAt from shifting the indices of items not yet visited.
        for (int i = MemoMessages.Count - 1; i >= 0; i--)
        {
            if (movingIds.Contains(MemoMessages[i].Id))
            {
                MemoMessages.RemoveAt(i);
                removed++;
            }
        }
        // A pinned memo that leaves the room is unpinned along with it.
        if (PinnedMessage != null && movingIds.Contains(PinnedMessage.Id))
            UnpinMemo();
        RebuildDisplayList();
        if (sourceRoom != null) RefreshRoomPreviewFromMemos(sourceRoom);
        // The source room's cache entry is replaced with the list after removal, so reopening the
        // room from cache does not show the moved memos. The paged room is skipped here.
        if (sourceRoomId != null && _pagedRoomId != sourceRoomId)
            _memoCache[sourceRoomId] = MemoMessages.ToList();

        // ── 2) Per-memo copy→delete migration ──
        var failed = new List<MemoMessage>();      // copy or delete failure → restore
        var successIds = new List<string>();       // copy + delete both succeeded

        // Each memo is migrated on its own: an encrypted copy is inserted into the target room and
        // then the original is deleted. The copy keeps Checked and TagIds but gets sortOrder 0 and
        // no merge key. Because each memo is handled separately, one memo can succeed while
        // another fails.
        foreach (var m in movingMemos)
        {
            // A memo with empty content is not copied; it is only deleted. It still counts as a
            // success.
            if (string.IsNullOrEmpty(m.Content))
            {
                try { await _supabase.DeleteMemoAsync(m.Id); successIds.Add(m.Id); }
                catch { failed.Add(m); }
                continue;
            }

            try
            {
                // The copy is encrypted again from the plain text with the current key.
                var enc = CryptoService.Encrypt(key, m.Content);
                var newRow = await _supabase.AddMemoAsync(
                    targetRoomId, enc, m.Checked, hasAttachment: false, tagIds: m.TagIds);

                // If the original cannot be deleted, the new copy is deleted so the memo is not
                // left in both rooms. The memo is then treated as failed and restored.
                try
                {
                    await _supabase.DeleteMemoAsync(m.Id);
                    successIds.Add(m.Id);
                }
                catch
                {
                    try { await _supabase.DeleteMemoAsync(newRow.Id); } catch { /* rollback failed too; copy remains at target */ }
                    failed.Add(m);
                }
            }
            catch { failed.Add(m); }
        }

        // ── 3) Failure handling ──
        if (failed.Count > 0)
        {
            // Release failures from the "moved away" guard list until they are actually removed
            foreach (var m in failed) _recentlyMovedAwayIds.TryRemove(m.Id, out _);

            // Restoring to the screen only happens while the source room is still selected. Failed
            // memos are appended to the end of the list; display order then comes from
            // OrderForDisplay in BuildDisplayItems.
            if (SelectedThreadRoom?.Id == sourceRoomId)
            {
                // Restore to the UI if the source room is still open
                foreach (var m in failed) MemoMessages.Add(m);
                RebuildDisplayList();
                if (sourceRoom != null) RefreshRoomPreviewFromMemos(sourceRoom);
                if (sourceRoomId != null && _pagedRoomId != sourceRoomId)
                        _memoCache[sourceRoomId] = MemoMessages.ToList();
            }
            else if (sourceRoomId != null && _memoCache.TryGetValue(sourceRoomId, out var cachedSrc))
            {
                // Restore directly to the cache if the user has moved on to another room
                var restored = cachedSrc.ToList();
                // The cached list may already hold a failed memo, so each one is added only if its
                // id is missing.
                foreach (var m in failed)
                    if (!restored.Any(x => x.Id == m.Id)) restored.Add(m);
                _memoCache[sourceRoomId] = restored;
                if (sourceRoom != null)
                {
                    // The preview becomes the last unchecked memo in list order that is not a "--"
                    // separator. When there is none, LastMemoChecked becomes true.
                    var newLast = restored.LastOrDefault(x => !x.Checked && x.Content != "--");
                    ApplyPreview(sourceRoom, newLast?.Content);
                    sourceRoom.LastMemoChecked = newLast == null;
                    // The count skips checked memos and separators. For example, cached [a, "--",
                    // b(checked), c] gives 2.
                    sourceRoom.UncheckedCount = restored.Count(m => !m.Checked && m.Content != "--");
                }
            }
        }

        // ── 4) Refresh the target room's timestamp ──
        await _supabase.TouchThreadRoomAsync(targetRoomId);

        // ── 5) Cache sync & room list refresh ──
        // Reflect successful moves in the cache too (otherwise we get duplicates when going back to
        // the source room from cache).
        if (successIds.Count > 0 && sourceRoomId != null)
        {
            // A second pass removes, by id, any successfully moved memo that reached the list
            // again after the optimistic removal.
            var successSet = new HashSet<string>(successIds);
            if (SelectedThreadRoom?.Id == sourceRoomId)
            {
                int removedFromUi = 0;
                for (int i = MemoMessages.Count - 1; i >= 0; i--)
                {
                    if (successSet.Contains(MemoMessages[i].Id))
                    {
                        MemoMessages.RemoveAt(i);
                        removedFromUi++;
                    }
                }
                RebuildDisplayList();
                if (sourceRoom != null) RefreshRoomPreviewFromMemos(sourceRoom);
            }

            // The cache is pruned whether or not the room is open, and the entry is replaced only
            // when something was actually removed.
            if (_memoCache.TryGetValue(sourceRoomId, out var cachedList))
            {
                var pruned = cachedList.Where(m => !successSet.Contains(m.Id)).ToList();
                if (pruned.Count != cachedList.Count)
                    _memoCache[sourceRoomId] = pruned;
            }
        }
        // The target room's preview is reloaded from the server even when every move failed. The
        // source room's preview is reloaded only when at least one move succeeded. Both reloads
        // run at the same time and are awaited.
        var targetRoom = ThreadRooms.FirstOrDefault(t => t.Id == targetRoomId);
        var bgTasks = new List<Task>();
        if (targetRoom != null) bgTasks.Add(RefreshExternalRoomPreviewAsync(targetRoom));
        if (sourceRoom != null && successIds.Count > 0) bgTasks.Add(RefreshExternalRoomPreviewAsync(sourceRoom));
        if (bgTasks.Count > 0)
            await Task.WhenAll(bgTasks);

        // ── 6) Purge successfully moved memos from the UI ──
        // Reordering or new memos could sneak duplicates in between the optimistic removal and here.
        // Full-match removal keyed by id guarantees there are no remaining traces of the successfully migrated memos.
        if (successIds.Count > 0)
        {
            if (SelectedThreadRoom?.Id == sourceRoomId)
            {
                // A final purge on the UI thread. Dispatcher.Invoke blocks until it finishes, and
                // the list is rebuilt only when this pass removed something.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var successSet = new HashSet<string>(successIds);
                    int removed = 0;
                    for (int i = MemoMessages.Count - 1; i >= 0; i--)
                    {
                        if (successSet.Contains(MemoMessages[i].Id))
                        {
                            MemoMessages.RemoveAt(i);
                            removed++;
                        }
                    }
                    if (removed > 0)
                    {
                        RebuildDisplayList();
                        if (sourceRoom != null) RefreshRoomPreviewFromMemos(sourceRoom);
                    }
                });
            }
        }

        // ── 7) Release the conflict guard later ──
        // Keep the id in _recentlyMovedAwayIds for 30s so any delayed duplicate delivery doesn't resurrect this migrated memo.
        if (successIds.Count > 0)
        {
            // Fire-and-forget: the method returns without waiting, and any error in the delayed
            // cleanup is swallowed. Until the delay ends, the moved ids stay in the guard set.
            _ = Task.Delay(30_000).ContinueWith(_ =>
            {
                try
                {
                    foreach (var id in successIds) _recentlyMovedAwayIds.TryRemove(id, out byte _);
                }
                catch { }
            });
        }
    }

    /// <summary>Whether a message can take part in a merge.</summary>
    public static bool IsMergeableBubble(MemoMessage m) => RoomVmHelpers.IsMergeableBubble(m);

    /// <summary>Append the trimmed, non-empty source contents to the destination,
    /// separated by \n.</summary>
    public static string BuildMergedContent(string? destContent, IEnumerable<string?> sourceContents)
    {
        // The destination is kept as it is, untrimmed, and each source is trimmed and skipped if
        // empty. Example: dest "a" with sources [" b ", null, "c"] gives "a\nb\nc"; dest null with
        // sources ["x"] gives "x".
        var merged = destContent ?? "";
        foreach (var raw in sourceContents)
        {
            var c = (raw ?? "").Trim();
            if (c.Length == 0) continue;
            merged = merged.Length == 0 ? c : merged + "\n" + c;
        }
        return merged;
    }

    /// <summary>Union of attached tag-id lists, preserving first-seen order.</summary>
    public static string? BuildMergedTagIds(string? destTagIds, IEnumerable<string?> sourceTagIds)
    {
        // Example: dest "1, 2" with sources ["2,3", null] gives "1,2,3". With no ids at all the
        // result is null. Each segment is trimmed, so a list whose spacing differs from the
        // original string comes back as a different string.
        var ordered = new List<string>();
        var seen = new HashSet<string>();
        // This local helper shares ordered and seen across all calls. It skips blank input, empty
        // segments and ids already seen.
        void Add(string? csv)
        {
            if (string.IsNullOrWhiteSpace(csv)) return;
            foreach (var id in csv.Split(','))
            {
                var t = id.Trim();
                if (t.Length > 0 && seen.Add(t)) ordered.Add(t);
            }
        }
        Add(destTagIds);
        foreach (var tagIds in sourceTagIds) Add(tagIds);
        return ordered.Count > 0 ? string.Join(",", ordered) : null;
    }

    public static List<string> SelectMergeSourceIds(
        string? destId,
        string? draggedId,
        bool selectionMode,
        IReadOnlyList<MemoMessage> messages)
        => RoomVmHelpers.SelectMergeSourceIds(destId, draggedId, selectionMode, messages);

    /// <summary>
    /// Merge the given source messages into <paramref name="destId"/>: their
    /// contents are appended to the destination (separated by \n) and their
    /// tags are added to the destination's. The destination is re-encrypted
    /// and saved first, and only then are the sources deleted. A failed save
    /// restores everything; failed deletes are restored to the list.
    /// </summary>
    public async Task MergeMemosAsync(string destId, IReadOnlyList<string> sourceIds)
    {
        // Without a key the merged text cannot be saved, so the method returns before any change.
        var key = _keyStore.GetKey();
        if (key == null) return;

        var dest = MemoMessages.FirstOrDefault(m => m.Id == destId);
        if (dest == null) return;

        // Sources are looked up in the loaded list. Unknown ids and the destination itself are
        // dropped.
        var sources = sourceIds
            .Select(id => MemoMessages.FirstOrDefault(m => m.Id == id))
            .Where(m => m != null && m.Id != destId)
            .Cast<MemoMessage>()
            .ToList();
        if (sources.Count == 0) return;

        var originalContent = dest.Content;
        var merged = BuildMergedContent(originalContent, sources.Select(s => s.Content));
        var originalTagIds = dest.TagIds;
        var mergedTagIds = BuildMergedTagIds(originalTagIds, sources.Select(s => s.TagIds));
        bool tagsChanged = mergedTagIds != originalTagIds;
        // When no source adds text (all empty or whitespace) and the tag string is unchanged,
        // there is nothing to save. The method returns before muting any id or touching the list.
        if (merged == originalContent && !tagsChanged) return;

        // Indices are captured before removal and sorted in ascending order, so inserting them
        // back in that order rebuilds the original layout. Example: sources at 2 and 5 in a list
        // of 7 leave 5 items; inserting at 2 and then at 5 puts both back. Math.Min keeps an
        // insert in range if the list has shrunk in the meantime.
        var positions = sources
            .Select(s => (Index: MemoMessages.IndexOf(s), Msg: s))
            .Where(p => p.Index >= 0)
            .OrderBy(p => p.Index)
            .ToList();

        var sourceIdSet = new HashSet<string>(sources.Select(s => s.Id));

        // Muted before the merge settles: realtime events on the sources are self-echoes.
        foreach (var sourceId in sourceIdSet) _recentlyMovedAwayIds[sourceId] = 1;

        // Optimistic UI: destination absorbs the content, sources leave the list.
        dest.Content = merged;
        if (tagsChanged) dest.TagIds = mergedTagIds;
        MarkLocalContentWrite(destId, merged);
        for (int i = MemoMessages.Count - 1; i >= 0; i--)
        {
            if (sourceIdSet.Contains(MemoMessages[i].Id))
                MemoMessages.RemoveAt(i);
        }
        RebuildDisplayList();
        if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);

        // The destination's content is saved first, then its tags if they changed. No source is
        // deleted until both calls have returned.
        try
        {
            await _supabase.UpdateMemoContentAsync(destId, CryptoService.Encrypt(key, merged));
            if (tagsChanged)
                await _supabase.UpdateMemoTagsAsync(destId, mergedTagIds);
            // The search cache is updated only after the server writes succeed, and it stores
            // ciphertext, not plain text.
            MirrorSearchCacheUpsert(dest.Id, dest.ThreadRoomId, CryptoService.Encrypt(key, merged), dest.CreatedAt, dest.IsAttachment, mergedTagIds, dest.Checked);
        }
        catch
        {
            // Nothing was deleted yet, so the sources still exist server-side.
            foreach (var sourceId in sourceIdSet) _recentlyMovedAwayIds.TryRemove(sourceId, out _);
            // Rollback: the destination gets back its old content and tags, and each source
            // returns to its captured index.
            dest.Content = originalContent;
            if (tagsChanged) dest.TagIds = originalTagIds;
            foreach (var p in positions)
                MemoMessages.Insert(Math.Min(p.Index, MemoMessages.Count), p.Msg);
            RebuildDisplayList();
            if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
            return;
        }

        // Sources are deleted one at a time. A failed delete is unmuted and reinserted at its old
        // index, so its text then appears both in the destination and in the restored source.
        var deleteFailed = new List<(int Index, MemoMessage Msg)>();
        foreach (var p in positions)
        {
            try { await _supabase.DeleteMemoAsync(p.Msg.Id); }
            catch { deleteFailed.Add(p); }
        }
        if (deleteFailed.Count > 0)
        {
            foreach (var p in deleteFailed.OrderBy(p => p.Index))
            {
                _recentlyMovedAwayIds.TryRemove(p.Msg.Id, out _);
                MemoMessages.Insert(Math.Min(p.Index, MemoMessages.Count), p.Msg);
            }
            RebuildDisplayList();
            if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        }

        // Only the sources that were actually deleted leave the search cache and stay muted for
        // the delayed 30-second cleanup.
        var deletedIds = positions.Select(p => p.Msg.Id).Where(id => !deleteFailed.Any(d => d.Msg.Id == id)).ToList();
        if (deletedIds.Count > 0) MirrorSearchCacheDelete(deletedIds);

        if (deletedIds.Count > 0)
        {
            // Fire-and-forget, like the cleanup after a move: errors are swallowed and the method
            // does not wait for it.
            _ = Task.Delay(30_000).ContinueWith(_ =>
            {
                try { foreach (var id in deletedIds) _recentlyMovedAwayIds.TryRemove(id, out byte _); }
                catch { }
            });
        }
    }

    public static List<string> SplitIntoLines(string? content) => RoomVmHelpers.SplitIntoLines(content);

    public static bool CanSplitMemo(MemoMessage? m) => RoomVmHelpers.CanSplitMemo(m);

    /// <summary>
    /// Split a memo into one memo per line. The original Id keeps the first
    /// line; every further line becomes a new memo with a created_at just
    /// after the original (10 ticks apart) so the cluster keeps its reading
    /// order. The new memos copy the original's checked flag.
    /// </summary>
    public async Task SplitMemoByLinesAsync(string messageId)
    {
        // The memo must be loaded and pass CanSplitMemo, and a key must exist. Otherwise nothing
        // happens.
        var m = MemoMessages.FirstOrDefault(x => x.Id == messageId);
        if (m == null) return;
        if (!CanSplitMemo(m)) return;

        var key = _keyStore.GetKey();
        if (key == null) return;

        // The selected room is preferred, and the memo's own room id is the fallback. With
        // neither, the split is abandoned.
        var roomId = SelectedThreadRoom?.Id ?? m.ThreadRoomId;
        if (string.IsNullOrEmpty(roomId)) return;

        var lines = SplitIntoLines(m.Content);
        // Content that yields fewer than two lines has nothing to split.
        if (lines.Count < 2) return;

        // IsSplitting stays true for the whole operation. The finally block clears it on every
        // exit, including the early returns inside the try.
        m.IsSplitting = true;

        try
        {
            DateTimeOffset baseUtc;
            // CreatedAt is read as UTC. If it cannot be parsed, the current time becomes the base
            // for the new timestamps.
            if (!DateTimeOffset.TryParse(m.CreatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out baseUtc))
                baseUtc = DateTimeOffset.UtcNow;

            var created = new List<MemoMessage>();
            for (int i = 1; i < lines.Count; i++)
            {
                try
                {
                    var enc = CryptoService.Encrypt(key, lines[i]);
                    var row = await _supabase.AddMemoAsync(roomId, enc, m.Checked, false, 0, null);
                    _recentlyMovedAwayIds[row.Id] = 1;

                    // Stamps 10 ticks (= 1 us) apart keep the original's order.
                    // Follow up with an UPDATE created_at to store an explicit timestamp, and
                    // if the UPDATE fails, fall back to the value read back from the DB.
                    var tsStr = (baseUtc.AddTicks((long)i * 10)).ToString("O", CultureInfo.InvariantCulture);
                    try { await _supabase.UpdateMemoCreatedAtAsync(row.Id, tsStr); }
                    catch
                    {
                        // If the timestamp update fails, the value the insert returned is used. If
                        // that is null, the computed stamp is used.
                        tsStr = row.CreatedAt ?? (baseUtc.AddTicks((long)i * 10)).ToString("O", CultureInfo.InvariantCulture);
                    }

                    MirrorSearchCacheUpsert(row.Id, roomId, CryptoService.Encrypt(key, lines[i]), tsStr, false, null, m.Checked);
                    // The local copy holds plain text and the original's Checked flag, but no
                    // TagIds.
                    created.Add(new MemoMessage
                    {
                        Id = row.Id,
                        ThreadRoomId = roomId,
                        Content = lines[i],
                        Checked = m.Checked,
                        CreatedAt = tsStr,
                        SortOrder = null,
                    });
                }
                catch
                {
                    // A later copy failing midway still leaves the earlier
                    // ones saved — don't report the whole split as failed.
                }
            }
            // If no new memo was created, the original is left exactly as it was.
            if (created.Count == 0) return;

            // Re-save the original memo as the first line.
            try
            {
                // If re-saving the first line fails, the method returns without changing the
                // original's content or adding the new memos to the list.
                await _supabase.UpdateMemoContentAsync(m.Id, CryptoService.Encrypt(key, lines[0]));
            }
            catch
            {
                // Only release the echo guard of the new copies.
                foreach (var nm in created) _recentlyMovedAwayIds.TryRemove(nm.Id, out _);
                return;
            }
            // Local content changes only after the server accepted the shortened text.
            m.Content = lines[0];
            MirrorSearchCacheUpsert(m.Id, m.ThreadRoomId,
                CryptoService.Encrypt(key, lines[0]),
                m.CreatedAt, m.IsAttachment, m.TagIds, m.Checked);

            // Add the new memos to the list unless they are already there.
            foreach (var nm in created)
                if (!MemoMessages.Any(x => x.Id == nm.Id)) MemoMessages.Add(nm);

            // Unlike a move or a merge, a split releases its guard right away instead of after a
            // delay.
            foreach (var nm in created) _recentlyMovedAwayIds.TryRemove(nm.Id, out _);

            RebuildDisplayList();
            if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        }
        finally
        {
            m.IsSplitting = false;
        }
    }
    /// <summary>
    /// Because of Conditional("DEBUG"), calls to this method and the evaluation of their arguments
    /// are removed from non-DEBUG builds. Each call appends one time-stamped line to a log file
    /// under the user's application-data folder. Any I/O error is ignored.
    /// </summary>
    [Conditional("DEBUG")]
    private static void SendDiag(string msg)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "send.log"), $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
        }
        catch { }
    }

    /// <summary>
    /// Used for rooms whose memos are not loaded. It reads the latest unchecked memo from the
    /// server and decrypts it for the preview. The preview fields are cleared when decryption fails
    /// or when there is no such memo. Every error is swallowed, so a failure partway through leaves
    /// only some fields updated.
    /// </summary>
    internal async Task RefreshExternalRoomPreviewAsync(ThreadRoom room)
    {
        var key = _keyStore.GetKey();
        if (key == null) return;
        try
        {
            var memo = await _supabase.LoadLatestUncheckedMemoAsync(room.Id);
            if (memo != null)
            {
                try { ApplyPreview(room, CryptoService.Decrypt(key, memo.Content)); }
                catch { room.Preview = ""; room.PreviewIsCode = false; room.PreviewIsTable = false; room.PreviewLang = ""; }
                room.LastMemoChecked = false;
            }
            else
            {
                room.Preview = ""; room.PreviewIsCode = false; room.PreviewIsTable = false; room.PreviewLang = ""; room.LastMemoChecked = true;
            }
            // Counts are fetched for all rooms and only this room's entry is read. A missing entry
            // leaves uc at 0.
            var counts = await _supabase.LoadUncheckedCountsAsync();
            counts.TryGetValue(room.Id, out var uc);
            room.LastMemoChecked = memo == null;
            room.UncheckedCount = uc;
        }
        catch { }
    }

    /// <summary>
    /// Runs on the UI thread and blocks until done. The new items are applied as a diff to the
    /// bound list. The loaded room's state is then saved: the whole list goes into _memoCache when
    /// the room is not the paged room; otherwise the latest page goes into _pageSnapshots.
    /// </summary>
    private void RebuildDisplayList()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var newItems = BuildDisplayItems();
            ApplyDisplayListDiff(newItems);
            if (_loadedRoomId != null && _pagedRoomId != _loadedRoomId)
                _memoCache[_loadedRoomId] = MemoMessages.ToList();
            else if (_loadedRoomId != null)
                _pageSnapshots[_loadedRoomId] = RoomVmHelpers.TakeLatestPage(MemoMessages, _hasMoreOlder, MemoPageSize);
        });
    }

    /// <summary>
    /// Rebuild the full display list (DateDividerItem / SeparatorItem included) from the current MemoMessages.
    /// </summary>
    private List<object> BuildDisplayItems() => BuildDisplayItems(MemoMessages);

    /// <summary>
    /// Only top-level messages (with no ParentId) are emitted; replies are only counted. Example: A
    /// and B on day 1, C "--" on day 2, and reply R under A give [divider day1, A (ReplyCount 1),
    /// B, divider day2, separator C], if OrderForDisplay yields A, B, C.
    /// </summary>
    internal static List<object> BuildDisplayItems(IEnumerable<MemoMessage> messages)
    {
        var items = new List<object>();
        var seenIds = new HashSet<string>();
        // Comparing by reference catches the same object appearing twice. The id check below
        // catches two separate objects that share an id.
        var emitted = new HashSet<MemoMessage>(ReferenceEqualityComparer.Instance);
        string? lastDateKey = null;

        // The input is enumerated once, so the reply count and the emit pass see the same
        // messages.
        var snapshot = messages.ToList();
        // Reply counts per parent from the currently-loaded window.
        var replyCounts = new Dictionary<string, int>();
        foreach (var x in snapshot)
        {
            var pid = x.ParentId;
            if (string.IsNullOrEmpty(pid)) continue;
            replyCounts[pid] = replyCounts.TryGetValue(pid, out var c) ? c + 1 : 1;
        }
        foreach (var m in RoomVmHelpers.OrderForDisplay(snapshot.Where(m => string.IsNullOrEmpty(m.ParentId))))
        {
            // Skip if the same object was already added in a previous iteration.
            if (!emitted.Add(m)) continue;
            // Skip also if the same Id was added in a previous iteration (guards against two different instances being included in one debounce batch).
            if (!string.IsNullOrEmpty(m.Id) && !seenIds.Add(m.Id)) continue;
            // The reply count is written onto the message object itself. A message with an empty
            // id always gets 0.
            m.ReplyCount = !string.IsNullOrEmpty(m.Id) && replyCounts.TryGetValue(m.Id, out var rc) ? rc : 0;
            var dateKey = m.DateKey;
            // A divider is added whenever the date key differs from the previous emitted item's
            // key, separators included.
            if (dateKey != lastDateKey)
            {
                items.Add(new DateDividerItem(dateKey));
                lastDateKey = dateKey;
            }
            if (m.Content == "--")
                items.Add(new SeparatorItem(m));
            else
                items.Add(m);
        }
        return items;
    }
}
