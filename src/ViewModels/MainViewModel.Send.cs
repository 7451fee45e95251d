/*
 * Sends one memo into a room. An attachment is checked against a 50 MB per-file cap and a 200 MB
 * total-storage cap unless the account is exempt. A local placeholder is shown, the file is
 * uploaded, and the final content is encrypted with the caller's key and inserted through the
 * Supabase service. The placeholder object is added to MemoMessages first, then replaced by a
 * MemoMessage built from the returned row, removed, or flagged as failed. Each list change is
 * followed by RebuildDisplayList, and usually RefreshRoomPreviewFromMemos, so the visible list and
 * room preview stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.Services;
using Newtonsoft.Json.Linq;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>
    /// Runs one send to completion and never rethrows: limit, upload and insert failures end in an
    /// early return, reported through a dialog or placeholder flags. A non-null insertAfter holds
    /// the server insert until that task finishes, so sends can be chained in order.
    /// </summary>
    private async Task SendOneMessageAsync(
        string text, byte[] key, ThreadRoom room,
        string? filePath = null, string? fileName = null, string? fileMime = null, string? tagIds = null, string? parentId = null, Task? insertAfter = null)
    {
        bool hasAttachment = !string.IsNullOrEmpty(filePath);

        // 한도 사전 체크 — 파일 첨부 전송에만 적용
        long fileSize = hasAttachment ? new FileInfo(filePath!).Length : 0;
        // 50L * 1024 * 1024 is 52,428,800 bytes. A file one byte larger is rejected here, before
        // any placeholder exists, so no cleanup is needed.
        if (hasAttachment && !_supabase.IsUploadLimitExempt && fileSize > 50L * 1024 * 1024)
        {
            Application.Current.Dispatcher.Invoke(() =>
                Views.ConfirmDialog.Alert("파일 크기 초과", "파일 크기가 50 MB를 초과합니다.\n더 작은 파일을 업로드해 주세요.", "확인", "IconCircleArrowUpRight"));
            return;
        }
        if (hasAttachment)
        {
            long usedBytes = 0;
            // If the usage lookup throws, usedBytes stays 0 and only the new file is counted. The
            // upload can still fail with StorageQuotaExceededException, which is handled below.
            try { usedBytes = await _supabase.GetMyStorageBytesAsync(); } catch { }
            // Example: with 180 MB already used, a 25 MB file totals 205 MB, which exceeds 200 MB,
            // so the send stops.
            if (!_supabase.IsUploadLimitExempt && (usedBytes + fileSize) > 200L * 1024 * 1024)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    Views.ConfirmDialog.Alert("스토리지 한도 초과", "스토리지 한도(200 MB)를 초과합니다.\n스토리지 패널에서 파일을 삭제 후 다시 시도하세요.", "확인", "IconDatabase"));
                return;
            }
        }

        // 낙관적 placeholder — 첨부 이미지면 로컬 미리보기, 그 외 첨부는 파일명 표시
        MemoMessage? placeholder = null;
        // Only image attachments get UploadLocalPath on their placeholder, for a local preview.
        // Other attachments show just the file name.
        bool isAttachmentImage = hasAttachment && fileMime != null && fileMime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        if (isAttachmentImage)
        {
            // The content is formatted with an empty storage key because the upload has not
            // produced one yet.
            placeholder = new MemoMessage
            {
                Id = Guid.NewGuid().ToString(),
                ThreadRoomId = room.Id,
                Content = AttachmentInfo.Format("", fileName, fileMime, fileSize, text),
                TagIds = tagIds,
                ParentId = parentId,
                IsUploading = true,
                UploadLocalPath = filePath,
                Checked = false,
                CreatedAt = DateTime.UtcNow.ToString("o")
            };
            MemoMessages.Add(placeholder);
            RebuildDisplayList();
            RefreshRoomPreviewFromMemos(room);
        }
        else if (hasAttachment)
        {
            placeholder = new MemoMessage
            {
                Id = Guid.NewGuid().ToString(),
                ThreadRoomId = room.Id,
                Content = AttachmentInfo.Format("", fileName, fileMime, fileSize, text),
                TagIds = tagIds,
                ParentId = parentId,
                IsUploading = true,
                Checked = false,
                CreatedAt = DateTime.UtcNow.ToString("o")
            };
            MemoMessages.Add(placeholder);
            RebuildDisplayList();
            RefreshRoomPreviewFromMemos(room);
        }

        // 첨부 업로드 (R2)
        // content 에는 AttachmentInfo 헤더가 포함되어 텍스트+파일 가 한 번에 서버에 반영된다.
        string realContent;
        if (hasAttachment)
        {
            string r2Key;
            try
            {
                // Item1 is the stored object key. Item2 replaces the local FileInfo length, so the
                // server record gets the size reported by the upload.
                var up = await R2UploadService.UploadAsync(filePath!, room.Id, fileMime);
                r2Key = up.Item1;
                fileSize = up.Item2;
            }
            catch (StorageQuotaExceededException)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    Views.ConfirmDialog.Alert("스토리지 한도 초과", "스토리지 한도(200 MB)를 초과했습니다.\n스토리지 패널에서 파일을 삭제 후 다시 시도하세요.", "확인", "IconDatabase"));
                // Passing null to ResolveTempInRoomCaches removes the temp entry from the room
                // caches as well as from the visible list.
                if (placeholder != null)
                {
                    MemoMessages.Remove(placeholder);
                    RebuildDisplayList();
                    ResolveTempInRoomCaches(room.Id, placeholder, null);
                    RefreshRoomPreviewFromMemos(room);
                }
                return;
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    Views.ConfirmDialog.Alert("업로드 오류", $"파일 업로드에 실패했습니다.\n{ex.Message}", "확인", "IconPaperclip"));
                if (placeholder != null)
                {
                    MemoMessages.Remove(placeholder);
                    RebuildDisplayList();
                    ResolveTempInRoomCaches(room.Id, placeholder, null);
                    RefreshRoomPreviewFromMemos(room);
                }
                return;
            }
            // The content is rebuilt with the real key, so text and file reach the server in one
            // record.
            realContent = AttachmentInfo.Format(r2Key, fileName, fileMime, fileSize, text);
            if (placeholder != null)
            {
                placeholder.Content = realContent; // 업로드 완료 후 실제 내용으로 교체
                placeholder.IsUploading = false;
            }
        }
        else
        {
            realContent = text;
        }

        // 암호화 + 서버 전송 (Bearer 자동). 전송 중 회색, 성공하면 흰색(정상).
        var encryptedContent = CryptoService.Encrypt(key, realContent);
        // Text-only sends get their placeholder only here, after encryption, and it is never
        // marked IsUploading.
        if (placeholder == null)
        {
            placeholder = new MemoMessage
            {
                Id = Guid.NewGuid().ToString(),
                ThreadRoomId = room.Id,
                Content = realContent,
                TagIds = tagIds,
                ParentId = parentId,
                Checked = false,
                CreatedAt = DateTime.UtcNow.ToString("o")
            };
            MemoMessages.Add(placeholder);
            RebuildDisplayList();
            RefreshRoomPreviewFromMemos(room);
        }
        placeholder.IsSending = true;
        // The placeholder stays visible while an earlier send finishes. The user may delete it
        // during that wait, so the flag is checked afterwards, with no server id because nothing
        // has been inserted yet.
        if (insertAfter != null) await insertAfter;
        if (placeholder.IsDeleteRequested) { await DiscardDeletedTempAsync(placeholder, room.Id, realContent, null); return; }
        MemoMessageRow memo;
        try
        {
            memo = await _supabase.AddMemoAsync(room.Id, encryptedContent, false, hasAttachment, attachmentBytes: fileSize, tagIds: tagIds, parentId: parentId);
            // 전송 성공 → 네트워크 정상 신호
            ConnectivityService.Instance.ReportSuccess();
            await _supabase.TouchThreadRoomAsync(room.Id);
        }
        catch (Exception sendEx)
        {
            // On failure the placeholder stays in the list, flagged IsSendFailed, instead of being
            // removed.
            ConnectivityService.Instance.ReportFailure(sendEx);
            placeholder.IsSending = false;
            placeholder.IsUploading = false;
            placeholder.IsSendFailed = true;
            RebuildDisplayList();
            RefreshRoomPreviewFromMemos(room);
            return;
        }

        // 전송 성공 — 회색 해제하고 진짜 row 로 전환
        placeholder.IsSending = false;
        // A delete requested during the insert is checked again, now with memo.Id because a server
        // row exists.
        if (placeholder.IsDeleteRequested) { await DiscardDeletedTempAsync(placeholder, room.Id, realContent, memo.Id); return; }

        // 다른 방을 보고 있으면: Realtime INSERT 가 ResolveTempInRoomCaches 로 캐시 교체를
        // 이미 처리했으므로 여기서 temp 로 캐시를 재작성하지 않는다 (진짜 항목 중복 방지).
        // 이 방을 보고 있을 때만 현재 리스트의 placeholder→진짜 row 를 교체한다.
        if (SelectedThreadRoom?.Id != room.Id)
        {
            ResolveTempInRoomCaches(room.Id, placeholder, RealFromRow(memo, realContent, placeholder.CreatedAt));
            return;
        }
        // Disposed when the method returns, so the scroll position is kept across the list edits
        // below.
        using var keepScroll = RoomVmHelpers.KeepScroll();
        var idx = MemoMessages.IndexOf(placeholder);
        if (idx >= 0)
        {
            // A realtime insert may already have added the row under its server id. In that case
            // only the placeholder is dropped, so the row does not appear twice.
            var existing = MemoMessages.FirstOrDefault(m => m.Id == memo.Id);
            if (existing != null && existing != placeholder)
                MemoMessages.RemoveAt(idx); // realtime 이 먼저 붙였으면 placeholder 만 제거
            else
                MemoMessages[idx] = new MemoMessage
                {
                    Id = memo.Id, ThreadRoomId = memo.ThreadRoomId, Content = realContent,
                    Checked = false, SortOrder = memo.SortOrder,
                    CreatedAt = string.IsNullOrEmpty(memo.CreatedAt) ? placeholder.CreatedAt : memo.CreatedAt,
                    TagIds = memo.TagIds ?? memo.TagId,
                    ParentId = memo.ParentId
                };
            RebuildDisplayList();
        }
        else if (!MemoMessages.Any(m => m.Id == memo.Id))
        {
            // placeholder 가 사라졌고(중복 방지 실패 등) 아직 리스트에 없으면 진짜 row 로 추가
            MemoMessages.Add(new MemoMessage
            {
                Id = memo.Id, ThreadRoomId = memo.ThreadRoomId, Content = realContent,
                Checked = false, SortOrder = memo.SortOrder,
                CreatedAt = string.IsNullOrEmpty(memo.CreatedAt) ? placeholder.CreatedAt : memo.CreatedAt,
                TagIds = memo.TagIds ?? memo.TagId,
                ParentId = memo.ParentId
            });
            RebuildDisplayList();
        }
    }
}
