/*
 * Reacts to changes of the generated observable properties by keeping per-room text and tag
 * drafts, mirroring selection and pin flags onto the selected items, and raising change notices
 * for the derived properties that the view binds to. Room drafts live in _roomDrafts and
 * _roomTagDrafts, keyed by room id. The handlers for thread room changes and tag changes both
 * write to these maps. The folder handler swaps which folder's PropertyChanged event is observed
 * and restarts the prefetch token. The group handler remembers and restores each group's view
 * through _shownGroupId.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElneRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace ElneRo.ViewModels
{
    public partial class MainViewModel : ObservableObject, IRoomVm
    {
        partial void OnSelectedProjectChanged(Project? value)
        {
            RequestSessionSave?.Invoke();
        }

        // 선택 폴더 변경: 폴더 속성 변경 구독 교체, 다른 폴더의 스레드방 닫기, 프로젝트 동기화, 미리보기/프리페치
        partial void OnSelectedFolderChanged(Folder? value)
        {
            // The old folder is unsubscribed before the new one is subscribed, so only the current
            // folder's changes reach SelectedFolder_PropertyChanged.
            if (_selectedFolderObserved != null)
                _selectedFolderObserved.PropertyChanged -= SelectedFolder_PropertyChanged;
            _selectedFolderObserved = value;
            if (_selectedFolderObserved != null)
                _selectedFolderObserved.PropertyChanged += SelectedFolder_PropertyChanged;

            OnPropertyChanged("RoomHeaderPath");
            OnPropertyChanged("FolderThreadRoomCount");
            OnPropertyChanged("IsAnyViewActive");

            if (value != null)
            {
                // While _enteringRoom is set, the open room stays open even if it belongs to a
                // different folder.
                if (!_enteringRoom)
                {
                    var room = SelectedThreadRoom;
                    if (room != null && room.FolderId != value.Id)
                        CloseThreadRoom();
                }

                // Selecting a folder from another project moves the project selection with it, and
                // that change in turn requests a session save.
                if (SelectedProject?.Id != value.ProjectId)
                    SelectedProject = Projects.FirstOrDefault(p => p.Id == value.ProjectId);

                FireAndForget(LoadPreviewsAsync(value.Id), nameof(OnSelectedFolderChanged));
                // Cancelling the previous token stops an older prefetch when folders are switched
                // quickly. The new token belongs only to this folder's prefetch.
                _prefetchCts?.Cancel();
                _prefetchCts = new CancellationTokenSource();
                FireAndForget(PrefetchFolderMemosAsync(value.Id, _prefetchCts.Token), nameof(OnSelectedFolderChanged));
            }

            RequestSessionSave?.Invoke();
        }

        partial void OnSelectedThreadRoomChanged(ThreadRoom? value)
        {
            OnPropertyChanged("RoomHeaderPath");
        }

        // 스레드방 전환: 이전 방의 작성 중 텍스트/태그를 보관하고 새 방의 초안을 복원
        partial void OnSelectedThreadRoomChanged(ThreadRoom? oldValue, ThreadRoom? newValue)
        {
            if (oldValue != null)
            {
                oldValue.IsSelected = false;
                // The outgoing room's text and tags are stored before NewMemoText and
                // NewMemoTagIds are overwritten with the incoming room's drafts. Doing it in the
                // other order would lose the old room's draft.
                _roomDrafts[oldValue.Id] = NewMemoText;
                if (string.IsNullOrEmpty(NewMemoTagIds))
                    _roomTagDrafts.Remove(oldValue.Id);
                else
                    _roomTagDrafts[oldValue.Id] = NewMemoTagIds;
            }

            if (newValue != null)
            {
                newValue.IsSelected = true;
                NewMemoText = _roomDrafts.TryGetValue(newValue.Id, out var draft) ? draft : "";
                // Because SelectedThreadRoom already holds the new room here, the tag handler
                // writes the restored value back under the new room's id, which changes nothing.
                NewMemoTagIds = _roomTagDrafts.TryGetValue(newValue.Id, out var tagDraft) ? tagDraft : null;
                PreviousThreadRoom = oldValue;
            }
            else
            {
                // With no room selected, the tag handler returns early, so this null does not
                // erase any stored tag draft.
                NewMemoTagIds = null;
                PreviousThreadRoom = null;
            }

            if (newValue == null)
            {
                _loadedRoomId = null;
                PinnedMessage = null;
            }

            IsSelectionMode = false;
            OnPropertyChanged("IsSelectedRoomOpenAsPopup");
            OnPropertyChanged("ShowMemoThreadInMain");
        }

        partial void OnPreviousThreadRoomChanged(ThreadRoom? value)
        {
            OnPropertyChanged("PreviousRoomTooltip");
            OnPropertyChanged("ShowGoBackButton");
        }

        // 현재 방의 태그 초안 갱신
        partial void OnNewMemoTagIdsChanged(string? value)
        {
            string? roomId = SelectedThreadRoom?.Id;
            // Without a selected room there is no key to store under, so the tags are not kept as
            // a draft.
            if (string.IsNullOrEmpty(roomId)) return;

            // An empty tag string removes the entry, so the map only holds rooms that have tags.
            if (string.IsNullOrEmpty(value))
            {
                _roomTagDrafts.Remove(roomId);
                return;
            }
            _roomTagDrafts[roomId] = value;
        }

        // 글꼴 크기 변경: 3초 디바운스 후 세션 저장
        partial void OnBubbleFontSizeChanged(double value)
        {
            if (_fontSizeSaveDebounce == null)
            {
                // The timer is created once, so its Tick handler is attached only once. Each font
                // change stops and restarts it, so a save runs 3 seconds after the last change.
                // For example, changes at 0s, 1s and 2s lead to one save at 5s.
                _fontSizeSaveDebounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _fontSizeSaveDebounce.Tick += (_, _) =>
                {
                    // Stopping the timer inside Tick makes each burst of changes lead to a single
                    // save.
                    _fontSizeSaveDebounce.Stop();
                    RequestSessionSave?.Invoke();
                };
            }
            _fontSizeSaveDebounce.Stop();
            _fontSizeSaveDebounce.Start();
        }

        partial void OnHideCheckedChanged(bool value)
        {
            RequestSessionSave?.Invoke();
        }

        partial void OnIsRailExpandedChanged(bool value)
        {
            RequestSessionSave?.Invoke();
        }

        // 프로젝트 그룹 전환: 없는/접근 불가 그룹은 해제, 그룹 밖의 방·폴더는 닫고 그룹별 화면 상태 보관/복원
        partial void OnSelectedProjectGroupIdChanged(string? value)
        {
            if (value != null && _projectGroupsLoaded)
            {
                // An unknown or inaccessible group is reset to null. That reset runs this handler
                // again for null, so the return keeps the rest of the work from running twice.
                if (ProjectGroups.All(g => g.Id != value) || !IsGroupAccessible(FindGroup(value)))
                {
                    SelectedProjectGroupId = null;
                    return;
                }
            }

            foreach (var g in ProjectGroups)
                g.IsSelected = g.Id == value;

            string? previousGroupId = _shownGroupId;
            _shownGroupId = value;
            // This is true only after groups are loaded. For example, going from "A" to "B" gives
            // true, and setting the same id again gives false. Remember and restore run only on a
            // real switch.
            bool groupSwitched = _projectGroupsLoaded && previousGroupId != value;

            if (_projectGroupsLoaded)
            {
                if (groupSwitched)
                    RememberGroupView(previousGroupId);

                var room = SelectedThreadRoom;
                if (room != null && IsOutsideSelectedGroup(room.ProjectId))
                    CloseRoom(room.Id);

                var folder = SelectedFolder;
                if (folder != null && IsOutsideSelectedGroup(folder.ProjectId))
                    SelectedFolder = null;
            }

            OnPropertyChanged("SelectedProjectGroup");
            ProjectGroupFilterChanged?.Invoke();

            if (groupSwitched)
                RestoreGroupView(value);

            // With no group selected, nothing counts as outside. A project that is not found
            // yields a null GroupId, which differs from any non-null value, so its room or folder
            // is closed.
            bool IsOutsideSelectedGroup(string? projectId)
                => value != null && Projects.FirstOrDefault(p => p.Id == projectId)?.ProjectGroupId != value;
        }

        partial void OnIsTrashModeChanged(bool value)
        {
            if (value)
            {
                // Entering trash mode loads the items and keeps the current selection. Leaving
                // trash mode clears the selection, which also resets that item's IsSelected.
                FireAndForget(LoadTrashAsync(), nameof(OnIsTrashModeChanged));
                return;
            }
            SelectedTrashItem = null;
        }

        // 선택 모드 해제 시 모든 메모 선택 해제
        partial void OnIsSelectionModeChanged(bool value)
        {
            if (!value)
            {
                // Leaving selection mode clears each memo's flag, so a later selection starts
                // empty.
                foreach (var memo in MemoMessages)
                    memo.IsSelected = false;
            }
        }

        partial void OnSelectedTrashItemChanged(TrashItem? oldValue, TrashItem? newValue)
        {
            if (oldValue != null) oldValue.IsSelected = false;
            if (newValue != null) newValue.IsSelected = true;
        }

        // 검색어·필터 유형에 맞춰 TrashFilteredItems를 다시 채움
        partial void OnTrashSearchKeywordChanged(string value) => ApplyTrashFilter();
        partial void OnTrashFilterTypeChanged(string value) => ApplyTrashFilter();

        partial void OnIsUpdatingChanged(bool value) => OnPropertyChanged("ShowUrgentBanner");
        partial void OnIsUrgentUpdateChanged(bool value) => OnPropertyChanged("ShowUrgentBanner");

        // 프로그레스바 퍼센트 표시
        partial void OnDownloadProgressChanged(double value) => OnPropertyChanged("DownloadProgressPercent");

        partial void OnPinnedMessageChanged(MemoMessage? oldValue, MemoMessage? newValue)
        {
            // Clearing the old message's flag keeps IsPinned set only on the message this property
            // currently holds.
            if (oldValue != null) oldValue.IsPinned = false;
            if (newValue != null) newValue.IsPinned = true;
        }
    }
}
