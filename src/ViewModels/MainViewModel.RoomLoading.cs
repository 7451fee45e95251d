/*
 * Opens memo rooms, pages older memos, and serves the tag search and hover previews. When a room
 * is entered, its cached list or saved first-page snapshot is shown at once and then checked
 * against the server, either by an incremental change set or by a full reload. Work that finishes
 * late is dropped by comparing a captured `_roomEnterSeq` with the current one. `_loadedRoomId`,
 * `_pagedRoomId`, `_hasMoreOlder` and `_isLoadingOlder` decide whether older pages can load. The
 * mirror helpers keep the local search store and `_searchPlainCache` in step with edits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Models;
using ElneRo.Services;
using Application = System.Windows.Application;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    // ─── 전역 태그 검색 ───
    // tagIds에 하나라도 매칭되는 메모를 최근순으로 최대 limit건 반환.
    public List<(string ThreadRoomId, string Id, string Text, string CreatedAt, AttachmentInfo? Attachment)> SearchByTags(
        ICollection<string> tagIds, int limit = 50, bool includeCompleted = false)
    {
        // A null cache means it has not been built yet or `ClearSearchCache` dropped it, so it is
        // rebuilt here.
        if (_searchPlainCache == null) BuildSearchCache();
        var results = new List<(string ThreadRoomId, string Id, string Text, string CreatedAt, AttachmentInfo? Attachment)>();
        // An empty tag set returns an empty list without scanning the cache.
        if (tagIds.Count == 0) return results;
        foreach (var item in _searchPlainCache!)
        {
            var (thread, id, plainText, createdAt, tagIdsRaw, isChecked, attachment) = item;
            if (isChecked && !includeCompleted) continue;
            if (string.IsNullOrEmpty(tagIdsRaw)) continue;
            // Splitting on commas and trimming brackets and quotes reads both plain lists and
            // array-like text, e.g. `["a","b"]` gives `["a"` and `"b"]`, which trim to a and b.
            var memoTags = tagIdsRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => s.Trim(['[', ']', '"', ' ']))
                .Where(s => s.Length > 0);
            if (memoTags.Any(t => tagIds.Contains(t)))
                results.Add((thread, id, plainText.Replace("\n", " ").Trim(), createdAt, attachment));
            // Scanning stops once limit*2 matches are found (100 with the default limit of 50), so
            // only those collected are sorted below.
            if (results.Count >= limit * 2) break;
        }
        // CreatedAt is compared as a string, and a null counts as empty, so it sorts last in
        // descending order.
        return results
            .OrderByDescending(r => r.CreatedAt ?? "")
            .Take(limit)
            .ToList();
    }

    // 퀵노트 첫 페이지(최신 50건)를 스냅샷으로 적재하고,
    // 이미지 첨부를 디스크 캐시로 프리페치한다. 이미 있는 스냅샷은 덮어쓰지 않는다.
    public async Task PrefetchQuickNoteImagesAsync()
    {
        try
        {
            // Both the quick-notes room and the key are needed, because decrypting the rows below
            // uses the key.
            var room = await _supabase.FindQuickNotesRoomAsync();
            var key = _keyStore.GetKey();
            if (room == null || key == null) return;

            var rows = await _supabase.LoadMemoRowsPagedAsync(room.Id, null, MemoPageSize);
            // Tombstoned memos are removed so a snapshot never shows deleted memos.
            var fresh = FilterTombstoned(BuildMemosFromRows(rows, key));
            if (fresh.Count == 0) return;

            // The snapshot is skipped when this room is the one displayed, and TryAdd never
            // replaces an existing snapshot. The flag is true when the page came back full,
            // meaning older memos may exist.
            if (_loadedRoomId != room.Id)
                _pageSnapshots.TryAdd(room.Id, (fresh, rows.Count == MemoPageSize));

            // Takes the last 10 images in list order and reverses them, so the newest is
            // prefetched first; with 14 images, image 14 goes first and image 4 and earlier are
            // skipped.
            var urls = fresh.Select(m => m.Attachment)
                .Where(a => a != null && a.IsImage)
                .Select(a => a!.Url)
                .TakeLast(10)
                .Reverse();
            await Behaviors.CachedImage.PrefetchAsync(urls);
        }
        catch
        {
            /* 백그라운드 프리페치 — 실패해도 무시 */
        }
    }

    // 설정 검색용 — 메모리 캐시/스냅샷에서 해당 방의 최신 페이지(50건)를 복사 반환.
    // 반환 메모는 새 객체로 복제한다. 네트워크 경유 없음.
    internal List<MemoMessage> GetLatestPageCopy(string roomId)
    {
        // Picks the source in this order: the live list if this room is loaded, then the memory
        // cache, then the page snapshot.
        IEnumerable<MemoMessage>? source =
            _loadedRoomId == roomId ? MemoMessages
            : _memoCache.TryGetValue(roomId, out var cached) ? cached
            : _pageSnapshots.TryGetValue(roomId, out var snap) ? snap.Item1
            : null;
        if (source == null) return new List<MemoMessage>();

        // Local-only and tombstoned memos are dropped before the latest page is taken, so the copy
        // holds only memos the server knows.
        var (latest, _) = RoomVmHelpers.TakeLatestPage(
            FilterTombstoned(source.Where(m => !RoomVmHelpers.IsLocalOnly(m)).ToList()), false, MemoPageSize);
        // The copies are new objects, so callers can change them without touching the displayed
        // memos. Attachment is not set on the copies.
        return latest.Select(m => new MemoMessage
        {
            Id = m.Id, ThreadRoomId = m.ThreadRoomId, Content = m.Content,
            Checked = m.Checked, SortOrder = m.SortOrder, CreatedAt = m.CreatedAt,
            TagIds = m.TagIds, ParentId = m.ParentId
        }).ToList();
    }

    // 태그 검색 행 hover 팝업용 — aroundMemoId 주변 메모를 작성 순서로 반환.
    // 매치를 못 찾으면 마지막 count건. 캐시에 매치가 없으면 서버 첫 페이지,
    // 그래도 없으면 검색 캐시로 대체한다.
    public async Task<List<(string Id, string Content, AttachmentInfo? Attachment, string CreatedAt, bool IsChecked)>>
        GetPreviewMemosAsync(string roomId, int count, string? aroundMemoId, CancellationToken ct)
    {
        // The live list, or else the memory cache, is first shaped into (Id, Content, Attachment,
        // CreatedAt, IsChecked) tuples sorted by CreatedAt.
        List<(string Id, string Content, AttachmentInfo? Attachment, string CreatedAt, bool IsChecked)>? ordered = null;
        if (_loadedRoomId == roomId)
            ordered = Shape(MemoMessages.ToList());
        else if (_memoCache.TryGetValue(roomId, out var cached))
            ordered = Shape(cached);

        // A "match" means the list contains aroundMemoId, or, when no id was given, simply that
        // the list is not empty.
        if (!HasMatch(ordered))
        {
            var key = _keyStore.GetKey();
            // Without a key, server rows can't be decrypted, so an empty preview is returned.
            if (key == null) return new();
            try
            {
                // The 150 ms wait lets a quick mouse-out cancel before any request is sent. The
                // cancellation exception is caught below, and the method returns an empty list.
                await Task.Delay(150, ct);                // hover 디바운스
                // Only the newest count rows are fetched, so an older matched memo may not be in
                // this page.
                var rows = await _supabase.LoadMemoRowsPagedAsync(roomId, null, count);
                if (ct.IsCancellationRequested) return new();
                var fresh = Shape(FilterTombstoned(BuildMemosFromRows(rows, key)));
                // The server page replaces the cached list only if it contains the match or the
                // cache gave nothing.
                if (HasMatch(fresh) || ordered == null || ordered.Count <= 0)
                    ordered = fresh;
            }
            catch (OperationCanceledException) { return new(); }
            catch { /* 네트워크 실패 → 폴백 유지 */ }
        }

        if (!HasMatch(ordered))
        {
            // As a last fallback, the search cache is used. Item2, Item3, Item7, Item4 and Item6
            // map to id, plain text, attachment, created time and checked.
            if (_searchPlainCache == null) BuildSearchCache();
            var fromSearch = _searchPlainCache!
                .Where(x => x.Item1 == roomId)
                .Select(x => (x.Item2, x.Item3, x.Item7, x.Item4, x.Item6))
                .ToList();
            // && binds tighter than ||, so fromSearch is used if it has the match, or if nothing
            // else was found and it is not empty.
            if (HasMatch(fromSearch) || (ordered == null || ordered.Count <= 0) && fromSearch.Count > 0)
                ordered = fromSearch;
        }

        if (ordered == null) return new();
        // Memos with neither an attachment nor visible text are dropped, and the list is sorted
        // again by CreatedAt.
        ordered = [.. ordered
            .Where(x => x.Attachment != null || !string.IsNullOrWhiteSpace(x.Content))
            .OrderBy(x => x.CreatedAt ?? "")];
        int matchIdx = aroundMemoId == null ? -1 : ordered.FindIndex(x => x.Id == aroundMemoId);
        if (matchIdx >= 0)
        {
            // The window holds up to count-4 memos before the match and 3 after it. With count 10,
            // a match at index 20 and 30 items: start 14, take min(30,24)-14=10, giving indices
            // 14–23.
            int start = Math.Max(0, matchIdx - (count - 4));
            return ordered.Skip(start)
                          .Take(Math.Min(ordered.Count, matchIdx + 4) - start).ToList();
        }
        // If there is no id or it is not found, the last count memos are returned.
        return ordered.Skip(Math.Max(0, ordered.Count - count)).ToList();

        static List<(string Id, string Content, AttachmentInfo? Attachment, string CreatedAt, bool IsChecked)> Shape(IEnumerable<MemoMessage> memos)
            => [.. memos.Select(m => (m.Id, m.Content, m.Attachment, m.CreatedAt, m.Checked))
                 .OrderBy(x => x.CreatedAt ?? "")];
        bool HasMatch(List<(string Id, string Content, AttachmentInfo? Attachment, string CreatedAt, bool IsChecked)>? list)
            => list != null && (aroundMemoId == null ? list.Count > 0 : list.Exists(x => x.Id == aroundMemoId));
    }

    // 검색 캐시 무효화 — 다음 검색에서 다시 구축
    public void ClearSearchCache() => _searchPlainCache = null;

    // 전역 검색창 목록 갱신 브로드캐스트
    public void InvalidateGlobalSearch(bool invalidateChatCache = false)
    {
        // When asked, the in-memory search cache is dropped first, so the refresh rebuilds it.
        if (invalidateChatCache) ClearSearchCache();
        GlobalSearch?.RefreshCurrentResults();
    }

    // 로컬 검색 캐시 미러링 — 메모리 캐시 변경과 같은 CRUD 지점에서 호출한다.
    private void MirrorSearchCacheUpsert(string id, string threadRoomId, string encryptedContent,
        string createdAt, bool hasAttachment, string? tagIds, bool isChecked = false)
    {
        var uid = _supabase.UserId;
        // Without a local store or a signed-in user id there is nothing to mirror. Store errors
        // are swallowed, so the edit path goes on.
        if (_searchCache == null || string.IsNullOrEmpty(uid)) return;
        try { _searchCache.Upsert([new CachedMemo(id, uid, threadRoomId, encryptedContent, createdAt,
            DateTime.UtcNow.ToString("o"), hasAttachment, tagIds, isChecked)]); } catch { }
    }

    private void MirrorSearchCacheChecked(string id, bool isChecked)
    {
        if (_searchCache != null) { try { _searchCache.SetChecked([id], isChecked); } catch { } }
        // 인메모리 검색 캐시도 새 튜플로 교체해 완료 상태를 맞춘다.
        if (_searchPlainCache != null)
        {
            // Tuple elements can't be changed in place, so the first entry with this id is
            // replaced by a copy with the new checked value.
            for (int i = 0; i < _searchPlainCache.Count; i++)
                if (_searchPlainCache[i].Item2 == id)
                { var e = _searchPlainCache[i]; _searchPlainCache[i] = (e.Item1, e.Item2, e.Item3, e.Item4, e.Item5, isChecked, e.Item7); break; }
        }
    }

    private void MirrorSearchCacheDelete(IEnumerable<string> ids)
    {
        if (_searchCache == null) return;
        // Delete errors are swallowed, as in the other mirror helpers.
        try { _searchCache.Delete(ids); } catch { }
    }

    public async Task SelectThreadRoomAsync(ThreadRoom room)
    {
        // For a locked project, the selection is cleared only if this very room is still the
        // selected one.
        if (!EnsureProjectUnlocked(room.ProjectId))
        {
            if (ReferenceEquals(SelectedThreadRoom, room)) SelectedThreadRoom = null;
            return;
        }
        SelectedThreadRoom = room;
        _loadedRoomId = null;
        _isLoadingOlder = false; // 이전 방 페이지 로딩 래치 리셋 (방 전환은 새 세대)
        // Each entry gets a new sequence number. Results that arrive later for an earlier entry
        // see a different value and are discarded.
        var seq = ++_roomEnterSeq;

        var key = _keyStore.GetKey();
        // Without a key nothing can be decrypted, so the room shows empty.
        if (key == null) { MemoMessages.Clear(); RebuildDisplayList(); return; }

        // 방 캐시가 있으면 즉시 표시 (네트워크 지연 없음)
        if (_memoCache.TryGetValue(room.Id, out var cached))
        {
            MemoMessages.Clear();
            foreach (var m in cached)
            {
                // Memos recently moved to another room are skipped, even if the cached list still
                // holds them.
                if (_recentlyMovedAwayIds.ContainsKey(m.Id)) continue; // 다른 방으로 옮겨진 메모 제외
                m.IsSelected = false;
                m.IsEditing = false;
                MemoMessages.Add(m);
            }
            // 캐시에서 읽은 방 행에 미체크 카운트·완료 상태 보정
            room.UncheckedCount = MemoMessages.Count(m => !m.Checked && m.Content != "--");
            // "--" rows are left out of both the unchecked count and the last-memo state.
            room.LastMemoChecked = MemoMessages.LastOrDefault(m => m.Content != "--")?.Checked ?? false;
            _loadedRoomId = room.Id;
            // A room shown from cache has paging off, because a null `_pagedRoomId` makes
            // `LoadOlderMessagesAsync` return early.
            _pagedRoomId = null;
            _hasMoreOlder = false;
            OnPropertyChanged(nameof(HasMoreOlder));
            RestorePendingUploads(room.Id);
            RebuildDisplayList();
            UpdatePinnedMessage();
        }
        else
        {
            // 캐시 미스 — 스냅샷이 있으면 먼저 표시하고 서버 첫 페이지로 갱신
            MemoMessages.Clear();
            _pagedRoomId = null;
            _hasMoreOlder = false;
            // On a cache miss, the snapshot, if any, is shown first with its has-more flag. The
            // server's first page then refreshes it.
            bool hasSnap = _pageSnapshots.TryGetValue(room.Id, out var snap);
            if (hasSnap)
            {
                foreach (var m in FilterTombstoned(snap.Item1))
                {
                    m.IsSelected = false;
                    m.IsEditing = false;
                    MemoMessages.Add(m);
                }
                _pagedRoomId = room.Id;
                _loadedRoomId = room.Id;
                _hasMoreOlder = snap.Item2;
                // The latch blocks older-page loads until the server refresh ends, so paging never
                // starts from the snapshot's cursor.
                _isLoadingOlder = true; // 갱신 전까지 이전 페이지 로딩 방지
                RestorePendingUploads(room.Id);
            }
            // shownIds decides later whether the server page is merged into the shown list or
            // replaces it.
            var shownIds = MemoMessages.Select(m => m.Id).ToHashSet();
            OnPropertyChanged(nameof(HasMoreOlder));
            RebuildDisplayList();
            if (hasSnap) UpdatePinnedMessage();
            List<MemoMessageRow>? page = null;
            // A failed request leaves page null, so the snapshot stays shown.
            try { page = await _supabase.LoadMemoRowsPagedAsync(room.Id, null, MemoPageSize); }
            catch { /* 연결 실패 → 스냅샷 표시 유지 */ }
            if (page != null)
            {
                var fresh = BuildMemosFromRows(page, key);
                // The shown collection is changed on the UI thread, after checking the entry is
                // still current.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_roomEnterSeq != seq) return; // 방 전환으로 무효
                    if (shownIds.Count > 0)
                    {
                        ReconcileMemos(fresh);
                        RebuildDisplayList();
                    }
                    else
                    {
                        SetMemos(fresh);
                        RestorePendingUploads(room.Id);
                    }
                    _pagedRoomId = room.Id;
                    _loadedRoomId = room.Id;
                    _hasMoreOlder = page.Count == MemoPageSize;
                    _isLoadingOlder = false;
                    OnPropertyChanged(nameof(HasMoreOlder));
                    // The fresh page becomes the room's snapshot. Tombstones are filtered when it
                    // is read back.
                    _pageSnapshots[room.Id] = (fresh, page.Count == MemoPageSize);
                });
            }
            else if (hasSnap && _roomEnterSeq == seq)
            {
                // 갱신 실패 — 로딩 래치 해제
                _isLoadingOlder = false;
                // On a failed refresh, only the latch is released, and the snapshot stays as
                // shown.
                OnPropertyChanged(nameof(HasMoreOlder));
            }

            // Realtime changes are subscribed only if no other room was entered while waiting.
            if (_roomEnterSeq == seq)
                FireAndForget(_supabase.SubscribeMemoChangesAsync(room.Id, HandleRemoteInsert, HandleRemoteUpdate, HandleRemoteDelete), nameof(SelectThreadRoomAsync));
            return;
        }

        // 캐시 표시 후 서버와 재검증
        var cachedIds = MemoMessages.Select(m => m.Id).ToHashSet();
        // Revalidation runs on a pool thread. A null result means both paths failed, and the
        // cached list stays as shown.
        var revalidated = await Task.Run(() => RevalidateCachedRoomAsync(room.Id, key));
        if (revalidated != null)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_roomEnterSeq != seq) return; // 방 전환으로 무효
                // A full reload replaces the cache. Otherwise only the changed rows and removed
                // ids are applied.
                if (revalidated.FullFresh != null)
                {
                    ReconcileMemos(revalidated.FullFresh);
                    RebuildDisplayList();
                    _memoCache[room.Id] = revalidated.FullFresh;
                }
                else
                {
                    SyncRoomDelta(room.Id, revalidated.Merge!.Rows, revalidated.Merge.Removed);
                }
                // The mark is stored after applying, so the next revalidation asks for changes
                // from this point.
                if (revalidated.Mark != null) _cacheMarks[room.Id] = revalidated.Mark;
            });
        }

        // 서버 실시간 변경 수신: 다른 기기 편집 즉시 반영
        if (_roomEnterSeq == seq)
            FireAndForget(_supabase.SubscribeMemoChangesAsync(room.Id, HandleRemoteInsert, HandleRemoteUpdate, HandleRemoteDelete), nameof(SelectThreadRoomAsync));
    }

    // 방 캐시 재검증 결과 — 증분(Merge) 또는 전체 목록(FullFresh)
    private sealed record Revalidation(RoomDelta? Merge, List<MemoMessage>? FullFresh, string? Mark);

    // 방 메모 재검증 — 마크가 있으면 마지막 동기화 이후 변경분만 증분으로,
    // 변경분이 DeltaLimit 이상이거나 실패하면 전체 로드로 폴백
    private async Task<Revalidation?> RevalidateCachedRoomAsync(string roomId, byte[] key)
    {
        // The current mark is read before the queries. Changes that land while they run fall after
        // the stored mark and are fetched next time.
        string? mark = null;
        try { mark = await _supabase.GetMemoChangeMarkAsync(); } catch { /* 마크 불가 → 폴백 */ }
        if (mark != null && _cacheMarks.TryGetValue(roomId, out var since))
        {
            // The start time is moved back by MarkOverlap so rows near the old mark are read
            // again. A null result skips to the full load.
            var sinceLoaded = SupabaseService.ShiftServerTime(since, -MarkOverlap);
            if (sinceLoaded != null)
            try
            {
                // Changed rows, rows moved to other rooms, and tombstones are queried in parallel
                // from the same start time.
                var rowsTask = _supabase.LoadRoomRowsChangedSinceAsync(roomId, sinceLoaded, DeltaLimit);
                var movedTask = _supabase.LoadOtherRoomIdsChangedSinceAsync(roomId, sinceLoaded, DeltaLimit);
                var tombTask = _supabase.LoadTombstonesSinceAsync(sinceLoaded, DeltaLimit);
                await Task.WhenAll(rowsTask, movedTask, tombTask);
                var rows = rowsTask.Result;
                // If any result reaches DeltaLimit, it may be cut off, so the code falls through
                // to a full reload.
                if (rows.Count < DeltaLimit && movedTask.Result.Count < DeltaLimit &&
                    tombTask.Result.Count < DeltaLimit)
                {
                    // 다른 방으로 옮겨진 메모와 삭제된 메모의 ID
                    var unchanged = RoomVmHelpers.DeltaRemovedIds(
                        rows.Select(r => (r.Id, r.UpdatedAt ?? "", r.Content)),
                        movedTask.Result.Select(r => r.Id),
                        tombTask.Result.Select(t => (t.Id, t.DeletedAt ?? "")));
                    // The delta carries the decrypted changed rows plus the ids to remove from the
                    // room.
                    return new Revalidation(
                        new RoomDelta(FilterTombstoned(BuildMemosFromRows(rows, key)), unchanged),
                        null, mark);
                }
            }
            catch { /* 증분 실패 → 폴백 */ }
        }
        try
        {
            // The full reload returns the mark as well, which may be null, so a later entry can
            // try the incremental path.
            var rows = await _supabase.LoadMemoRowsAsync(roomId);
            return new Revalidation(null, FilterTombstoned(BuildMemosFromRows(rows, key)), mark);
        }
        catch { return null; }
    }

    // 서버 행을 SortOrder, CreatedAt 순으로 정렬·복호화해 메모 목록으로 변환. 구분선('--') 행은 제외.
    internal static List<MemoMessage> BuildMemosFromRows(IEnumerable<MemoMessageRow> rows, byte[] key)
        => rows
            .OrderBy(r => r.SortOrder ?? long.MaxValue)
            .ThenBy(r => r.CreatedAt)
            .Where(r => r.Content != "--")
            .Select(r =>
            {
                string text;
                // A row that fails to decrypt gets placeholder text, so one bad row does not stop
                // the whole list. Rows with no SortOrder sort last.
                try { text = CryptoService.Decrypt(key, r.Content); }
                catch { text = "[복호화 오류]"; }
                // TagIds falls back to the single TagId field when the list field is null.
                return new MemoMessage
                {
                    Id = r.Id,
                    ThreadRoomId = r.ThreadRoomId,
                    Content = text,
                    Checked = r.Checked,
                    SortOrder = r.SortOrder,
                    CreatedAt = r.CreatedAt ?? "",
                    TagIds = r.TagIds ?? r.TagId,
                    ParentId = r.ParentId
                };
            })
            .ToList();

    // 서버 목록을 현재 표시 목록에 반영 — 다른 방으로 옮겨진 메모는 제외
    private void ReconcileMemos(List<MemoMessage> fresh) => RoomVmHelpers.ReconcileInto(MemoMessages, fresh, id => _recentlyMovedAwayIds.ContainsKey(id));

    // 표시 목록을 서버 첫 페이지로 교체
    private void SetMemos(List<MemoMessage> fresh)
    {
        MemoMessages.Clear();
        foreach (var m in FilterTombstoned(fresh)) MemoMessages.Add(m);
        RebuildDisplayList();
        UpdatePinnedMessage();
    }

    // 증분 동기화 — 바뀐 행은 새 값으로, 지워지거나 옮겨진 행은 빼서 표시 목록과 방 캐시에 반영
    private void SyncRoomDelta(string roomId, List<MemoMessage> rows, HashSet<string> removed)
    {
        var merged = RoomVmHelpers.OrderForDisplay(RoomVmHelpers.ApplyDelta(MemoMessages, rows, removed)).ToList();
        ReconcileMemos(merged);
        _memoCache[roomId] = [.. MemoMessages];
        RebuildDisplayList();
    }

    // 이전 페이지를 표시 목록에 합친다 — 이미 있는 메모는 그대로 둔다
    private void MergeNewMemos(List<MemoMessage> older)
    {
        OnBeforePrependOlder?.Invoke();
        foreach (var m in FilterTombstoned(older))
            if (!MemoMessages.Any(x => x.Id == m.Id)) MemoMessages.Add(m);
        OnAfterPrependOlder?.Invoke();
    }

    // 이전(더 오래된) 메모를 현재 로드된 것보다 50개씩 추가 로드 (기존 항목은 보존)
    public async Task LoadOlderMessagesAsync()
    {
        // Only one older-page load runs at a time, and only while the server said more may exist.
        if (!_hasMoreOlder || _isLoadingOlder) return;
        // Paging runs only for the room that was paged and is still selected.
        if (_pagedRoomId == null || SelectedThreadRoom?.Id != _pagedRoomId) return;
        var key = _keyStore.GetKey();
        if (key == null) return;
        var roomId = _pagedRoomId;
        // The entry number is captured so the result is discarded if the room is left during the
        // request.
        var seq = _roomEnterSeq;
        // 로컬 전용이 아닌 가장 오래된 메모의 CreatedAt 을 커서로 사용
        var oldestCreatedAt = MemoMessages.Where(m => !string.IsNullOrEmpty(m.CreatedAt) && !RoomVmHelpers.IsLocalOnly(m)).Select(m => m.CreatedAt).OrderBy(t => t).FirstOrDefault();
        // With no server-backed memo there is no cursor, so paging turns off.
        if (oldestCreatedAt == null) { _hasMoreOlder = false; OnPropertyChanged(nameof(HasMoreOlder)); return; }
        _isLoadingOlder = true;
        OnPropertyChanged(nameof(HasMoreOlder));
        List<MemoMessageRow> page;
        // On failure, the latch is released only if the same entry is still current. A later entry
        // has already reset it.
        try { page = await _supabase.LoadMemoRowsPagedAsync(roomId, oldestCreatedAt, MemoPageSize); }
        catch { if (_roomEnterSeq == seq) { _isLoadingOlder = false; OnPropertyChanged(nameof(HasMoreOlder)); } return; }
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_roomEnterSeq != seq) return; // 방 전환으로 무효
            if (page.Count > 0)
            {
                // New rows are merged into the shown list, and the whole list becomes the room's
                // cache, so the next entry opens from cache with paging off.
                MergeNewMemos(BuildMemosFromRows(page, key));
                _memoCache[roomId] = [.. MemoMessages];
            }
            // A full page of 50 means older memos may still exist. A short page ends paging.
            _hasMoreOlder = page.Count == MemoPageSize;
            _isLoadingOlder = false;
            OnPropertyChanged(nameof(HasMoreOlder));
            // The display is rebuilt only if this room is still selected.
            if (SelectedThreadRoom?.Id != roomId) return;
            RebuildDisplayList();
        });
    }
}
