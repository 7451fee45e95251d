/*
 * Lets one memo thread view drive either kind of room view model: state it binds and sets,
 * commands bound from its controls, and async operations it calls directly for replies, dropped
 * files, tags and bulk selection actions. Because the interface extends INotifyPropertyChanged,
 * the settable properties are expected to raise change notifications, as PopupRoomVm's generated
 * ones do.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ElneRo.Models;

namespace ElneRo.ViewModels;

// What a memo thread view needs of its view model: the main window's and a popup room's.
public interface IRoomVm : System.ComponentModel.INotifyPropertyChanged
{
    ThreadRoom? SelectedThreadRoom { get; }
    ObservableCollection<MemoMessage> MemoMessages { get; }
    /// <summary>
    /// Typed as object so it can hold display items built from the memos, not only the memos;
    /// PopupRoomVm rebuilds it from MemoMessages after each change.
    /// </summary>
    ObservableCollection<object> MemoDisplayList { get; }
    MemoMessage? PinnedMessage { get; }
    string NewMemoText { get; set; }
    string? NewMemoTagIds { get; set; }
    double BubbleFontSize { get; set; }
    bool HideChecked { get; set; }
    bool IsSelectionMode { get; set; }
    bool IsBubbleDragging { get; set; }
    bool CanUploadFiles { get; }
    /// <summary>
    /// PopupRoomVm loads its whole room at once, so there this is false and LoadOlderMessagesAsync
    /// does nothing.
    /// </summary>
    bool HasMoreOlder { get; }
    bool IsPopup { get; }
    string AttachmentDownloadDir { get; }
    bool IsTopMost { get; set; }
    Action? OnBeforePrependOlder { get; set; }
    Action? OnAfterPrependOlder { get; set; }
    Action? OnAfterPrependOlderCompleted { get; set; }

    CommunityToolkit.Mvvm.Input.IAsyncRelayCommand SendMemoCommand { get; }
    CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<string> ToggleCheckCommand { get; }
    CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<string> TogglePinCommand { get; }
    CommunityToolkit.Mvvm.Input.IRelayCommand<string> PinMemoCommand { get; }
    CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<string> DeleteMemoCommand { get; }
    CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<(string id, string content)> EditMemoCommand { get; }
    CommunityToolkit.Mvvm.Input.IRelayCommand CloseThreadRoomCommand { get; }

    System.Threading.Tasks.Task LoadOlderMessagesAsync();
    System.Threading.Tasks.Task SendPlainMessageAsync(string text, bool useDraftTags = false);
    System.Threading.Tasks.Task AddReplyAsync(string parentId, string text);
    /// <summary>
    /// PopupRoomVm sends only images when CanUploadFiles is false.
    /// </summary>
    System.Threading.Tasks.Task SendDroppedFilesAsync(IList<PendingFileEntry> files);
    System.Threading.Tasks.Task UpdateMemoTagsAsync(string id, string? tagIds);
    System.Threading.Tasks.Task BulkDeleteMemosAsync(IEnumerable<string> ids);
    System.Threading.Tasks.Task BulkSetCheckedAsync(List<MemoMessage> msgs, bool value);
    System.Threading.Tasks.Task MergeMemosAsync(string destId, IReadOnlyList<string> sourceIds);
    System.Threading.Tasks.Task SplitMemoByLinesAsync(string messageId);
    System.Threading.Tasks.Task MoveMemosAsync(string targetRoomId, IReadOnlyList<string> memoIds);
    /// <summary>
    /// Returns the ids of the selected memos, clears every selection flag and leaves selection
    /// mode.
    /// </summary>
    List<string> TakeSelectedMemoIdsAndExitSelectionMode();
}
