/*
 * The view model of one room opened in its own window. It loads the whole room once, keeps its own
 * message list, composer and selection, and writes every change straight through SupabaseService
 * with the user's key, the same rows the main view model writes. Realtime changes for the room
 * reach it from MainViewModel, which forwards inserts, updates and deletes to every open popup.
 * Display order, date dividers and merged content are built by the main view model's own helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Models;
using ElneRo.Services;

namespace ElneRo.ViewModels;

public partial class PopupRoomVm : ObservableObject, IRoomVm
{
    private readonly SupabaseService _supabase;
    /// <summary>
    /// Memo content is read and written only with its key; with no key, loading, adding, editing
    /// and incoming realtime rows are all skipped.
    /// </summary>
    private readonly KeyStoreService _keyStore;

    public MainViewModel MainVm { get; }
    public ThreadRoom? SelectedThreadRoom { get; }
    /// <summary>Composer and selection handed over from the main window, applied once the room has loaded.</summary>
    public RoomVmHelpers.RoomCarryOver? PendingCarryOver { get; set; }

    public ObservableCollection<MemoMessage> MemoMessages { get; } = new();
    public ObservableCollection<object> MemoDisplayList { get; } = new();

    [ObservableProperty] private MemoMessage? _pinnedMessage;
    [ObservableProperty] private string _newMemoText = "";
    [ObservableProperty] private string? _newMemoTagIds;
    [ObservableProperty] private double _bubbleFontSize;
    [ObservableProperty] private bool _hideChecked;
    [ObservableProperty] private bool _isSelectionMode;
    [ObservableProperty] private bool _isBubbleDragging;
    [ObservableProperty] private bool _isTopMost;

    public bool CanUploadFiles => MainVm.CanUploadFiles;
    public bool HasMoreOlder => false;
    public bool IsPopup => true;
    public string AttachmentDownloadDir => MainVm.AttachmentDownloadDir;
    public Action? OnBeforePrependOlder { get; set; }
    public Action? OnAfterPrependOlder { get; set; }
    public Action? OnAfterPrependOlderCompleted { get; set; }

    public PopupRoomVm(ThreadRoom room, SupabaseService supabase, KeyStoreService keyStore, MainViewModel mainVm)
    {
        SelectedThreadRoom = room;
        _supabase = supabase;
        _keyStore = keyStore;
        MainVm = mainVm;
        _bubbleFontSize = mainVm.BubbleFontSize;
        _hideChecked = mainVm.HideChecked;
        // Not awaited: the constructor returns before any rows arrive, and LoadAsync reads
        // PendingCarryOver only after its rows have loaded.
        _ = LoadAsync();
    }

    private string RoomId => SelectedThreadRoom!.Id;

    private async Task LoadAsync()
    {
        // Without a key, or if the load throws, the list stays empty and the carry-over is never
        // applied.
        if (_keyStore.GetKey() is not { } key) return;
        List<MemoMessageRow> rows;
        try { rows = await _supabase.LoadMemoRowsAsync(RoomId); }
        catch { return; }
        MemoMessages.Clear();
        foreach (var m in MainViewModel.BuildMemosFromRows(rows, key)) MemoMessages.Add(m);
        Rebuild();
        RoomVmHelpers.ApplyCarryOver(this, PendingCarryOver);
        PendingCarryOver = null;
    }

    /// <summary>
    /// Regenerates the whole display list from MemoMessages and resolves the pin again, so each
    /// change only edits MemoMessages and calls this; a pinned id whose memo is not in the list
    /// gives no pinned message.
    /// </summary>
    private void Rebuild()
    {
        MemoDisplayList.Clear();
        foreach (var item in MainViewModel.BuildDisplayItems(MemoMessages)) MemoDisplayList.Add(item);
        var pinId = SettingsService.LoadPinnedMessageId(RoomId);
        PinnedMessage = pinId == null ? null : MemoMessages.FirstOrDefault(m => m.Id == pinId);
    }

    /// <summary>
    /// Builds a memo from a server row and already-decrypted text; a missing CreatedAt becomes the
    /// current UTC time in round-trip format, and a missing TagIds falls back to the single TagId.
    /// </summary>
    private MemoMessage FromRow(MemoMessageRow row, string content) => new()
    {
        Id = row.Id, ThreadRoomId = row.ThreadRoomId, Content = content, Checked = row.Checked,
        SortOrder = row.SortOrder, CreatedAt = row.CreatedAt ?? DateTime.UtcNow.ToString("o"),
        TagIds = row.TagIds ?? row.TagId, ParentId = row.ParentId,
    };

    /// <summary>
    /// False when there is no key or decryption throws; the realtime handlers then drop the row.
    /// </summary>
    private bool TryDecrypt(string encrypted, out string content)
    {
        content = "";
        if (_keyStore.GetKey() is not { } key) return false;
        try { content = CryptoService.Decrypt(key, encrypted); return true; }
        catch { return false; }
    }

    // ── realtime, forwarded by MainViewModel ──

    public void ApplyRemoteInsert(MemoMessageRow row)
    {
        // Decryption runs on the calling thread; only the list change is marshalled, and Invoke
        // blocks until the UI thread has done it.
        if (!TryDecrypt(row.Content, out var content)) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // A memo this popup added itself through AddAsync may arrive again as a realtime
            // insert; the id check keeps it single, as AddAsync's own check does the other way
            // round.
            if (MemoMessages.Any(m => m.Id == row.Id)) return;
            MemoMessages.Add(FromRow(row, content));
            Rebuild();
        });
    }

    public void ApplyRemoteUpdate(MemoMessageRow row)
    {
        if (!TryDecrypt(row.Content, out var content)) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (MemoMessages.FirstOrDefault(m => m.Id == row.Id) is not { } m) return;
            m.Content = content;
            m.Checked = row.Checked;
            if (row.SortOrder is not null) m.SortOrder = row.SortOrder;
            Rebuild();
        });
    }

    public void ApplyRemoteDelete(string id) => Application.Current.Dispatcher.Invoke(() =>
    {
        if (MemoMessages.FirstOrDefault(m => m.Id == id) is not { } m) return;
        MemoMessages.Remove(m);
        Rebuild();
    });

    // ── commands and actions ──

    public Task LoadOlderMessagesAsync() => Task.CompletedTask;

    /// <summary>
    /// Encrypts and inserts the memo in roomId, then shows it here only when roomId is this room
    /// and realtime has not already added it, so a move to another room adds nothing to this list.
    /// </summary>
    private async Task AddAsync(string content, string roomId, bool hasAttachment = false, long bytes = 0,
        string? tagIds = null, string? parentId = null, bool @checked = false)
    {
        if (_keyStore.GetKey() is not { } key) return;
        var row = await _supabase.AddMemoAsync(roomId, CryptoService.Encrypt(key, content), @checked, hasAttachment, bytes, tagIds, parentId);
        await _supabase.TouchThreadRoomAsync(roomId);
        if (roomId != RoomId || MemoMessages.Any(m => m.Id == row.Id)) return;
        MemoMessages.Add(FromRow(row, content));
        Rebuild();
    }

    [RelayCommand]
    private async Task SendMemo()
    {
        // Whitespace-only text sends nothing and stays in the composer; otherwise text and tags
        // are taken and cleared before the await, so the composer is free while the memo is sent.
        var text = NewMemoText.Trim();
        if (text.Length == 0) return;
        var tags = NewMemoTagIds;
        NewMemoText = "";
        NewMemoTagIds = null;
        await AddAsync(text, RoomId, tagIds: tags);
    }

    public async Task SendPlainMessageAsync(string text, bool useDraftTags = false)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        string? tags = null;
        if (useDraftTags) { tags = NewMemoTagIds; NewMemoTagIds = null; }
        await AddAsync(text, RoomId, tagIds: tags);
    }

    public async Task AddReplyAsync(string parentId, string text)
    {
        text = (text ?? "").Trim();
        if (text.Length > 0 && !string.IsNullOrEmpty(parentId)) await AddAsync(text, RoomId, parentId: parentId);
    }

    public async Task SendDroppedFilesAsync(IList<PendingFileEntry> files)
    {
        // Without upload rights only image entries are sent; each file is uploaded, then posted as
        // an attachment memo carrying the size the proxy stored.
        foreach (var f in CanUploadFiles ? files : files.Where(f => f.IsImage).ToList())
        {
            try
            {
                var (url, size) = await R2UploadService.UploadAsync(f.FilePath, RoomId, f.Mime);
                await AddAsync(AttachmentInfo.Format(url, f.FileName, f.Mime, size, ""), RoomId, true, size);
            }
            catch (StorageQuotaExceededException)
            {
                // A full quota shows an alert and stops the remaining files; files already sent
                // stay posted, and other exceptions propagate.
                Views.ConfirmDialog.Alert("스토리지 한도 초과", "스토리지 한도(200 MB)를 초과했습니다.", "확인", "IconDatabase");
                return;
            }
        }
    }

    [RelayCommand]
    private async Task ToggleCheck(string id)
    {
        if (MemoMessages.FirstOrDefault(m => m.Id == id) is not { } m) return;
        // Flipped locally first so the view responds at once, and flipped back if the server call
        // throws; an unknown id does nothing.
        m.Checked = !m.Checked;
        try { await _supabase.SetMemoCheckedAsync(id, m.Checked); }
        catch { m.Checked = !m.Checked; }
    }

    [RelayCommand]
    private void PinMemo(string id)
    {
        // One pin per room, kept through SettingsService: pinning the pinned memo again clears the
        // pin.
        SettingsService.SavePinnedMessageId(RoomId, PinnedMessage?.Id == id ? null : id);
        Rebuild();
    }

    /// <summary>Takes the pin off the pinned memo (the pin banner's button).</summary>
    [RelayCommand]
    private void UnpinMemo()
    {
        if (PinnedMessage is { } pinned) PinMemo(pinned.Id);
    }

    /// <summary>Pins or unpins the room, as the main window does.</summary>
    [RelayCommand]
    private Task TogglePin(string id) => MainVm.TogglePinCommand.ExecuteAsync(id);

    /// <summary>Deletes the memo and its uploaded file, as the main window does.</summary>
    [RelayCommand]
    private async Task DeleteMemo(string id)
    {
        if (MemoMessages.FirstOrDefault(m => m.Id == id) is not { } m) return;
        // The uploaded file is only touched after the row delete has succeeded.
        await RemoveAsync(m);
        MainViewModel.DeleteR2IfAttachment(m.Content);
    }

    /// <summary>Removes the row only; a moved or merged memo's content lives on elsewhere.</summary>
    private async Task RemoveAsync(MemoMessage m)
    {
        await _supabase.DeleteMemoAsync(m.Id);
        MemoMessages.Remove(m);
        Rebuild();
    }

    [RelayCommand]
    private async Task EditMemo((string id, string content) args)
    {
        // Needs both the memo and the key; the server gets the encrypted text first, and the local
        // copy changes and leaves edit mode only after that succeeds.
        if (MemoMessages.FirstOrDefault(m => m.Id == args.id) is not { } m || _keyStore.GetKey() is not { } key) return;
        await _supabase.UpdateMemoContentAsync(args.id, CryptoService.Encrypt(key, args.content));
        m.Content = args.content;
        m.IsEditing = false;
        Rebuild();
    }

    [RelayCommand]
    private void CloseThreadRoom() =>
        Application.Current.Windows.OfType<Window>().FirstOrDefault(w => ReferenceEquals(w.DataContext, this))?.Close();

    public async Task UpdateMemoTagsAsync(string id, string? tagIds)
    {
        await _supabase.UpdateMemoTagsAsync(id, tagIds);
        if (MemoMessages.FirstOrDefault(m => m.Id == id) is { } m) m.TagIds = tagIds;
    }

    public async Task BulkDeleteMemosAsync(IEnumerable<string> ids)
    {
        // The ids are copied first, since DeleteMemo removes from MemoMessages and ids may be a
        // live query over that list.
        foreach (var id in ids.ToList()) await DeleteMemo(id);
    }

    public async Task BulkSetCheckedAsync(List<MemoMessage> msgs, bool value)
    {
        // Only memos whose flag differs are sent, one at a time; a failure stops the loop with
        // earlier memos already changed.
        foreach (var m in msgs.Where(m => m.Checked != value))
        {
            await _supabase.SetMemoCheckedAsync(m.Id, value);
            m.Checked = value;
        }
    }

    public async Task MergeMemosAsync(string destId, IReadOnlyList<string> sourceIds)
    {
        if (MemoMessages.FirstOrDefault(m => m.Id == destId) is not { } dest) return;
        // Sources exclude the destination and ids not loaded here: for dest A and ids [A, B, X]
        // with X unknown, only B is merged.
        var sources = sourceIds.Where(id => id != destId)
            .Select(id => MemoMessages.FirstOrDefault(m => m.Id == id)).OfType<MemoMessage>().ToList();
        if (sources.Count == 0) return;
        // The destination is rewritten before any source is removed; sources go through
        // RemoveAsync, not DeleteMemo, so their uploaded files are not deleted.
        await EditMemo((destId, MainViewModel.BuildMergedContent(dest.Content, sources.Select(s => s.Content))));
        foreach (var s in sources) await RemoveAsync(s);
    }

    public async Task SplitMemoByLinesAsync(string messageId)
    {
        if (MemoMessages.FirstOrDefault(m => m.Id == messageId) is not { } m || !RoomVmHelpers.CanSplitMemo(m)) return;
        var lines = RoomVmHelpers.SplitIntoLines(m.Content);
        if (lines.Count < 2) return;
        // Each line becomes a new memo with the original's tags before the original is deleted, so
        // a failure part way leaves the original in place.
        foreach (var line in lines) await AddAsync(line, RoomId, tagIds: m.TagIds);
        await DeleteMemo(m.Id);
    }

    public async Task MoveMemosAsync(string targetRoomId, IReadOnlyList<string> memoIds)
    {
        // The memos are collected first because RemoveAsync changes MemoMessages during the loop;
        // unknown ids are skipped.
        foreach (var m in memoIds.Select(id => MemoMessages.FirstOrDefault(x => x.Id == id)).OfType<MemoMessage>().ToList())
        {
            // The copy keeps content, attachment flag, tags and checked state but records 0 bytes
            // and no parent; AddAsync does not list it here because the target is another room.
            await AddAsync(m.Content, targetRoomId, m.IsAttachment, 0, m.TagIds, null, m.Checked);
            await RemoveAsync(m);
        }
    }

    // Leaving selection mode clears each memo's flag, as the main view model does, so a later
    // selection starts empty.
    partial void OnIsSelectionModeChanged(bool value)
    {
        if (!value)
            foreach (var m in MemoMessages) m.IsSelected = false;
    }

    public List<string> TakeSelectedMemoIdsAndExitSelectionMode()
    {
        var ids = MemoMessages.Where(m => m.IsSelected).Select(m => m.Id).ToList();
        foreach (var m in MemoMessages) m.IsSelected = false;
        IsSelectionMode = false;
        return ids;
    }
}
