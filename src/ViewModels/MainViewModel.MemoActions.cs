/*
 * Applies the user's note changes in the loaded room: file uploads, text edits, tag changes, check
 * toggles and deletions. Most changes update the in-memory MemoMessages first and then write to
 * Supabase. Tag and check failures, and bulk delete failures, put the local state back. Uploads
 * turn a temporary placeholder into a server row only after earlier inserts finish. Deletions set
 * IsDeleteRequested or _recentlyMovedAwayIds so late loads don't bring rows back, and they remove
 * the stored attachment object without waiting. Most changes end by recomputing the room's preview
 * line and unchecked count from MemoMessages, while check toggles share the _checkDebounce timers.
 */
using CommunityToolkit.Mvvm.Input;
using ElneRo.Behaviors;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ElneRo.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Uploads the file first, then encrypts the attachment JSON and inserts it as a row after
        /// insertAfter completes, so a file sent after earlier messages keeps its place. Every
        /// failure path removes tempMsg from the pending uploads, the visible list and the room
        /// caches, then recomputes the preview, so no placeholder is left spinning.
        /// </summary>
        private async Task UploadFileMessageAsync(
            string text, byte[] key, ThreadRoom room, string filePath, string fileName,
            string fileMime, MemoMessage tempMsg, Task insertAfter, string? tagIds = null, string? parentId = null)
        {
            string r2Url;
            long fileSize;
            try
            {
                (r2Url, fileSize) = await R2UploadService.UploadAsync(filePath, room.Id, fileMime);
            }
            catch (StorageQuotaExceededException)
            {
                // Shows the storage-quota alert on the UI thread. Unlike the generic failure
                // below, it has no exception text to show.
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("스토리지 한도 초과",
                        "스토리지 한도(200 MB)를 초과했습니다.\n스토리지 패널에서 파일을 삭제 후 다시 시도하세요.",
                        "확인", "IconDatabase"));
                RemovePendingUpload(room.Id, tempMsg);
                MemoMessages.Remove(tempMsg);
                RebuildDisplayList();
                ResolveTempInRoomCaches(room.Id, tempMsg, null);
                RefreshRoomPreviewFromMemos(room);
                return;
            }
            catch (Exception ex)
            {
                // Any other upload failure shows the file name and the exception message.
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("업로드 오류",
                        $"'{fileName}' 파일 업로드에 실패했습니다.\n{ex.Message}",
                        "확인", "IconPaperclip"));
                RemovePendingUpload(room.Id, tempMsg);
                MemoMessages.Remove(tempMsg);
                RebuildDisplayList();
                ResolveTempInRoomCaches(room.Id, tempMsg, null);
                RefreshRoomPreviewFromMemos(room);
                return;
            }

            // 패널 확정 content 로 temp 갱신 (아직 서버 저장/리스트 반영 전).
            var content = AttachmentInfo.Format(r2Url, fileName, fileMime, fileSize, text);
            // The placeholder gets its final content now, so a delete during the wait below still
            // knows which stored object to remove.
            tempMsg.Content = content;
            tempMsg.IsUploading = false;

            var encrypted = CryptoService.Encrypt(key, content);
            tempMsg.IsSending = true;                       // 스피너 유지 (temp가 계속 보임)

            // 선행 드레인 완료까지 대기 — 중간 완료 메시지를 건너뛰고 끝까지 하나의 temp로 남는다.
            await insertAfter;
            // A delete requested while waiting means no row exists yet, so a null row id is passed
            // and only local state and the uploaded object are cleaned up.
            if (tempMsg.IsDeleteRequested) { await DiscardDeletedTempAsync(tempMsg, room.Id, content, null); return; }

            MemoMessageRow row;
            // A failed insert drops the placeholder everywhere it is shown, deletes the uploaded
            // object and says so. A failed room touch after it is ignored, since the row is stored.
            try { row = await _supabase.AddMemoAsync(room.Id, encrypted, false, true, fileSize, tagIds, parentId); }
            catch (Exception ex)
            {
                tempMsg.IsSending = false; RemovePendingUpload(room.Id, tempMsg); MemoMessages.Remove(tempMsg); RebuildDisplayList(); ResolveTempInRoomCaches(room.Id, tempMsg, null); RefreshRoomPreviewFromMemos(room);
                DeleteR2IfAttachment(content);
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("업로드 오류", $"'{fileName}' 파일 업로드에 실패했습니다.\n{ex.Message}", "확인", "IconPaperclip"));
                return;
            }
            await _supabase.TouchThreadRoomAsync(room.Id);
            tempMsg.IsSending = false;
            RemovePendingUpload(room.Id, tempMsg);

            // This second check catches a delete requested during the insert; the row now exists,
            // so its id is passed and the server row is deleted too.
            if (tempMsg.IsDeleteRequested) { await DiscardDeletedTempAsync(tempMsg, room.Id, content, row.Id); return; }

            // If the user switched rooms, MemoMessages holds another room's notes, so only the
            // room caches get the real message, with the placeholder's CreatedAt as fallback.
            if (SelectedThreadRoom?.Id != room.Id) { ResolveTempInRoomCaches(room.Id, tempMsg, RealFromRow(row, content, tempMsg.CreatedAt)); return; }

            using (RoomVmHelpers.KeepScroll())
            {
                var idx = MemoMessages.IndexOf(tempMsg);
                if (idx >= 0)
                {
                    // A fetch or live update may already have added this row id; in that case the
                    // placeholder is dropped instead of creating a second copy. Otherwise it is
                    // replaced at the same index so its position holds, with CreatedAt falling
                    // back to the placeholder's when the server returns none.
                    var dup = MemoMessages.FirstOrDefault(m => m.Id == row.Id);
                    if (dup != null && !ReferenceEquals(dup, tempMsg)) { MemoMessages.RemoveAt(idx); }
                    else MemoMessages[idx] = new MemoMessage { Id = row.Id, ThreadRoomId = row.ThreadRoomId,
                        Content = content, Checked = false, SortOrder = row.SortOrder,
                        CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? tempMsg.CreatedAt : row.CreatedAt,
                        TagIds = row.TagIds ?? row.TagId, ParentId = row.ParentId };
                    RebuildDisplayList();
                }
                else if (!MemoMessages.Any(m => m.Id == row.Id))
                {
                    // The placeholder is gone from the list, for example after a reload, so the
                    // row is appended only if it is not already there.
                    MemoMessages.Add(new MemoMessage { Id = row.Id, ThreadRoomId = row.ThreadRoomId,
                        Content = content, Checked = false, SortOrder = row.SortOrder,
                        CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? tempMsg.CreatedAt : row.CreatedAt,
                        TagIds = row.TagIds ?? row.TagId, ParentId = row.ParentId });
                    RebuildDisplayList();
                }
            }
        }

        [RelayCommand]
        private async Task EditMemo((string id, string content) args)
        {
            // Without a key nothing is encrypted or sent.
            var key = _keyStore.GetKey();
            if (key is null) return;

            // Only trailing whitespace is removed; for example "hello\n\n" is stored as "hello".
            var content = args.content.TrimEnd('\r', '\n', ' ', '\t');
            MarkLocalContentWrite(args.id, content);
            var existing = MemoMessages.FirstOrDefault(x => x.Id == args.id);
            var oldContent = existing?.Content;
            var oldAttachment = AttachmentInfo.TryParse(oldContent);
            var newAttachment = AttachmentInfo.TryParse(content);
            // Counts as removed when the old content held an attachment and the new one holds none
            // or points to a different URL. Replacing a file with another one is therefore a
            // removal of the old file.
            bool attachmentRemoved = oldAttachment is not null
                                     && (newAttachment is null || newAttachment.Url != oldAttachment.Url);
            var encrypted = CryptoService.Encrypt(key, content);

            // The server is told about the removal in the same call. Local content changes only
            // after this succeeds; if it throws, the old text stays shown.
            await _supabase.UpdateMemoContentAsync(args.id, encrypted, attachmentRemoved);
            if (attachmentRemoved) DeleteR2IfAttachment(oldContent);

            if (existing is not null)
                existing.Content = content;

            // Raises the change for the whole collection, not for one item.
            OnPropertyChanged(nameof(MemoMessages));
        }

        /// <summary>
        /// The message may not be in the loaded list, for example when tagging from search; then
        /// only the server is updated.
        /// </summary>
        public Task UpdateMemoTagsAsync(string id, string? tagIds)
            => UpdateMemoTagsForMessageAsync(id, tagIds, MemoMessages.FirstOrDefault(x => x.Id == id));

        internal async Task UpdateMemoTagsForMessageAsync(string id, string? tagIds, MemoMessage? localMessage)
        {
            var normalizedTagIds = NormalizeMemoTagIds(tagIds);
            var previousTagIds = localMessage?.TagIds;
            // Compares after normalizing, so "a, b" and "a,b" count as unchanged and skip the
            // server call.
            if (localMessage is not null && previousTagIds == normalizedTagIds)
            {
                return;
            }

            if (localMessage is not null)
                localMessage.TagIds = normalizedTagIds;

            try
            {
                // The local tags are already set before this call, so the UI shows the change at
                // once; the catch below restores them.
                await _supabase.UpdateMemoTagsAsync(id, normalizedTagIds);

                var key = _keyStore.GetKey();
                if (key is not null && localMessage is not null)
                {
                    // Search/explorer rows are decrypted from SQLite; update the cached side as well.
                    MirrorSearchCacheUpsert(localMessage.Id, localMessage.ThreadRoomId,
                        CryptoService.Encrypt(key, localMessage.Content), localMessage.CreatedAt,
                        localMessage.IsAttachment, normalizedTagIds, localMessage.Checked);
                }
            }
            catch
            {
                // Restores the previous tags and rethrows so the caller still sees the failure.
                if (localMessage is not null)
                    localMessage.TagIds = previousTagIds;
                throw;
            }
        }

        private static string? NormalizeMemoTagIds(string? tagIds)
        {
            if (string.IsNullOrWhiteSpace(tagIds))
                return null;

            // Accepts comma lists and JSON-like arrays: '["a", "b",a]' splits into '["a"', '"b"',
            // 'a]', strips to a, b, a and de-duplicates to "a,b". Blank input, or input with no
            // ids left, gives null.
            var ids = tagIds.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(id => id.Trim().Trim('[', ']', '"'))
                .Where(id => id.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return ids.Count == 0 ? null : string.Join(",", ids);
        }

        [RelayCommand]
        private async Task ToggleCheck(string id)
        {
            var m = MemoMessages.FirstOrDefault(x => x.Id == id);
            if (m is null) return;

            // 연타: 대기 중인 토글을 취소하고 현재 값을 그대로 이어쓴다(최종 1회 정산).
            if (_checkDebounce.TryGetValue(id, out var prev)) { prev.Cancel(); prev.Dispose(); }
            else
            {
                // Only the first tap of a burst flips the value and updates the cache mirror and
                // preview immediately.
                m.Checked = !m.Checked;
                MarkLocalCheckedWrite(id, m.Checked);
                MirrorSearchCacheChecked(id, m.Checked);
                if (SelectedThreadRoom is not null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
            }
            var cts = new CancellationTokenSource();
            _checkDebounce[id] = cts;
            try
            {
                await Task.Delay(500, cts.Token);
                // The entry is removed before writing, so a tap during the server call starts a
                // new cycle with a fresh flip.
                _checkDebounce.Remove(id);
                await WriteCheckedAsync(id, m);
            }
            catch (OperationCanceledException) { }
            finally { cts.Dispose(); }
        }

        private async Task WriteCheckedAsync(string id, MemoMessage m)
        {
            // The memo may have been deleted during the debounce wait; then nothing is written.
            if (!MemoMessages.Any(x => x.Id == id)) return;      // 이미 삭제된 메모
            var finalValue = m.Checked;
            MarkLocalCheckedWrite(id, finalValue);
            try
            {
                await _supabase.SetMemoCheckedAsync(id, finalValue);
                ConnectivityService.Instance.ReportSuccess();
            }
            catch (Exception ex)
            {
                ConnectivityService.Instance.ReportFailure(ex);
                // The pending entry is cleared only if it still holds this value; a newer write
                // may have replaced it.
                if (_pendingCheckedWrites.TryGetValue(id, out var pendingValue)
                    && pendingValue == finalValue)
                {
                    _pendingCheckedWrites.TryRemove(id, out _);
                }
                if (!MemoMessages.Any(x => x.Id == id)) return;   // 실패 대기 중 삭제됨
                if (m.Checked != finalValue) return;              // 실패 대기 중 다시 탭됨
                // The revert is skipped when the memo was deleted or tapped again while the call
                // was failing, so a newer user choice is never overwritten.
                m.Checked = !finalValue;                          // 서버 불일치 항목만 원복
                MirrorSearchCacheChecked(id, m.Checked);          // 표시는 서버 진실로 수렴 — 캐시 미러도 맞춘다
                if (SelectedThreadRoom is not null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
            }
        }

        /// <summary>복수 선택 체크/언체크 — 항목별 debounce를 취소하고 전부 같은 값으로 맞춘 뒤 병렬 쓰기.</summary>
        public async Task BulkSetCheckedAsync(List<MemoMessage> msgs, bool value)
        {
            var toWrite = new List<MemoMessage>();
            foreach (var m in msgs)
            {
                var tapWaiting = false;
                if (_checkDebounce.TryGetValue(m.Id, out var debounce))
                {
                    debounce.Cancel();
                    debounce.Dispose();
                    tapWaiting = true;
                }
                // Removed even when no timer existed, so no stale entry survives.
                _checkDebounce.Remove(m.Id);
                // Only memos whose value changes here or whose tap was still waiting are written
                // below, so a failed write never reverts a memo the server already holds.
                if (tapWaiting || m.Checked != value) toWrite.Add(m);
                if (m.Checked != value)
                {
                    m.Checked = value;
                    MarkLocalCheckedWrite(m.Id, value);
                    MirrorSearchCacheChecked(m.Id, value);
                }
            }

            if (SelectedThreadRoom is not null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);

            // Writes run in parallel, and each failed write reverts only its own memo.
            await Task.WhenAll(toWrite.Select(m => WriteCheckedAsync(m.Id, m)));
        }

        // 서버에 아직 반영 안 된 체크 토글(debounce 대기 중)이 있으면 취소하고
        // 현재 값을 즉시 기록한다.
        public async Task FlushPendingChecksAsync()
        {
            // Canceling makes each waiting ToggleCheck end quietly without writing, so this method
            // writes the current values itself. The ids are copied before Clear, and writes run
            // one after another with failures ignored.
            foreach (var (_, cts) in _checkDebounce) { try { cts.Cancel(); } catch { } try { cts.Dispose(); } catch { } }
            var ids = _checkDebounce.Keys.ToList();
            _checkDebounce.Clear();
            foreach (var id in ids)
            {
                var m = MemoMessages.FirstOrDefault(x => x.Id == id);
                if (m != null) { try { await _supabase.SetMemoCheckedAsync(id, m.Checked); } catch { } }
            }
        }

        // content 가 파일 첨부(JSON)면 R2 객체를 지운다(best-effort, fire-and-forget).
        internal static void DeleteR2IfAttachment(string? content)
        {
            var info = AttachmentInfo.TryParse(content);
            if (info is null) return;
            // The continuation reads IsFaulted so a failed delete does not become an unobserved
            // task exception; nothing waits for it.
            _ = R2UploadService.DeleteAsync(info.Url).ContinueWith(
                t => _ = t.IsFaulted,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Cleans up a placeholder the user deleted during upload. With a row id, the row is
        /// deleted on the server first; if that fails, the method stops without deleting the file.
        /// </summary>
        internal async Task DiscardDeletedTempAsync(MemoMessage temp, string roomId, string content, string? rowId)
        {
            RemovePendingUpload(roomId, temp);
            ResolveTempInRoomCaches(roomId, temp, null);
            if (rowId != null)
            {
                // 삭제 중 도착한 fetch가 지운 row를 다시 살리지 않도록 삭제 전에 먼저 표시해 둔다.
                _recentlyMovedAwayIds[rowId] = 1;
                try { await _supabase.DeleteMemoAsync(rowId); }
                catch { _recentlyMovedAwayIds.TryRemove(rowId, out _); return; }
                HandleRemoteDelete(rowId);
                // The id stays marked for 30 seconds, so fetches already in flight can't add the
                // deleted row back.
                _ = Task.Delay(30_000).ContinueWith(_ => _recentlyMovedAwayIds.TryRemove(rowId, out byte _));
            }
            DeleteR2IfAttachment(content);
        }

        // 방 안의 memo를 읽어 첨부 파일 content를 모두 수집해 R2 객체를 정리한다.
        // best-effort: 읽기/삭제 실패는 무시한다.
        private async Task DeleteRoomAttachmentsFromR2Async(List<string> roomIds)
        {
            if (roomIds.Count == 0) return;
            // If no key is available, content is checked as stored, without decrypting.
            var key = ((App)Application.Current).KeyStore.GetKey();
            foreach (var roomId in roomIds)
            {
                try
                {
                    // Rooms are read one at a time; a failed read skips only that room.
                    var rows = await _supabase.LoadMemoRowsAsync(roomId);
                    foreach (var row in rows)
                    {
                        var plain = row.Content;
                        if (key != null)
                        {
                            // If decryption fails, plain keeps the ciphertext and the attachment
                            // check finds nothing.
                            try { plain = CryptoService.Decrypt(key, row.Content); } catch { /* 복호화 불가 — 키 불일치 */ }
                        }
                        DeleteR2IfAttachment(plain);   // 첨부 아니면 no-op (TryParse null)
                    }
                }
                catch { /* 읽기 실패 시 정리 생략 */ }
            }
        }

        /// <summary>
        /// The flag is set before the server call so loads during the delete skip the memo; if the
        /// root delete fails, the flag is cleared and nothing is removed.
        /// </summary>
        [RelayCommand]
        private async Task DeleteMemo(string id)
        {
            var m = MemoMessages.FirstOrDefault(x => x.Id == id);
            // Descendants are gathered up front from the loaded list through ParentId.
            var descendants = CollectDescendants(id);
            if (m is not null) m.IsDeleteRequested = true;
            try { await _supabase.DeleteMemoAsync(id); }
            catch { if (m is not null) m.IsDeleteRequested = false; return; }

            DeleteR2IfAttachment(m?.Content);
            if (m is not null) MemoMessages.Remove(m);
            foreach (var d in descendants)
            {
                d.IsDeleteRequested = true;
                // Child delete failures are ignored; the child is still removed from the list.
                try { await _supabase.DeleteMemoAsync(d.Id); } catch { }
                DeleteR2IfAttachment(d.Content);
                MemoMessages.Remove(d);
            }
            RebuildDisplayList();
            if (SelectedThreadRoom is not null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        }

        /// <summary>
        /// Breadth-first walk over ParentId that leaves out the root: with A→B and B→C,
        /// CollectDescendants("A") returns [B, C]. Each level scans the whole list again.
        /// </summary>
        private List<MemoMessage> CollectDescendants(string rootId)
        {
            var result = new List<MemoMessage>();
            var queue = new Queue<string>();
            queue.Enqueue(rootId);
            while (queue.Count > 0)
            {
                var pid = queue.Dequeue();
                foreach (var child in MemoMessages.Where(x => x.ParentId == pid))
                {
                    result.Add(child);
                    queue.Enqueue(child.Id);
                }
            }
            return result;
        }

        public async Task BulkDeleteMemosAsync(IEnumerable<string> ids)
        {
            // Duplicate ids collapse here, and original indices are recorded for a possible
            // restore. Children of the deleted memos are not collected.
            var idSet = ids.ToHashSet();
            var targets = MemoMessages.Select((m, i) => (idx: i, m)).Where(p => idSet.Contains(p.m.Id)).ToList();
            if (targets.Count == 0) return;

            foreach (var (_, m) in targets.OrderByDescending(p => p.idx))
            {
                m.IsDeleteRequested = true;   // 삭제 커밋 전이라 늦게 도착한 로드/Realtime이 다시 추가하지 않도록 차단
                // Loads build new objects from server rows, so the id is marked too until the
                // delete is done.
                _recentlyMovedAwayIds[m.Id] = 1;
                MemoMessages.Remove(m);
            }
            RebuildDisplayList();
            if (SelectedThreadRoom is not null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);

            // Deletes run one at a time after the list is already updated, so the UI does not wait
            // on the network.
            var failed = new List<(int idx, MemoMessage m)>();
            foreach (var (idx, m) in targets)
            {
                try { await _supabase.DeleteMemoAsync(m.Id); DeleteR2IfAttachment(m.Content); }
                catch { failed.Add((idx, m)); }
            }
            // Failed ids are unmarked at once; deleted ones stay marked for 30 seconds, so fetches
            // already in flight can't add them back.
            foreach (var (_, m) in failed) _recentlyMovedAwayIds.TryRemove(m.Id, out _);
            var deletedIds = targets.Except(failed).Select(p => p.m.Id).ToList();
            _ = Task.Delay(30_000).ContinueWith(_ => { foreach (var id in deletedIds) _recentlyMovedAwayIds.TryRemove(id, out byte _); });
            if (failed.Count > 0)
            {
                // Failed memos go back in ascending index order, each index less the deleted
                // targets before it: failed targets at 2 and 5 are inserted at 2 and then 5, and
                // when only 5 failed after 2 was deleted it goes back at 4.
                foreach (var (idx, m) in failed.OrderBy(p => p.idx))
                {
                    m.IsDeleteRequested = false;
                    // Clamped because the list may have shrunk meanwhile.
                    var insertAt = Math.Min(idx - targets.Count(t => t.idx < idx && !failed.Contains(t)), MemoMessages.Count);
                    MemoMessages.Insert(insertAt, m);
                }
                RebuildDisplayList();
                if (SelectedThreadRoom is not null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
            }
        }

        private static void ApplyPreview(ThreadRoom room, string? content)
        {
            // The "--" content is treated like empty content here, as in the counts below.
            if (string.IsNullOrEmpty(content) || content == "--")
            {
                room.Preview = ""; room.PreviewIsCode = false; room.PreviewIsTable = false; room.PreviewIsImage = false; room.PreviewLang = ""; return;
            }
            // Checks run in a fixed order: attachment, table, code, plain text. Each branch sets
            // all five preview fields so no flag from an earlier preview is left behind.
            var att = AttachmentInfo.TryParse(content);
            if (att is not null)
            {
                room.Preview = att.IsImage ? att.Name : att.Name;
                room.PreviewIsCode = false; room.PreviewIsTable = false; room.PreviewIsImage = att.IsImage;
                room.PreviewLang = ""; return;
            }
            var table = TableBlockParser.TryParse(content);
            if (table.IsTable)
            {
                // Tabs and newlines become spaces so the table fits on one line.
                room.Preview = TableBlockParser.ToTsv(table.Rows).Replace('\n', ' ').Replace('\t', ' ');
                room.PreviewIsCode = false; room.PreviewIsTable = true;
                room.PreviewIsImage = false; room.PreviewLang = "sheet"; return;
            }
            var code = CodeBlockParser.TryParse(content);
            if (code.IsCode)
            {
                room.Preview = code.Body.ReplaceLineEndings(" ");
                room.PreviewIsCode = true; room.PreviewIsTable = false; room.PreviewIsImage = false;
                room.PreviewLang = CodeBlockParser.DisplayLabel(code.Language); return;
            }
            room.Preview = content.ReplaceLineEndings(" ");
            room.PreviewIsCode = false; room.PreviewIsTable = false; room.PreviewIsImage = false; room.PreviewLang = "";
        }

        private void RefreshRoomPreviewFromMemos(ThreadRoom room)
        {
            // Picks the last open memo. SortOrder null sorts as long.MaxValue, so with orders 1, 2
            // and null, the null one wins. Ties are broken by the CreatedAt string.
            var next = MemoMessages
                .Where(x => !x.Checked && x.Content != "--")
                .OrderBy(x => x.SortOrder ?? long.MaxValue)
                .ThenBy(x => x.CreatedAt)
                .LastOrDefault();
            ApplyPreview(room, next?.Content);
            // Reads MemoMessages whatever room is passed in, so the caller must pass the room
            // whose memos are loaded.
            room.UncheckedCount = MemoMessages.Count(x => !x.Checked && x.Content != "--");
            // True when no open memo is left.
            room.LastMemoChecked = next is null;
            InvalidateGlobalSearch(invalidateChatCache: true);
        }

        public Task MoveSelectedMemosAsync(string targetRoomId)
        {
            // Selected ids are copied into a list before the move starts, so later changes to the
            // selection don't affect it.
            return MoveMemosAsync(targetRoomId, MemoMessages.Where(m => m.IsSelected).Select(m => m.Id).ToList());
        }
    }
}
