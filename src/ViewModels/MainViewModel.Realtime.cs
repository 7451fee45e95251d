/*
 * Keeps the Projects, Folders and ThreadRooms collections in step with the cloud database through
 * one realtime channel per table, applying each insert, update or delete on the UI thread. An
 * update check fills the version and note properties, and ApplyUpdate hands the pending update to
 * UpdateService; if that throws, it offers to open the update's URL in the browser instead.
 * Mapping helpers turn row models into app models, turning null timestamps into empty strings. The
 * rest builds header and tooltip text from the selected or previous room and keeps one pinned
 * message per room through SettingsService. It also routes the folder, quick-notes and close
 * commands into room selection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Views;
using Microsoft.Win32;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using ListenType = Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    // MARK: - Realtime

    public async Task StartRealtimeAsync()
    {
        // Unsubscribe existing channels
        foreach (var ch in _realtimeChannels)
        {
            // Unsubscribe failures are ignored so one failing channel does not stop the others
            // from being released.
            try { ch.Unsubscribe(); } catch { }
        }
        // Clearing the list lets StartRealtimeAsync be called again without handlers from an
        // earlier run staying registered here.
        _realtimeChannels.Clear();

        var realtime = _supabase.GetClient().Realtime;

        // Projects
        var projectsChannel = realtime.Channel("realtime:public:projects");
        // Each handler turns the payload into a row with e.Model<T>() and skips a null row.
        // Collection changes go through Dispatcher.Invoke, which runs them synchronously on the UI
        // thread, so the handler waits for them to finish.
        projectsChannel.AddPostgresChangeHandler(ListenType.Inserts, (_, e) =>
        {
            var row = e.Model<ProjectRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The insert handler first checks for an item that already has this id, so the
                // same row is never added twice.
                var existing = Projects.FirstOrDefault(p => p.Id == row.Id);
                if (existing == null)
                {
                    var proj = MapProject(row);
                    // A project with this reserved name is never put into Projects.
                    if (proj.Name == "__tellator_storage__") return;
                    Projects.Add(proj);
                    SortCollectionInPlace(Projects, p => p.CreatedAt);
                }
                else if (string.IsNullOrEmpty(existing.CreatedAt) && !string.IsNullOrEmpty(row.CreatedAt))
                {
                    // When the id is already present, the project is left alone unless it still
                    // has no CreatedAt and the server row has one. In that case the timestamp is
                    // copied in and the list re-sorted, so the item moves to its server position.
                    existing.CreatedAt = row.CreatedAt;
                    SortCollectionInPlace(Projects, p => p.CreatedAt);
                }
            });
            // IsTrashMode is read on the handler's thread after the UI work has finished. When it
            // is set, the trash list is reloaded through FireAndForget without being awaited here.
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        projectsChannel.AddPostgresChangeHandler(ListenType.Updates, (_, e) =>
        {
            var row = e.Model<ProjectRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = Projects.FirstOrDefault(p => p.Id == row.Id);
                // A non-null DeletedAt marks a soft delete that arrives as an update, so the
                // project is removed from the list instead of changed.
                if (row.DeletedAt != null)
                {
                    if (existing != null) Projects.Remove(existing);
                    return;
                }
                if (existing != null)
                {
                    existing.Name = row.Name;
                    existing.Icon = row.Icon;
                    existing.Color = row.Color;
                    existing.CreatedAt = row.CreatedAt ?? "";
                    // ProjectGroupFilterChanged is raised only when the group id really differs,
                    // for example null to a group id, and not on every rename.
                    if (existing.ProjectGroupId != row.ProjectGroupId)
                    {
                        existing.ProjectGroupId = row.ProjectGroupId;
                        ProjectGroupFilterChanged?.Invoke();
                    }
                    SortCollectionInPlace(Projects, p => p.CreatedAt);
                    // The item is changed in place, so these notifications and
                    // ProjectVisualChanged are what let views showing the name, icon, color or
                    // header path refresh.
                    OnPropertyChanged(nameof(Projects));
                    OnPropertyChanged(nameof(RoomHeaderPath));
                    ProjectVisualChanged?.Invoke();
                }
                else
                {
                    // An update for an id not in the list adds the project, so a row first seen as
                    // an update still appears unless it has the reserved name.
                    var proj = MapProject(row);
                    if (proj.Name != "__tellator_storage__")
                    {
                        Projects.Add(proj);
                        SortCollectionInPlace(Projects, p => p.CreatedAt);
                    }
                    OnPropertyChanged(nameof(Projects));
                }
            });
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        projectsChannel.AddPostgresChangeHandler(ListenType.Deletes, (_, e) =>
        {
            var row = e.Model<ProjectRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = Projects.FirstOrDefault(p => p.Id == row.Id);
                // A hard delete removes the project by id and does nothing if the id is absent.
                if (existing != null) Projects.Remove(existing);
            });
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        // Registering ListenType.All covers the three handlers added above.
        projectsChannel.Register(new PostgresChangesOptions("public", "projects",
            Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All));
        try
        {
            // Subscribe waits up to 10000 ms. If it throws, the exception is swallowed and the
            // channel is not added to _realtimeChannels, so StopRealtime will never unsubscribe
            // it.
            await projectsChannel.Subscribe(10000);
            _realtimeChannels.Add(projectsChannel);
        }
        catch { }

        // Folders
        var foldersChannel = realtime.Channel("realtime:public:folders");
        foldersChannel.AddPostgresChangeHandler(ListenType.Inserts, (_, e) =>
        {
            var row = e.Model<FolderRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Folders use the same insert rule as projects, with no reserved-name filter.
                var existing = Folders.FirstOrDefault(f => f.Id == row.Id);
                if (existing == null)
                {
                    Folders.Add(MapFolder(row));
                    SortCollectionInPlace(Folders, f => f.CreatedAt);
                }
                else if (string.IsNullOrEmpty(existing.CreatedAt) && !string.IsNullOrEmpty(row.CreatedAt))
                {
                    existing.CreatedAt = row.CreatedAt;
                    SortCollectionInPlace(Folders, f => f.CreatedAt);
                }
            });
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        foldersChannel.AddPostgresChangeHandler(ListenType.Updates, (_, e) =>
        {
            var row = e.Model<FolderRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = Folders.FirstOrDefault(f => f.Id == row.Id);
                // A soft-deleted folder is removed rather than updated.
                if (row.DeletedAt != null)
                {
                    if (existing != null) Folders.Remove(existing);
                    return;
                }
                if (existing != null)
                {
                    // ProjectId is copied too, so a folder moved to another project is updated in
                    // place.
                    existing.ProjectId = row.ProjectId;
                    existing.Name = row.Name;
                    existing.Icon = row.Icon;
                    existing.Color = row.Color;
                    existing.CreatedAt = row.CreatedAt ?? "";
                    SortCollectionInPlace(Folders, f => f.CreatedAt);
                    OnPropertyChanged(nameof(Folders));
                    OnPropertyChanged(nameof(RoomHeaderPath));
                }
                else
                {
                    // An unknown id in an update adds the folder.
                    Folders.Add(MapFolder(row));
                    SortCollectionInPlace(Folders, f => f.CreatedAt);
                }
            });
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        foldersChannel.AddPostgresChangeHandler(ListenType.Deletes, (_, e) =>
        {
            var row = e.Model<FolderRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = Folders.FirstOrDefault(f => f.Id == row.Id);
                // A hard delete removes the folder by id, and a missing id is ignored.
                if (existing != null) Folders.Remove(existing);
            });
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        foldersChannel.Register(new PostgresChangesOptions("public", "folders",
            Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All));
        try
        {
            await foldersChannel.Subscribe(10000);
            _realtimeChannels.Add(foldersChannel);
        }
        catch { }

        // ThreadRooms
        var trChannel = realtime.Channel("realtime:public:thread_rooms");
        trChannel.AddPostgresChangeHandler(ListenType.Inserts, (_, e) =>
        {
            var row = e.Model<ThreadRoomRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = ThreadRooms.FirstOrDefault(t => t.Id == row.Id);
                if (existing == null)
                {
                    ThreadRooms.Add(MapThreadRoom(row));
                    SortCollectionInPlace(ThreadRooms, t => t.CreatedAt);
                }
                else if (string.IsNullOrEmpty(existing.CreatedAt) && !string.IsNullOrEmpty(row.CreatedAt))
                {
                    existing.CreatedAt = row.CreatedAt;
                    SortCollectionInPlace(ThreadRooms, t => t.CreatedAt);
                }
                // FolderThreadRoomCount is notified after every thread-room insert, even when the
                // room already existed and nothing changed.
                OnPropertyChanged(nameof(FolderThreadRoomCount));
            });
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        trChannel.AddPostgresChangeHandler(ListenType.Updates, (_, e) =>
        {
            var row = e.Model<ThreadRoomRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = ThreadRooms.FirstOrDefault(t => t.Id == row.Id);
                if (row.DeletedAt != null)
                {
                    if (existing != null) ThreadRooms.Remove(existing);
                    // CloseRooms gets the id whether or not the room was in ThreadRooms. The same
                    // happens for hard deletes below.
                    CloseRooms([row.Id]);
                    OnPropertyChanged(nameof(FolderThreadRoomCount));
                    return;
                }
                if (existing != null)
                {
                    existing.ProjectId = row.ProjectId;
                    existing.FolderId = row.FolderId;
                    existing.Title = row.Title;
                    existing.Pinned = row.Pinned;
                    existing.Favorite = row.Favorite;
                    // UpdatedAt, like CreatedAt, becomes an empty string when the server sends
                    // null.
                    existing.UpdatedAt = row.UpdatedAt ?? "";
                    existing.CreatedAt = row.CreatedAt ?? "";
                    SortCollectionInPlace(ThreadRooms, t => t.CreatedAt);
                    OnPropertyChanged(nameof(ThreadRooms));
                    OnPropertyChanged(nameof(FolderThreadRoomCount));
                }
                else
                {
                    // A room first seen as an update is added and sorted like an insert.
                    ThreadRooms.Add(MapThreadRoom(row));
                    SortCollectionInPlace(ThreadRooms, t => t.CreatedAt);
                    OnPropertyChanged(nameof(FolderThreadRoomCount));
                }
            });
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        trChannel.AddPostgresChangeHandler(ListenType.Deletes, (_, e) =>
        {
            var row = e.Model<ThreadRoomRow>();
            if (row == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = ThreadRooms.FirstOrDefault(t => t.Id == row.Id);
                if (existing != null) ThreadRooms.Remove(existing);
                // Deleting a room closes it through CloseRooms before the count is refreshed.
                CloseRooms([row.Id]);
                OnPropertyChanged(nameof(FolderThreadRoomCount));
            });
            if (IsTrashMode) FireAndForget(LoadTrashAsync(), nameof(StartRealtimeAsync));
        });
        trChannel.Register(new PostgresChangesOptions("public", "thread_rooms",
            Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All));
        try
        {
            await trChannel.Subscribe(10000);
            _realtimeChannels.Add(trChannel);
        }
        catch { }
    }

    /// <summary>
    /// This uses the same teardown as the start of StartRealtimeAsync. Only channels whose
    /// Subscribe succeeded are in the list.
    /// </summary>
    public void StopRealtime()
    {
        foreach (var ch in _realtimeChannels)
        {
            try { ch.Unsubscribe(); } catch { }
        }
        _realtimeChannels.Clear();
    }

    #region Update

    // MARK: - Update Methods

    private async Task CheckForUpdateAsync()
    {
        var info = await UpdateService.CheckAsync();
        // A null result means no update is offered, and the earlier update state is left
        // unchanged.
        if (info == null) return;
        _pendingUpdate = info;
        // Finding a real update turns test mode off, so ApplyUpdate performs a real download.
        _testUpdateMode = false;
        NewVersion = info.Version;
        UpdateNotes = info.Notes;
        IsUrgentUpdate = info.IsUrgent;
        // The notes are split on newlines and commas, trimmed, and stripped of leading bullets.
        // For example, "• Fix A,\n• Fix B" gives "Fix A" and "Fix B". A comma inside one sentence
        // also splits it.
        UpdateNoteLines = info.Notes
            .Split(new[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().TrimStart('•', ' ', '\t').Trim())
            .Where(l => l.Length > 0)
            .ToList();
        HasUpdate = true;
    }

    // 시작 직후 한 번, 이후 한 시간마다 업데이트 확인
    private async Task PollForUpdatesAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await CheckForUpdateAsync(); } catch { }
            try { await Task.Delay(TimeSpan.FromHours(1), ct); } catch (OperationCanceledException) { return; }
        }
    }

    [RelayCommand] private void OpenUpdatePopup() => ShowUpdatePopup = true;
    [RelayCommand] private void CloseUpdatePopup() => ShowUpdatePopup = false;

    [RelayCommand]
    private async Task ApplyUpdate()
    {
        // IsUpdating stops a second run while a download is in progress.
        if (_pendingUpdate == null || IsUpdating) return;
        IsUpdating = true;
        DownloadProgress = 0;
        // Progress<double> posts each report to the synchronization context captured here, so
        // DownloadProgress is set where the command was started.
        var progress = new Progress<double>(v => DownloadProgress = v);
        // Test mode is read once and cleared, so it applies to a single run.
        var testMode = _testUpdateMode;
        _testUpdateMode = false;
        try
        {
            if (testMode)
                await FakeUpdateDownloadAsync(progress);
            else
                await UpdateService.DownloadAndRelaunchAsync(_pendingUpdate, progress);
            IsUpdating = false;
            ShowUpdatePopup = false;
            HasUpdate = false;
            // The update state is cleared only after the download call returns without throwing.
            _pendingUpdate = null;
        }
        catch
        {
            // After a failure, _pendingUpdate is kept and HasUpdate stays true, so the update can
            // be tried again. Its Url serves as the browser fallback.
            IsUpdating = false;
            ShowUpdatePopup = false;
            var url = _pendingUpdate.Url;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The dialog runs on the UI thread. The URL is opened only if the user confirms,
                // and UseShellExecute lets the operating system open it with its default handler.
                if (ConfirmDialog.Show("업데이트 오류",
                        "자동 업데이트에 실패했습니다.\n브라우저에서 직접 다운로드하시겠습니까?",
                        "다운로드", "IconDownload"))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            });
        }
    }

    private static async Task FakeUpdateDownloadAsync(IProgress<double> progress)
    {
        // i goes from 0 to 25 inclusive, giving 26 reports from 0.0 to 1.0 in steps of 0.04,
        // spaced 120 ms apart, about 3.1 s in total.
        for (int i = 0; i <= 25; i++)
        {
            progress.Report(i / 25.0);
            await Task.Delay(120);
        }
    }

    #endregion
    #region Mapping Helpers

    /// <summary>
    /// A null CreatedAt becomes "", which the realtime handlers test with IsNullOrEmpty before
    /// copying in a server timestamp.
    /// </summary>
    private static Project MapProject(ProjectRow r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        Icon = r.Icon,
        Color = r.Color,
        CreatedAt = r.CreatedAt ?? "",
        DeletedAt = r.DeletedAt,
        ProjectGroupId = r.ProjectGroupId
    };
    private static Folder MapFolder(FolderRow r) => new()
    {
        Id = r.Id,
        ProjectId = r.ProjectId,
        Name = r.Name,
        Icon = r.Icon,
        Color = r.Color,
        CreatedAt = r.CreatedAt ?? "",
        DeletedAt = r.DeletedAt
    };
    private static ThreadRoom MapThreadRoom(ThreadRoomRow r) => new()
    {
        Id = r.Id,
        ProjectId = r.ProjectId,
        FolderId = r.FolderId,
        Title = r.Title,
        Pinned = r.Pinned,
        Favorite = r.Favorite,
        CreatedAt = r.CreatedAt ?? "",
        UpdatedAt = r.UpdatedAt ?? "",
        DeletedAt = r.DeletedAt
    };


    /// <summary>
    /// An empty or null tagIds removes the room's draft instead of storing an empty one.
    /// </summary>
    internal void SetRoomTagDraft(string roomId, string tagIds)
    {
        if (string.IsNullOrEmpty(tagIds))
            _roomTagDrafts.Remove(roomId);
        else
            _roomTagDrafts[roomId] = tagIds;
        // The draft is copied into NewMemoTagIds only for the selected room, and only when the
        // value differs.
        if (SelectedThreadRoom?.Id == roomId && NewMemoTagIds != tagIds)
            NewMemoTagIds = tagIds;
    }
    /// <summary>
    /// Yields at most two parts, the project first and then the folder.
    /// </summary>
    public IEnumerable<HeaderPart> RoomHeaderPath
    {
        get
        {
            var room = SelectedThreadRoom;
            // The quick-notes room has an empty path.
            if (room?.IsQuickNotes == true) yield break;
            // With a room selected, the folder comes from its FolderId. With no room selected, the
            // selected folder is used.
            var folder = room != null
                ? Folders.FirstOrDefault(f => f.Id == room.FolderId)
                : SelectedFolder;
            // The room's ProjectId is used first, falling back to the folder's when there is no
            // room or its ProjectId is null.
            var project = FindProject(room?.ProjectId ?? folder?.ProjectId);
            // Parts with an empty name are skipped.
            if (project is { Name.Length: > 0 })
                yield return new HeaderPart(project.Name, project.Icon, project.Color, "IconBox");
            if (folder is { Name.Length: > 0 })
                yield return new HeaderPart(folder.Name, folder.Icon, folder.Color, "IconFolderOpen");
        }
    }

    #endregion

    #region Room Navigation (History & Pins)

    public bool ShowGoBackButton => PreviousThreadRoom != null;

    /// <summary>
    /// Joins project, folder and title, for example "Work › Specs › Kickoff". The folder is left
    /// out when FolderId is empty or the folder is not found.
    /// </summary>
    public string PreviousRoomTooltip
    {
        get
        {
            if (PreviousThreadRoom == null) return "";
            var proj = Projects.FirstOrDefault(p => p.Id == PreviousThreadRoom.ProjectId);
            var folder = string.IsNullOrEmpty(PreviousThreadRoom.FolderId)
                ? null : Folders.FirstOrDefault(f => f.Id == PreviousThreadRoom.FolderId);
            var parts = new List<string>();
            if (proj != null) parts.Add(proj.Name);
            if (folder != null) parts.Add(folder.Name);
            parts.Add(PreviousThreadRoom.Title);
            return string.Join(" › ", parts);
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        if (PreviousThreadRoom == null) return;
        // Going back reopens the previous room through the normal selection path, without awaiting
        // it.
        FireAndForget(SelectThreadRoomAsync(PreviousThreadRoom), nameof(GoBack));
    }

    /// <summary>
    /// Call this after MemoMessages holds the selected room's messages. A stored pin whose message
    /// is not in the list is erased from settings.
    /// </summary>
    private void UpdatePinnedMessage()
    {
        if (SelectedThreadRoom == null) { PinnedMessage = null; return; }
        var msgId = SettingsService.LoadPinnedMessageId(SelectedThreadRoom.Id);
        if (msgId != null)
        {
            var msg = MemoMessages.FirstOrDefault(m => m.Id == msgId);
            if (msg == null)
                SettingsService.SavePinnedMessageId(SelectedThreadRoom.Id, null);
            PinnedMessage = msg;
        }
        else
        {
            PinnedMessage = null;
        }
    }

    [RelayCommand]
    private void PinMemo(string messageId)
    {
        if (SelectedThreadRoom == null) return;
        var msg = MemoMessages.FirstOrDefault(m => m.Id == messageId);
        if (msg == null) return;
        // Pinning the message that is already pinned unpins it, so each room has at most one pin.
        if (PinnedMessage?.Id == messageId)
        {
            SettingsService.SavePinnedMessageId(SelectedThreadRoom.Id, null);
            PinnedMessage = null;
        }
        else
        {
            SettingsService.SavePinnedMessageId(SelectedThreadRoom.Id, messageId);
            PinnedMessage = msg;
        }
    }

    [RelayCommand]
    private void UnpinMemo()
    {
        // PinnedMessage is cleared even when no room is selected.
        if (SelectedThreadRoom != null)
            SettingsService.SavePinnedMessageId(SelectedThreadRoom.Id, null);
        PinnedMessage = null;
    }

    #endregion

    #region Folder & Thread Room Selection

    private void SelectFolderForRoom(ThreadRoom room)
    {
        var folder = Folders.FirstOrDefault(f => f.Id == room.FolderId);
        // If the room's folder is not found, the current folder is kept. The exception is a
        // quick-notes room, which sets SelectedFolder to the lookup result, null when nothing
        // matches.
        if (folder == null && !room.IsQuickNotes) return;
        // _enteringRoom is true only while SelectedFolder is assigned, and finally resets it even
        // if the setter throws.
        _enteringRoom = true;
        try { SelectedFolder = folder; }
        finally { _enteringRoom = false; }
    }

    private void SelectedFolder_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not Folder) return;
        // A null PropertyName means every property may have changed, so the header path is
        // refreshed as it is for a rename.
        if (e.PropertyName is nameof(Folder.Name) or null)
            OnPropertyChanged(nameof(RoomHeaderPath));
    }

    [RelayCommand] private void ClearFolder() => SelectedFolder = null;

    [RelayCommand]
    private async Task ToggleQuickNotesAsync()
    {
        // When quick notes is already open in the main view, the command closes it instead.
        if (SelectedThreadRoom?.IsQuickNotes == true && ShowMemoThreadInMain)
        {
            CloseThreadRoom();
            return;
        }

        var room = await _supabase.GetOrCreateQuickNotesRoomAsync();
        // The folder is cleared before the room opens, so the header does not keep the previous
        // folder.
        SelectedFolder = null;
        // A quick-notes room already open as a popup is moved into the main view rather than
        // selected a second time.
        if (IsRoomOpenAsPopup(room.Id))
            BringPopupToMain(room.Id);
        else
            FireAndForget(SelectThreadRoomAsync(room), nameof(ToggleQuickNotesAsync));
    }

    [RelayCommand]
    private void CloseThreadRoom()
    {
        // Closing goes through CloseRoom with the selected room's id.
        if (SelectedThreadRoom == null) return;
        CloseRoom(SelectedThreadRoom.Id);
    }

    #endregion
}
