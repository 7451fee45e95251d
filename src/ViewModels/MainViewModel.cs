/*
 * Holds the main window's state: projects, folders, rooms, the open room's memos, trash, the
 * update banner, and per-room caches, drafts and popups. LoadAllDataAsync fetches everything from
 * Supabase in sequence, fills the bound collections on the UI thread, then starts group loading,
 * update polling, cache refreshes and realtime subscriptions in that order. RetrySend re-encrypts
 * a failed bubble with the key-store key, sends it, and swaps the temporary bubble for the stored
 * row. The pending-write maps remember recent local edits for eight seconds, so realtime echoes
 * can be compared against what was just typed or toggled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Views;
using CryptoService = ElneRo.Services.CryptoService;

namespace ElneRo.ViewModels
{
    public partial class MainViewModel : ObservableObject, IRoomVm
    {
        /// <summary>
        /// Source of every remote load, send and unsubscribe here, and of the signed-in user's
        /// email and admin flag.
        /// </summary>
        private readonly SupabaseService _supabase;
        /// <summary>
        /// Supplies the encryption key; RetrySend quietly stops when it returns null.
        /// </summary>
        private readonly KeyStoreService _keyStore;
        internal Action? RequestSessionSave;
        private System.Windows.Threading.DispatcherTimer? _fontSizeSaveDebounce;

        /// <summary>
        /// Starts nothing itself: it attaches a thread-pool continuation to a task nobody awaits,
        /// so callers continue at once and never see its outcome.
        /// </summary>
        static void FireAndForget(Task t, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            t.ContinueWith(task =>
            {
                _ = task.IsFaulted;
            }, TaskScheduler.Default);
        }

        [ObservableProperty] private Project? _selectedProject;

        // 선택된 폴더
        [ObservableProperty] private Folder? _selectedFolder;

        // 폴더 화면에서 선택된 스레드룸 (null이면 목록 표시)
        [ObservableProperty] private ThreadRoom? _selectedThreadRoom;
        // 이전에 보던 스레드룸 (끌 때 복원용)
        [ObservableProperty] private ThreadRoom? _previousThreadRoom;

        [ObservableProperty] private string? _newMemoTagIds;

        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _hideChecked;

        [ObservableProperty] private string _trashSearchKeyword = "";
        [ObservableProperty] private string _trashFilterType = "전체";

        // 앱 업데이트
        [ObservableProperty] private bool _hasUpdate;
        [ObservableProperty] private string _newVersion = "";
        [ObservableProperty] private string _updateNotes = "";
        [ObservableProperty] private List<string> _updateNoteLines = new();
        [ObservableProperty] private bool _showUpdatePopup;
        [ObservableProperty] private bool _isAppReady;
        [ObservableProperty] private bool _isRailExpanded = false;
        [ObservableProperty] private bool _isRailCaptionVisible = false;
        [ObservableProperty] private string? _selectedProjectGroupId;
        [ObservableProperty] private bool _isBubbleDragging;
        [ObservableProperty] private bool _isRoomSelectionMode;
        [ObservableProperty] private bool _isGlobalSearchOpen;
        [ObservableProperty] private bool _isTrashMode;
        [ObservableProperty] private bool _isSelectionMode;
        [ObservableProperty] private MemoMessage? _pinnedMessage;
        private readonly Dictionary<string, CancellationTokenSource> _checkDebounce = new();
        // 다른 룸으로 이동해 온 메모의 원격 이벤트가 도착하면 원본 탭에서 즉시 제거하기 위한 집합
        private readonly ConcurrentDictionary<string, byte> _recentlyMovedAwayIds = new();
        // 텍스트 타이핑 저장 진행 중인 id → 그 시점의 content.
        // Realtime UPDATE 에코가 도착해도 "내가 방금 친 값"과 일치하면 그대로 두고
        // 다를 때만(다른 기기의 변경) 반영 → 로컬 내용이 밀리던 레이스 방지.
        private readonly ConcurrentDictionary<string, string> _pendingContentWrites = new();
        // 체크 토글 저장 진행 중인 id → 그 시점의 checked 값 (내용과 동일한 패턴)
        private readonly ConcurrentDictionary<string, bool> _pendingCheckedWrites = new();
        // 로컬 캐시: threadRoomId → 메모 목록
        private readonly ConcurrentDictionary<string, List<MemoMessage>> _memoCache = new();
        // 목록 캐시의 수집 기준선: threadRoomId → created_at(ISO).
        private readonly ConcurrentDictionary<string, string> _cacheMarks = new();
        // 메모장이 본 마지막 페이지 스냅샷: threadRoomId → (메시지, hasMore).
        private readonly ConcurrentDictionary<string, (List<MemoMessage> Messages, bool HasMore)> _pageSnapshots = new();
        // 방별 전송 대기 중인 버블
        private readonly Dictionary<string, List<MemoMessage>> _pendingUploads = new();

        // 방별 입력 초안
        private readonly Dictionary<string, string> _roomDrafts = new();
        // 입력 영역에 붙인 태그
        private readonly Dictionary<string, string> _roomTagDrafts = new();
        // 방별 팝업 창
        private readonly Dictionary<string, RoomPopupWindow> _popupWindows = new();

        private int _roomEnterSeq;
        private CancellationTokenSource? _prefetchCts;
        private string? _loadedRoomId;
        private const int MemoPageSize = 50;
        private const int DeltaLimit = 200;
        private bool _hasMoreOlder;
        private bool _isLoadingOlder;
        private string? _pagedRoomId;
        private UpdateInfo? _pendingUpdate;
        private CancellationTokenSource? _updatePollCts;
        private bool _testUpdateMode;
        private Folder? _selectedFolderObserved;
        private bool _enteringRoom;
        private const int NameMaxLength = 20;
        private bool _projectGroupsLoaded;
        private string? _shownGroupId;
        private System.Windows.Threading.DispatcherTimer? _groupRelockTimer;
        private int _sendingMemoDepth;
        private bool _bringingToMain;

        // 앱 최상위 전역 검색
        public GlobalSearchViewModel GlobalSearch { get; private set; }
        public bool IsPopup => false;
        // 첨부 이미지를 저장하는 폴더 — 사용자의 다운로드 폴더
        public string AttachmentDownloadDir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        public bool IsTopMost { get => false; set { } }

        // 긴급 업데이트 배너 표시 여부
        public bool ShowUrgentBanner => IsUrgentUpdate && !IsUpdating && !_urgentBannerDismissed;
        [RelayCommand]
        private void DismissUrgentBanner()
        {
            // Hides the banner until the timer below clears the flag; ShowUrgentBanner must be
            // notified by hand because it is computed.
            _urgentBannerDismissed = true;
            OnPropertyChanged(nameof(ShowUrgentBanner));

            // The timer is created once and reused by later dismissals.
            if (_urgentBannerTimer == null)
            {
                _urgentBannerTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(1)
                };
                _urgentBannerTimer.Tick += (_, _) =>
                {
                    // Stopping inside Tick makes the timer fire only once per dismissal.
                    _urgentBannerTimer.Stop();
                    // After one minute the banner returns, but only if IsUrgentUpdate is still
                    // true and IsUpdating is false.
                    _urgentBannerDismissed = false;
                    OnPropertyChanged(nameof(ShowUrgentBanner));
                };
            }

            // Stop then Start restarts the full minute, so dismissing again at 0:40 moves the
            // reappearance to 1:40.
            _urgentBannerTimer.Stop();
            _urgentBannerTimer.Start();
        }

        private bool _urgentBannerDismissed;
        private System.Windows.Threading.DispatcherTimer? _urgentBannerTimer;

        /// <summary>
        /// Called after construction, so _searchCache is null until the app injects it.
        /// </summary>
        public void AttachSearchCache(LocalSearchCache cache)
        {
            _searchCache = cache;
        }

        // 이전 페이지를 더 불러올 수 있는지
        public bool HasMoreOlder => _hasMoreOlder && !_isLoadingOlder;
        /// <summary>
        /// Hooks the view can set around prepending older pages, for example to keep the scroll
        /// position.
        /// </summary>
        public Action? OnBeforePrependOlder { get; set; }
        public Action? OnAfterPrependOlder { get; set; }
        public Action? OnAfterPrependOlderCompleted { get; set; }

        // 8초 동안 로컬 저장 값을 기억 (그 사이 값이 바뀌지 않았으면 해제)
        private void MarkLocalContentWrite(string id, string content)
        {
            // Overwrites any earlier entry for the same id, so only the newest local content is
            // matched against echoes.
            _pendingContentWrites[id] = content;
            // Runs on the thread pool after the delay, which is why concurrent dictionaries hold
            // these entries.
            Task.Delay(8000).ContinueWith(_ =>
            {
                try
                {
                    // Removes only when the stored value is still this write's value. For example,
                    // writing "a" at 0 s and "ab" at 3 s: at 8 s the entry is "ab", so it stays
                    // until 11 s.
                    if (_pendingContentWrites.TryGetValue(id, out var current) && current == content)
                        _pendingContentWrites.TryRemove(id, out var _);
                }
                catch { }
            });
        }

        private void MarkLocalCheckedWrite(string id, bool @checked)
        {
            // Same pattern as the content map, keyed by memo id and holding the checked value
            // being saved.
            _pendingCheckedWrites[id] = @checked;
            Task.Delay(8000).ContinueWith(_ =>
            {
                try
                {
                    // A newer toggle with a different value keeps the entry alive past this
                    // write's eight seconds.
                    if (_pendingCheckedWrites.TryGetValue(id, out var current) && current == @checked)
                        _pendingCheckedWrites.TryRemove(id, out var _);
                }
                catch { }
            });
        }

        [ObservableProperty] private bool _isUpdating;
        [ObservableProperty] private bool _isUrgentUpdate;
        // 업데이트 다운로드 진행률 (0.0 ~ 1.0)
        [ObservableProperty] private double _downloadProgress;
        /// <summary>
        /// Truncates rather than rounds: 0.999 becomes 99.
        /// </summary>
        public int DownloadProgressPercent => (int)(DownloadProgress * 100);
        // 현재 로그인한 사용자 이메일 (설정 표시용)
        public string UserEmail => _supabase.UserEmail ?? "";
        // 현재 폴더에 속한 스레드룸 수
        public int FolderThreadRoomCount =>
            SelectedFolder == null ? 0 : ThreadRooms.Count(t => t.FolderId == SelectedFolder.Id);
        // 폴더 선택 or 스레드룸 선택 여부
        public bool IsAnyViewActive => SelectedFolder != null;
        // 파일 업로드 가능 여부
        public bool CanUploadFiles => _supabase.IsAdmin;
        /// <summary>
        /// Each of these is cleared and refilled by LoadAllDataAsync on the UI thread.
        /// </summary>
        public ObservableCollection<Project> Projects { get; } = [];
        public ObservableCollection<Folder> Folders { get; } = [];
        public ObservableCollection<ThreadRoom> ThreadRooms { get; } = [];
        public ObservableCollection<ProjectGroup> ProjectGroups { get; } = [];
        // 메모장 (현재 선택된 스레드룸의 메모 목록)
        public ObservableCollection<MemoMessage> MemoMessages { get; } = [];
        // 날짜 구분선 포함 표시용 컬렉션 (MemoMessage 또는 DateTime 혼합)
        public ObservableCollection<object> MemoDisplayList { get; } = [];
        // 새 메모 입력
        [ObservableProperty] private string _newMemoText = "";

        // 버블(메모장) 폰트 크기
        [ObservableProperty] private double _bubbleFontSize = 14;

        // 메시지 시간 숨김 / 날짜 함께 표시 설정
        [ObservableProperty] private bool _hideMessageTime = SettingsService.LoadHideMessageTime();
        [ObservableProperty] private bool _showDateWithTime = SettingsService.LoadShowDateWithTime();

        #region 휴지통

        /// <summary>
        /// The full trash list; FilteredTrashItems is the subset shown under the trash keyword and
        /// type filter.
        /// </summary>
        public ObservableCollection<TrashItem> TrashItems { get; } = [];
        public ObservableCollection<TrashItem> FilteredTrashItems { get; } = [];

        [ObservableProperty] private TrashItem? _selectedTrashItem;

        #endregion

        #region Realtime 구독

        /// <summary>
        /// Realtime channels opened by this view model, kept so they can be referenced after
        /// subscription.
        /// </summary>
        private readonly List<Supabase.Realtime.Interfaces.IRealtimeChannel> _realtimeChannels = [];

        // 그룹별 마지막 뷰 상태
        private readonly Dictionary<string, (string? FolderId, string? RoomId)> _groupLastView = new();
        // 그룹별 마지막 사용 시각
        private readonly Dictionary<string, DateTime> _groupLastUsed = new();

        #endregion

        public MainViewModel(SupabaseService supabase, KeyStoreService keyStore)
        {
            _supabase = supabase;
            _keyStore = keyStore;
            // The global search view model gets this instance so it can reach the main state.
            GlobalSearch = new GlobalSearchViewModel(this, supabase);
            // FolderThreadRoomCount is computed, so any change to the room list must announce it.
            ThreadRooms.CollectionChanged += (_, _) => OnPropertyChanged(nameof(FolderThreadRoomCount));
            // Room cards and search rows draw a room in its project's colour: it is set as a room
            // comes in or changes project, and as a project comes in or changes colour.
            void ColorRoom(ThreadRoom r) => r.ProjectColor = FindProject(r.ProjectId)?.Color ?? "";
            ThreadRooms.CollectionChanged += (_, e) =>
            {
                if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) return;
                foreach (ThreadRoom r in e.NewItems!)
                {
                    ColorRoom(r);
                    r.PropertyChanged += (_, pe) => { if (pe.PropertyName == nameof(ThreadRoom.ProjectId)) ColorRoom(r); };
                }
            };
            Projects.CollectionChanged += (_, e) =>
            {
                if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) return;
                foreach (Project p in e.NewItems!)
                {
                    ColorRoomsOf(p);
                    p.PropertyChanged += (_, pe) => { if (pe.PropertyName == nameof(Project.Color)) ColorRoomsOf(p); };
                }
            };
            void ColorRoomsOf(Project p)
            {
                foreach (var r in ThreadRooms.Where(r => r.ProjectId == p.Id)) r.ProjectColor = p.Color ?? "";
            }
            // Keeps exactly one PropertyChanged handler on each memo that is added or removed
            // individually.
            MemoMessages.CollectionChanged += (_, e) =>
            {
                if (e.OldItems != null)
                    foreach (MemoMessage m in e.OldItems)
                        m.PropertyChanged -= Memo_SelectionChanged;
                if (e.NewItems != null)
                    foreach (MemoMessage m in e.NewItems)
                        m.PropertyChanged += Memo_SelectionChanged;
                // The attachment flag depends on the memo list, so every list change re-announces
                // it.
                OnPropertyChanged(nameof(CurrentRoomHasAttachments));
            };
        }

        #region 메모

        // 로컬 검색 캐시
        private LocalSearchCache? _searchCache;                                   // 로컬 캐시(앱 기동 시 주입)
        /// <summary>
        /// Holds decrypted text per memo with its room, project, folder and room names for local
        /// searching.
        /// </summary>
        private List<(string Id, string RoomId, string ProjectName, string FolderName, string RoomName, bool Checked, AttachmentInfo? Attachment)>? _searchPlainCache; // 검색용 평문 캐시

        public ConnectivityService Connectivity => ConnectivityService.Instance;

        [RelayCommand]
        private async Task RetrySend(MemoMessage? m)
        {
            if (m == null) return;
            // A bubble that is not marked failed, or is already retrying, is left alone, so double
            // clicks send once.
            if (m.IsRetrying || !m.IsSendFailed) return;
            var key = _keyStore.GetKey();
            if (key == null) return;
            // Both flags flip before the first await, so the UI shows the retry at once and a
            // second click hits the guard.
            m.IsRetrying = true;
            m.IsSendFailed = false;
            try
            {
                // The plaintext stays on the bubble; it is encrypted again on every attempt.
                var enc = CryptoService.Encrypt(key, m.Content);
                // Resent unchecked, with the bubble's tags, parent and attachment size (0 when
                // there is no attachment).
                var row = await _supabase.AddMemoAsync(
                    m.ThreadRoomId, enc, false,
                    m.IsAttachment, m.Attachment?.Size ?? 0,
                    m.TagIds, m.ParentId);
                ConnectivityService.Instance.ReportSuccess();
                // Updating the room's timestamp follows a successful insert; a failure there is
                // ignored, since the memo is already stored.
                await _supabase.TouchThreadRoomAsync(m.ThreadRoomId);
                // A negative index means the bubble is not in the visible list, for example
                // because the user switched rooms.
                var idx = MemoMessages.IndexOf(m);
                if (idx >= 0)
                {
                    // 실시간 이벤트가 실제 행(id)을 먼저 도착시켰으면 임시 행(m)은 중복 — 제거
                    if (MemoMessages.Any(x => x.Id == row.Id && !ReferenceEquals(x, m)))
                        MemoMessages.RemoveAt(idx);
                    else
                        MemoMessages[idx] = new MemoMessage
                        {
                            Id = row.Id, ThreadRoomId = row.ThreadRoomId,
                            Content = m.Content, Checked = false,
                            SortOrder = row.SortOrder,
                            CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? m.CreatedAt : row.CreatedAt,
                            TagIds = row.TagIds ?? row.TagId, ParentId = row.ParentId
                        };
                    // Rebuilt because the display list, with its date separators, is derived from
                    // MemoMessages.
                    RebuildDisplayList();
                }
                else
                {
                    // When the room is not on screen, the temporary bubble is replaced inside that
                    // room's caches instead.
                    ResolveTempInRoomCaches(m.ThreadRoomId, m, RealFromRow(row, m.Content, m.CreatedAt));
                }
                // 보고 있는 방의 미리보기도 즉시 갱신
                if (SelectedThreadRoom?.Id == m.ThreadRoomId)
                {
                    // Only the room being viewed has its preview recomputed here from the loaded
                    // memos.
                    var tr = ThreadRooms.FirstOrDefault(r => r.Id == m.ThreadRoomId);
                    if (tr != null) RefreshRoomPreviewFromMemos(tr);
                }
            }
            catch (Exception ex)
            {
                // Marking it failed again re-enables RetrySend; the finally block clears
                // IsRetrying either way.
                ConnectivityService.Instance.ReportFailure(ex);
                m.IsSendFailed = true;
            }
            finally { m.IsRetrying = false; }
        }

        // 현재 메모장에 첨부가 실제로 존재하는지
        public bool CurrentRoomHasAttachments =>
            MemoMessages.Any(m => m.IsAttachment && !string.IsNullOrEmpty(m.Attachment?.Url));

        void CloseRoom(string roomId) => CloseRooms(new[] { roomId });

        // 열려 있는 방이 대상에 포함되면 닫고 메모장을 비운다
        void CloseRooms(IEnumerable<string> roomIds)
        {
            // Does nothing unless the open room is one of the ids given; other rooms' memos are
            // not touched.
            var cur = SelectedThreadRoom;
            if (cur is null || !roomIds.Contains(cur.Id)) return;
            SelectedThreadRoom = null;
            MemoMessages.Clear(); RebuildDisplayList();
            // Unsubscribing is not awaited, so the room closes in the UI immediately.
            FireAndForget(_supabase.UnsubscribeMemoChangesAsync());
        }

        private void Memo_SelectionChanged(object? sender, PropertyChangedEventArgs e)
        {
        }

        #endregion

        #region 데이터 로드

        public void RefreshSettings()
        {
            // Re-reads the time display options from settings; the display list is rebuilt because
            // it formats times from them.
            HideMessageTime = SettingsService.LoadHideMessageTime();
            ShowDateWithTime = SettingsService.LoadShowDateWithTime();
            RebuildDisplayList();
            // CanUploadFiles is computed from the admin flag, so it is re-announced here.
            OnPropertyChanged(nameof(CanUploadFiles));
        }

        public void LoadUserSettings()
        {
            SettingsService.LoadUserSettings(_supabase.UserId);
        }

        public async Task LoadAllDataAsync()
        {

            // The loads run one after another; any exception stops the method before the UI is
            // changed.
            var loadedProjects = await _supabase.LoadProjectsAsync();
            // Project colours are migrated before the projects are shown.
            await MigrateLocalColorsAsync(loadedProjects);
            var folders = await _supabase.LoadFoldersAsync();
            var threads = await _supabase.LoadThreadRoomsAsync();
            var uncheckedCounts = await _supabase.LoadUncheckedCountsAsync();
            // UI에 적용 (UI 스레드)
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Clear-then-add replaces the lists wholesale, so calling this again reloads
                // instead of duplicating.
                Projects.Clear();
                foreach (var p in loadedProjects)
                {
                    // A project with this exact name is never listed.
                    if (p.Name == "__tellator_storage__") continue;
                    Projects.Add(p);
                }

                Folders.Clear();
                foreach (var f in folders) Folders.Add(f);

                ThreadRooms.Clear();
                foreach (var t in threads)
                {
                    // Rooms missing from the count map keep whatever UncheckedCount they came
                    // with.
                    if (uncheckedCounts.TryGetValue(t.Id, out var unchecked_))
                        t.UncheckedCount = unchecked_;
                    ThreadRooms.Add(t);
                }

                // Set only after all three collections are filled, inside the same UI-thread call.
                IsAppReady = true;
            });

            // Groups load only after the projects they refer to are in place.
            await LoadProjectGroupsAsync();

            // 업데이트 주기적 확인
            if (_updatePollCts == null)
            {
                // The token source is created only once, so later reloads do not start a second
                // polling loop.
                _updatePollCts = new CancellationTokenSource();
                FireAndForget(PollForUpdatesAsync(_updatePollCts.Token));
            }

            // 스니펫 + 태그정의 캐시 갱신
            FireAndForget(SnippetService.RefreshFromDbAsync());
            // Snippet and tag caches refresh in the background and do not delay startup.
            FireAndForget(TagService.RefreshFromDbAsync());

            // Realtime starts last, after the collections that incoming events update have been
            // filled.
            await StartRealtimeAsync();
        }

        #endregion
    }
}
