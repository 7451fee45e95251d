/*
 * Handles the trash, reminder previews, navigation and message search for the main view model.
 * Trash items come from Supabase and are tagged with whether they can go back to their original
 * place and with a path text. They are kept in TrashItems, and ApplyTrashFilter rebuilds
 * FilteredTrashItems from that list. Restore and permanent delete take the chosen item plus its
 * children that were removed in the same batch, update the UI first on the dispatcher, then call
 * the server in parallel and put the UI back if a call fails. Search decrypts the local cache once
 * into _searchPlainCache, then scans that list by keyword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ElneRo.Behaviors;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Views;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace ElneRo.ViewModels;

public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IRoomVm
{
    /// <summary>
    /// These groups and counts are worked out from FilteredTrashItems each time they are read and
    /// hold no state of their own. ApplyTrashFilter raises change notifications for all six, which
    /// is what makes bound views read them again.
    /// </summary>
    public IEnumerable<TrashItem> TrashProjects   => FilteredTrashItems.Where(x => x.Type == "project");
    public IEnumerable<TrashItem> TrashFolders    => FilteredTrashItems.Where(x => x.Type == "folder");
    public IEnumerable<TrashItem> TrashThreads    => FilteredTrashItems.Where(x => x.Type == "thread");
    public int TrashProjectCount => FilteredTrashItems.Count(x => x.Type == "project");
    public int TrashFolderCount  => FilteredTrashItems.Count(x => x.Type == "folder");
    public int TrashThreadCount  => FilteredTrashItems.Count(x => x.Type == "thread");
    /// <summary>
    /// Applies the keyword first, as a case-insensitive substring of Name, then the type chosen by
    /// TrashFilterType. Example: keyword "plan" with "폴더" keeps only folders whose name contains
    /// "Plan" in any case. Calling it from inside another Dispatcher.Invoke is fine, because Invoke
    /// on the UI thread runs inline.
    /// </summary>
    private void ApplyTrashFilter()
    {
        // OnPropertyChanged도 UI 스레드에서 호출
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            FilteredTrashItems.Clear();
            var filtered = TrashItems.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(TrashSearchKeyword))
                filtered = filtered.Where(i => i.Name.Contains(TrashSearchKeyword,
                    StringComparison.OrdinalIgnoreCase));

            // Any TrashFilterType other than the three labels keeps every type.
            filtered = TrashFilterType switch
            {
                "프로젝트" => filtered.Where(i => i.Type == "project"),
                "폴더"   => filtered.Where(i => i.Type == "folder"),
                "기록"   => filtered.Where(i => i.Type == "thread"),
                _         => filtered
            };

            foreach (var item in filtered)
                FilteredTrashItems.Add(item);

            OnPropertyChanged(nameof(TrashProjects));
            OnPropertyChanged(nameof(TrashFolders));
            OnPropertyChanged(nameof(TrashThreads));
            OnPropertyChanged(nameof(TrashProjectCount));
            OnPropertyChanged(nameof(TrashFolderCount));
            OnPropertyChanged(nameof(TrashThreadCount));
        });
    }

    // 휴지통 불러오기
    public async Task LoadTrashAsync()
    {
        try
        {
            // Trashed project names are added with TryAdd, so the name of a live project wins when
            // an id appears in both lists. A folder whose project is also in the trash still gets
            // a path text.
            var items = await _supabase.LoadTrashAsync();
            var projectNameById = Projects.ToDictionary(p => p.Id, p => p.Name);
            var folderNameById = Folders.ToDictionary(f => f.Id, f => f.Name);
            foreach (var item in items.Where(i => i.Type == "project"))
                projectNameById.TryAdd(item.Id, item.Name);

            foreach (var item in items)
            {
                switch (item.Type)
                {
                    case "project":
                        item.CanRestoreToOriginal = true;
                        item.OriginalPathText = "";
                        break;
                    case "folder":
                        // A trashed project is in projectNameById but not in Projects. Its folders
                        // therefore show a path while CanRestoreToOriginal stays false.
                        item.CanRestoreToOriginal = item.ProjectId != null && Projects.Any(p => p.Id == item.ProjectId);
                        item.OriginalPathText = item.ProjectId != null &&
                            projectNameById.TryGetValue(item.ProjectId, out var folderProjectName) ? folderProjectName : "";
                        break;
                    case "thread":
                        // folderNameById holds only live folders, so a thread whose folder is gone
                        // keeps whatever OriginalPathText it had. When a path is built, it is
                        // "Project / Folder", or just the folder name when the project name is
                        // unknown.
                        item.CanRestoreToOriginal = item.FolderId != null && Folders.Any(f => f.Id == item.FolderId);
                        // 원본 경로 설정
                        if (item.FolderId != null && folderNameById.TryGetValue(item.FolderId, out var folderName))
                        {
                            var folder = Folders.FirstOrDefault(f => f.Id == item.FolderId);
                            var projectName = folder != null && projectNameById.TryGetValue(folder.ProjectId, out var projectNameText)
                                ? projectNameText : "";
                            item.OriginalPathText = string.IsNullOrEmpty(projectName)
                                ? folderName : $"{projectName} / {folderName}";
                        }
                        break;
                }
            }
            // The tagging above runs off the dispatcher, and only the swap of the collection runs
            // on the UI thread. If any step throws, the catch below leaves TrashItems with its
            // previous contents.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                TrashItems.Clear();
                foreach (var item in items) TrashItems.Add(item);
                ApplyTrashFilter();
            });
        }
        catch { /* 휴지통 로드 실패해도 앱 정상 동작 */ }
    }
    /// <summary>
    /// Restoring a project also takes folders and threads with its ProjectId, and restoring a
    /// folder takes threads with its FolderId, but only those deleted within AreSameDeleteBatch's
    /// window. Example: a project deleted at second 0 and a folder at second 7 come back together.
    /// A folder trashed on its own minutes later stays in the trash.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task RestoreTrashItem(TrashItem item)
    {
        var toRestore = new List<TrashItem> { item };

        // 프로젝트 복원 시 같은 삭제 배치의 폴더/방도 함께 복원
        // 삭제 시각이 거의 같은(10초 이내) 폴더/방만 한 번의 클릭으로 세트 복원한다.
        if (item.Type == "project")
        {
            toRestore.AddRange(TrashItems.Where(x =>
                (x.Type == "folder" || x.Type == "thread") &&
                x.ProjectId == item.Id &&
                AreSameDeleteBatch(x.DeletedAt, item.DeletedAt)));
        }
        // 폴더 복원 시 같은 삭제 배치의 스레드도 함께 복원
        else if (item.Type == "folder")
        {
            toRestore.AddRange(TrashItems.Where(x =>
                x.Type == "thread" && x.FolderId == item.Id &&
                AreSameDeleteBatch(x.DeletedAt, item.DeletedAt)));
        }

        // Optimistic UI: 즉시 제거 및 복구된 게시판 하단에 추가
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Removing the items and clearing the selection before the server answers makes the
            // item disappear at once.
            foreach (var i in toRestore)
            {
                TrashItems.Remove(i);
                if (SelectedTrashItem == i) SelectedTrashItem = null;
            }
            ApplyTrashFilter();

            foreach (var i in toRestore.Where(x => x.Type == "thread"))
            {
                if (!ThreadRooms.Any(t => t.Id == i.Id))
                {
                    // Only threads get a placeholder room here, and projects and folders are not
                    // added to any list. CreatedAt set to DateTime.MaxValue in round-trip format
                    // gives a creation time later than any real one.
                    ThreadRooms.Add(new ThreadRoom
                    {
                        Id = i.Id,
                        Title = i.Name,
                        FolderId = i.FolderId ?? "",
                        ProjectId = i.ProjectId ?? "",
                        CreatedAt = DateTime.MaxValue.ToString("o"),
                    });
                }
            }
            OnPropertyChanged(nameof(ThreadRooms));
            OnPropertyChanged(nameof(FolderThreadRoomCount));
        });

        try
        {
            // Every item has its own server call, and all calls run at the same time. The switch
            // sends every type other than project and folder to the thread restore call.
            await Task.WhenAll(toRestore.Select(i => i.Type switch
            {
                "project" => _supabase.RestoreProjectAsync(i.Id),
                "folder"  => _supabase.RestoreFolderAsync(i.Id),
                _         => _supabase.RestoreThreadRoomAsync(i.Id)
            }));
        }
        catch (Exception ex)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Items are added back only when no item with the same Id is present, so nothing
                // is listed twice. The placeholder rooms added above are then removed, and the
                // error message is shown.
                foreach (var i in toRestore)
                {
                    if (!TrashItems.Any(t => t.Id == i.Id)) TrashItems.Add(i);
                    if (i.Type == "thread")
                    {
                        var roomInList = ThreadRooms.FirstOrDefault(t => t.Id == i.Id);
                        if (roomInList != null) ThreadRooms.Remove(roomInList);
                    }
                }
                ApplyTrashFilter();
                OnPropertyChanged(nameof(FolderThreadRoomCount));
                ConfirmDialog.Alert("오류", $"복구 실패: {ex.Message}", "확인", "IconTriangleAlert");
            });
        }
    }
    /// <summary>
    /// Collects items with the same batch rule as RestoreTrashItem. Removing them from the view
    /// does not wait for the server.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task PermanentDeleteTrashItem(TrashItem item)
    {
        var toDelete = new List<TrashItem> { item };
        // 프로젝트/폴더 영구삭제 시 같은 삭제 배치의 하위 항목도 함께 처리
        if (item.Type == "project")
        {
            toDelete.AddRange(TrashItems.Where(x =>
                (x.Type == "folder" || x.Type == "thread") &&
                x.ProjectId == item.Id &&
                AreSameDeleteBatch(x.DeletedAt, item.DeletedAt)));
        }
        else if (item.Type == "folder")
        {
            toDelete.AddRange(TrashItems.Where(x =>
                x.Type == "thread" && x.FolderId == item.Id &&
                AreSameDeleteBatch(x.DeletedAt, item.DeletedAt)));
        }
        // Optimistic UI: 즉시 숨김
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var i in toDelete)
            {
                TrashItems.Remove(i);
                if (SelectedTrashItem == i) SelectedTrashItem = null;
            }
            ApplyTrashFilter();
        });

        try
        {
            // DB 삭제 전에 R2 파일 먼저 삭제
            // 스레드가 한 건이라도 포함돼 있으면 메모의 R2 파일까지 정리한다
            // (프로젝트/폴더 영구삭제는 하위 스레드가 배치로 딸려오므로 자동 커버).
            var deletedRoomIds = toDelete.Where(i => i.Type == "thread")
                .Select(i => i.Id).ToList();
            await DeleteRoomAttachmentsFromR2Async(deletedRoomIds);

            await Task.WhenAll(toDelete.Select(i => i.Type switch
            {
                "project" => _supabase.PermanentDeleteProjectAsync(i.Id),
                "folder"  => _supabase.PermanentDeleteFolderAsync(i.Id),
                _         => _supabase.PermanentDeleteThreadRoomAsync(i.Id)
            }));
        }
        catch (Exception ex)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var i in toDelete)
                    if (!TrashItems.Any(t => t.Id == i.Id)) TrashItems.Add(i);
                ApplyTrashFilter();
                ConfirmDialog.Alert("오류", $"영구 삭제 실패: {ex.Message}", "확인", "IconTriangleAlert");
            });
        }
    }
    // 같은 삭제 배치 판별 — 프로젝트가 함께 지운 폴더/방은 삭제 시각이
    // 거의 같다. 복원/영구삭제 시 이 범위 안의 항목만 같이 처리한다.
    private static bool AreSameDeleteBatch(string? a, string? b, int toleranceSecs = 10)
    {
        // A null or unreadable timestamp on either side returns false, so such an item is never
        // pulled into a batch. The check is symmetric and includes the bound: 3.5 s or exactly 10
        // s apart counts as the same batch, and 10.001 s does not.
        if (!DateTime.TryParse(a, null, System.Globalization.DateTimeStyles.RoundtripKind, out var da) ||
            !DateTime.TryParse(b, null, System.Globalization.DateTimeStyles.RoundtripKind, out var db))
            return false;
        return Math.Abs((da - db).TotalSeconds) <= toleranceSecs;
    }
    // 프로젝트의 모든 폴더 프리뷰를 병렬 로딩
    /// <summary>
    /// 프로젝트 진입 시 모든 폴더의 미확인 리마인더 프리뷰를 선로딩.
    /// Task.WhenAll 로 병렬 처리하고, 완료 후 UI 갱신.
    /// </summary>
    public Task PreloadProjectPreviewsAsync(string projectId)
    {
        // Starts one LoadPreviewsAsync per folder of the project, all at once. The returned task
        // completes when every folder has finished.
        var folderIds = Folders
            .Where(f => f.ProjectId == projectId)
            .Select(f => f.Id)
            .ToList();
        return Task.WhenAll(folderIds.Select(LoadPreviewsAsync));
    }

    // 폴더 내 모든 스레드룸의 리마인더 프리뷰를 선로딩한다.
    /// <summary>폴더 내 스레드룸 미확인 리마인더 프리뷰 로드.</summary>
    private async Task LoadPreviewsAsync(string folderId)
    {
        // The rooms are copied into a list before the parallel work starts. With no rooms or no
        // key it returns early, and no notification is raised.
        var roomsInFolder = ThreadRooms.Where(t => t.FolderId == folderId).ToList();
        if (roomsInFolder.Count == 0) return;
        var key = _keyStore.GetKey();
        if (key == null) return;
        await Task.WhenAll(roomsInFolder.Select(async room =>
        {
            try
            {
                // Three outcomes set the room. A memo that decrypts gets a preview through
                // ApplyPreview and is marked unchecked. A memo that fails to decrypt clears the
                // preview but stays unchecked. No memo clears the preview and marks the room
                // checked. If the load itself fails, the room keeps its old values.
                var memo = await _supabase.LoadLatestUncheckedMemoAsync(room.Id);
                if (memo != null)
                {
                    try
                    {
                        var plain = CryptoService.Decrypt(key, memo.Content);
                        ApplyPreview(room, plain);
                    }
                    catch
                    {
                        // 복호화 실패(키 불일치) — 이전 값 방치 대신 초기화해서 표시
                        room.Preview = ""; room.PreviewIsCode = false;
                        room.PreviewIsTable = false;
                        room.PreviewLang = "";
                    }
                    room.LastMemoChecked = false;
                }
                else
                {
                    // 미확인 메모 없음 — 프리뷰 초기화
                    room.Preview = ""; room.PreviewIsCode = false;
                    room.PreviewIsTable = false;
                    room.PreviewLang = "";
                    room.LastMemoChecked = true;
                }
            }
            catch { /* 개별 방 실패 무시 — 나머지 방은 계속 로딩 */ }
        }));
        // 모든 방 프리뷰 갱신 후 UI 반영
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            OnPropertyChanged(nameof(ThreadRooms)));
    }


    // ── 메시지 검색 ──────────────────────────────────────────────

    public Action? CloseAllPanelsCallback { get; set; }
    /// <summary>
    /// Every way in checks the project lock first. The room is selected without waiting, and errors
    /// are handed to FireAndForget.
    /// </summary>
    public void NavigateToRoom(ThreadRoom room)
    {
        // 검색 결과 등 모든 진입 경로는 잠금 확인 후에만 이동한다
        if (!EnsureProjectUnlocked(room.ProjectId)) return;
        CloseAllPanelsCallback?.Invoke();
        SelectFolderForRoom(room);
        FireAndForget(SelectThreadRoomAsync(room), nameof(NavigateToRoom));
    }

    /// <summary>특정 메시지 ID로 이동 요청 — MainWindow가 처리.</summary>
    public event Action<string>? JumpToMemoRequested;
    /// <summary>
    /// 검색 결과 등에서 특정 메시지로 즉시 이동. 대상 방 메모가 아직 로드되지 않았으면
    /// 오래된 메모를 더 불러온 뒤 메모 컨트롤에 스크롤/하이라이트를 요청한다.
    /// </summary>
    public async Task JumpToMessageAsync(string roomId, string memoId)
    {
        // Only rooms already in ThreadRooms can be reached, and a locked project stops the jump.
        var room = ThreadRooms.FirstOrDefault(r => r.Id == roomId);
        if (room == null || !EnsureProjectUnlocked(room.ProjectId)) return;

        IsGlobalSearchOpen = false;
        CloseAllPanelsCallback?.Invoke();
        SelectFolderForRoom(room);
        await SelectThreadRoomAsync(room);

        // 가까운 페이지가 아닌 곳이면 메시지가 닿을 때까지 더 불러옴
        int guard = 0;
        // Older pages are loaded until the memo is present, nothing older remains, or guard
        // reaches DeltaLimit. With DeltaLimit 3 that is at most three loads. The event fires even
        // when the memo was never found.
        while (HasMoreOlder && !MemoMessages.Any(m => m.Id == memoId) && guard++ < DeltaLimit)
            await LoadOlderMessagesAsync();

        JumpToMemoRequested?.Invoke(memoId);
    }
    public void NavigateToFolder(Project project, Folder folder)
    {
        // The lock is checked against folder.ProjectId, not the project argument.
        if (!EnsureProjectUnlocked(folder.ProjectId)) return;
        CloseAllPanelsCallback?.Invoke();
        SelectedProject = project;
        SelectedFolder  = folder;
    }
    // 검색 키워드 추출 시 사용할 검색 전용 텍스트.
    // - 첨부/타이머 제어문("--", 첨부, 타이머)은 사용자가 직접 타이핑한 글이 아니라
    //   시스템이 만든 제어문이므로 검색 대상에서 제외한다(첨부는 이름과 설명만 포함).
    // - 체크리스트는 모든 항목 포함, 코드 블록은 코드 본문(언어 태그 제외) 포함.
    private static string BuildSearchableContent(string? content)
    {
        // The order of checks decides the result: empty or "--" gives "", then attachment name
        // plus caption, then timer gives "", then checklist. Everything else goes through
        // CodeBlockParser.ToClipboardText. Example: title "Groceries" with items "milk", "",
        // "eggs" gives "Groceries milk eggs".
        if (string.IsNullOrEmpty(content) || content == "--") return "";

        var attachment = AttachmentInfo.TryParse(content);
        if (attachment != null)
            return (attachment.Name + " " + attachment.Caption).Trim();

        // 타이머는 매번 항목이 증가하므로 검색 키워드 인덱스에서 제외
        if (TimerBlockParser.TryParse(content).IsTimer) return "";

        // 체크리스트: 제목 + 모든 항목을 합쳐 검색 가능하게 한다
        var todo = TodoBlockParser.TryParse(content);
        if (todo.IsTodo)
            return string.Join(" ", new[] { todo.Title }
                .Concat(todo.Items.Select(i => i.Text))
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        // 코드 블록은 코드 본문(언어 태그 제외)을 검색 대상으로 포함
        return CodeBlockParser.ToClipboardText(content);
    }

    public void BuildSearchCache()
    {
        var key    = _keyStore.GetKey();
        var userId = _supabase.UserId;
        // Without a key, a user or a cache, the list is set empty rather than null. SearchMessages
        // rebuilds only on null, so it will not retry by itself.
        if (key == null || userId == null || _searchCache == null)
        {
            _searchPlainCache = new();
            return;
        }
        // ── 1단계: SQLite에서 읽기 (별도 try-catch 없이 그냥 실행) ──
        var cached      = _searchCache.All(userId);
        var validRoomIds = new HashSet<string>(ThreadRooms.Select(r => r.Id));

        // ── 2단계: 메모리 처리 — 항목별 try-catch로 하나 깨져도 나머지 계속 진행 ──
        var result = new List<(string, string, string, string, string, bool, AttachmentInfo?)>(cached.Count);
        foreach (var c in cached)
        {
            // "--" is compared on the stored encrypted text. Memos from rooms not in ThreadRooms
            // are skipped.
            if (c.Content == "--") continue;
            if (!validRoomIds.Contains(c.ThreadRoomId)) continue;
            string plainContent;
            try { plainContent = CryptoService.Decrypt(key, c.Content); }
            catch { continue; }   // 키 불일치 → 항목 건너뜀
            // The attachment is parsed from the full decrypted text before that text is turned
            // into search text. Tuple order is room, memo, search text, created time, tags,
            // checked flag, attachment.
            var attach = AttachmentInfo.TryParse(plainContent);
            // 검색 인덱스에는 검색 전용 텍스트로 변환해 저장 (시스템 제어문 제외)
            plainContent = BuildSearchableContent(plainContent);
            result.Add((c.ThreadRoomId, c.Id,
                        plainContent,
                        c.CreatedAt, c.TagIds, c.Checked, attach));
        }
        _searchPlainCache = result;
    }

    /// <summary>
    /// 전체 스레드룸에서 키워드를 포함하는 메시지를 역순(최신순)으로 반환.
    /// </summary>
    public List<(string RoomId, string MemoId, string Preview, string CreatedAt)> SearchMessages(
        string keyword, int limit = 50, bool includeCompleted = false)
    {
        // The cache is built on first use only.
        if (_searchPlainCache == null)
            BuildSearchCache();

        string kw = keyword.Trim();
        var candidates = new List<(string RoomId, string MemoId, string Preview, string CreatedAt)>();
        if (kw.Length == 0) return candidates;

        // Checked memos are skipped unless includeCompleted is set. Line breaks in the preview
        // become spaces.
        foreach (var (roomId, id, plain, createdAt, _, isChecked, _) in _searchPlainCache!)
        {
            if (isChecked && !includeCompleted) continue;
            if (plain.Contains(kw, StringComparison.OrdinalIgnoreCase))
                candidates.Add((roomId, id,
                    (plain.Replace("\n", " ").Trim()),
                    createdAt));
            // Scanning stops at twice the limit, for example 100 matches when the limit is 50. The
            // matches are then sorted by CreatedAt compared as strings, and the first limit are
            // kept. So the result is the newest among those first matches in cache order.
            if (candidates.Count >= limit * 2) break;
        }

        // createdAt 기준으로 정렬 후 상위 N개 반환
        return candidates
            .OrderByDescending(h => h.CreatedAt ?? "")
            .Take(limit)
            .ToList();
    }
}
