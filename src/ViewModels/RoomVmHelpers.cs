/*
 * Keeps room view models' message lists ordered and in step with the database. A static
 * scroll-keeping counter and a per-room chain of upload turns are shared by every caller in the
 * process. Page loads go through TakeLatestPage and MergeFresh, incremental syncs pair
 * DeltaRemovedIds with ApplyDelta, and ReconcileInto patches an already bound list in place;
 * OrderForDisplay sorts what results. RoomCarryOver snapshots one room view model's composer and
 * selection so they can be put back onto another.
 */
using ElneRo.Models;

namespace ElneRo.ViewModels;

public static class RoomVmHelpers
{
    /// <summary>
    /// Each scope undoes exactly one KeepScroll increment; the flag makes a second Dispose a no-op,
    /// so the depth never drops below the number of open scopes.
    /// </summary>
    private sealed class KeepScrollScope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _keepScrollDepth--;
        }
    }

    private static int _keepScrollDepth;
    /// <summary>
    /// Stays true while any scope is open, so with nested KeepScroll calls it clears only when the
    /// last one is disposed.
    /// </summary>
    public static bool IsKeepingScroll => _keepScrollDepth > 0;

    public static IDisposable KeepScroll()
    {
        _keepScrollDepth++;
        return new KeepScrollScope();
    }

    /// <summary>방마다 업로드 차례를 잇는다 — 같은 방의 업로드끼리만 앞 차례를 기다린다.</summary>
    private static readonly Dictionary<string, Task> _attachmentTails = new();

    /// <summary>
    /// Callers await Previous, run their upload, then dispose the turn. The room's tail becomes
    /// WhenAll of the old tail and this turn, so the next caller waits for both, while different
    /// room ids never wait on each other. Tails only ever complete successfully, since Done is
    /// completed by TrySetResult alone.
    /// </summary>
    public static AttachmentTurn TakeAttachmentTurn(string roomId)
    {
        lock (_attachmentTails)
        {
            var previous = _attachmentTails.TryGetValue(roomId, out var p) ? p : Task.CompletedTask;
            var turn = new AttachmentTurn(previous);
            _attachmentTails[roomId] = Task.WhenAll(previous, turn.Done);
            return turn;
        }
    }

    /// <summary>차례의 값표 — 앞 업로드 끝과 이번 끝을 적는다. Done은 내부에 두고, 신청자는 Dispose만 한다.</summary>
    public sealed class AttachmentTurn : IDisposable
    {
        public Task Previous { get; }
        internal Task Done => _done.Task;
        private readonly TaskCompletionSource _done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal AttachmentTurn(Task previous) => Previous = previous;

        /// <summary>
        /// Releases the next waiter in the same room; a turn that is never disposed holds back
        /// every later upload for that room.
        /// </summary>
        public void Dispose() => _done.TrySetResult();
    }

    public static bool IsAwaitingSave(MemoMessage m) =>
        m.IsUploading || m.IsUploadPending || m.IsSending;

    /// <summary>
    /// Rows without SortOrder go last via long.MaxValue; within equal SortOrder, saved messages
    /// come before ones still uploading or sending, and CreatedAt breaks remaining ties. Example:
    /// orders 2, null and 2 (sending) give the saved 2, the sending 2, then null.
    /// </summary>
    public static IOrderedEnumerable<MemoMessage> OrderForDisplay(IEnumerable<MemoMessage> messages) =>
        messages
            .OrderBy(m => m.SortOrder ?? long.MaxValue)
            .ThenBy(m => IsAwaitingSave(m) ? 1 : 0)
            .ThenBy(m => m.CreatedAt);

    /// <summary>
    /// Only plain text bubbles, neither block content nor attachments, can be merged, split or used
    /// as merge sources.
    /// </summary>
    public static bool IsMergeableBubble(MemoMessage m) => !m.IsBlockContent && !m.IsAttachment;

    public static bool CanSplitMemo(MemoMessage m) =>
        IsMergeableBubble(m) && SplitIntoLines(m.Content).Count >= 2;

    public static List<string> SelectMergeSourceIds(string destId, string draggedId,
        bool selectionMode, IReadOnlyList<MemoMessage> messages)
    {
        var dragged = messages.FirstOrDefault(m => m.Id == draggedId);
        // In selection mode with the dragged bubble selected, every selected mergeable bubble goes
        // along; otherwise only the dragged one does, and an unknown draggedId gives an empty
        // list. The destination is always dropped: dest a, dragged b, selected {a, b, c} gives [b,
        // c].
        var pool = selectionMode && dragged?.IsSelected == true
            ? messages.Where(m => m.IsSelected && IsMergeableBubble(m)).ToList()
            : dragged is not null ? new List<MemoMessage> { dragged }
            : new List<MemoMessage>();
        return pool.Where(m => m != null && m.Id != destId && IsMergeableBubble(m)).Select(m => m.Id).ToList();
    }

    /// <summary>
    /// Trim also strips a trailing carriage return, so CRLF text splits the same; "x\n  \n y" gives
    /// ["x", "y"] and null gives an empty list.
    /// </summary>
    public static List<string> SplitIntoLines(string? content) =>
        (content ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>
    /// Wider than IsAwaitingSave: failed and retrying sends also count as existing only on this
    /// client.
    /// </summary>
    public static bool IsLocalOnly(MemoMessage m) =>
        m.IsUploading || m.IsUploadPending || m.IsSending || m.IsSendFailed || m.IsRetrying;

    /// <summary>DB 페이지를 표시 중 로컬 메시지에 합친다 — DB가 권위에 가깝고, 서버 답이 늦춘 로컬 몫은 그대로 둔다.</summary>
    public static List<MemoMessage> MergeFresh(IEnumerable<MemoMessage> current,
        IReadOnlySet<string> shownIds, List<MemoMessage> fresh)
    {
        // Fresh rows come first. A current message missing from fresh survives only if it is
        // local-only or was never shown, so a shown, saved message absent from fresh is dropped.
        // Example: current {a shown, b sending}, fresh {c} gives [c, b].
        var freshIds = fresh.Select(m => m.Id).ToHashSet();
        return fresh.Concat(current.Where(m => !freshIds.Contains(m.Id) &&
            (IsLocalOnly(m) || !shownIds.Contains(m.Id)))).ToList();
    }

    /// <summary>차감 행을 뺀 Delta 대상을 묶는다. 차감은 로컬 제거, 바뀐 행은 새 값으로 뒤에 붙인다.</summary>
    public static List<MemoMessage> ApplyDelta(IEnumerable<MemoMessage> current,
        IReadOnlyCollection<MemoMessage> changed,
        IReadOnlySet<string> removedIds)
    {
        // A changed row replaces its current copy and is appended at the end, so the result needs
        // sorting; removed ids win over changes.
        var changedIds = changed.Select(m => m.Id).ToHashSet();
        return current.Where(m => !removedIds.Contains(m.Id) && !changedIds.Contains(m.Id))
            .Concat(changed.Where(m => !removedIds.Contains(m.Id))).ToList();
    }

    /// <summary>한 장보다 많으면 CreatedAt 내림차순으로 최신 pageSize개를 꺼낸다.</summary>
    public static (List<MemoMessage> Page, bool MoreOlder) TakeLatestPage(
        IReadOnlyCollection<MemoMessage> msgs, bool hasMoreOlder, int pageSize) =>
        msgs.Count > pageSize
            ? (msgs.OrderByDescending(m => m.CreatedAt, StringComparer.Ordinal).Take(pageSize).ToList(), true)
            : (msgs.ToList(), hasMoreOlder);

    /// <summary>
    /// Collects every moved-away id, every row whose Op is "--", and every tombstone unless that
    /// id's changed row has an UpdatedAt ordinally greater than the tombstone's. Example: tombstone
    /// "t5" with row "t7" keeps the row; equal values remove it.
    /// </summary>
    public static HashSet<string> DeltaRemovedIds(
        IEnumerable<(string Id, string UpdatedAt, string Op)> changedRows,
        IEnumerable<string> movedAwayIds,
        IEnumerable<(string Id, string UpdatedAt)> tombstones)
    {
        var rows = changedRows.ToList();
        // ToDictionary throws if changedRows repeats an Id, so each Id must appear once.
        var maxUpdated = rows.ToDictionary(r => r.Id, r => r.UpdatedAt);
        var removed = movedAwayIds.ToHashSet();
        foreach (var (id, updatedAt) in tombstones)
        {
            // 묘비보다 나중에 갱신된 행만 살린다.
            if (!maxUpdated.TryGetValue(id, out var row) || string.CompareOrdinal(updatedAt, row) >= 0)
                removed.Add(id);
        }
        foreach (var r in rows)
            if (r.Op == "--") removed.Add(r.Id);
        return removed;
    }

    /// <summary>DB 답을 타깃에 맞춰 넣는다 — 있는 행은 제자리에서 고치고, 없는 행은 더하고, 빠진 행은 지운다.</summary>
    /// <param name="isTombstoned">삭제 기억 판정.</param>
    public static void ReconcileInto(IList<MemoMessage> target, List<MemoMessage> fresh,
        Func<string, bool> isTombstoned)
    {
        // 제거된 행은 DB 답에 다시 와도 보이지 않게.
        fresh = fresh.Where(m => !isTombstoned(m.Id)).ToList();
        var freshIds = fresh.Select(m => m.Id).ToHashSet();
        // Walks backwards so RemoveAt does not shift indices still to be visited; afterwards
        // target holds only ids found in the filtered fresh list.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            var id = target[i].Id;
            if (!freshIds.Contains(id) || isTombstoned(id)) target.RemoveAt(i);
        }
        // If target holds an id twice, only the first copy is updated.
        var byId = target.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var f in fresh)
        {
            if (byId.TryGetValue(f.Id, out var t))
            {
                // Existing objects are kept and only differing fields are assigned; other fields
                // of the fresh row are not copied.
                if (t.Content != f.Content) t.Content = f.Content;
                if (t.Checked != f.Checked) t.Checked = f.Checked;
                if (t.SortOrder != f.SortOrder) t.SortOrder = f.SortOrder;
                if (t.TagIds != f.TagIds) t.TagIds = f.TagIds;
                if (t.ParentId != f.ParentId) t.ParentId = f.ParentId;
            }
            else
            {
                // New rows are appended at the end, not at their sorted position.
                target.Add(f);
            }
        }
    }

    public sealed class RoomCarryOver
    {
        public string NewMemoText { get; init; } = "";
        public string? NewMemoTagIds { get; init; }
        public bool IsSelectionMode { get; init; }
        public HashSet<string> SelectedIds { get; init; } = new();
    }

    /// <summary>
    /// SelectedIds stores ids only, so the snapshot holds no message objects.
    /// </summary>
    public static RoomCarryOver CaptureCarryOver(IRoomVm vm) => new()
    {
        NewMemoText = vm.NewMemoText ?? "",
        NewMemoTagIds = vm.NewMemoTagIds,
        IsSelectionMode = vm.IsSelectionMode,
        SelectedIds = vm.MemoMessages.Where(m => m.IsSelected).Select(m => m.Id).ToHashSet(),
    };

    /// <summary>
    /// Null changes nothing. Every message's IsSelected is overwritten, clearing those absent from
    /// the snapshot, before IsSelectionMode is set.
    /// </summary>
    public static void ApplyCarryOver(IRoomVm vm, RoomCarryOver? c)
    {
        if (c is null) return;
        vm.NewMemoText = c.NewMemoText;
        vm.NewMemoTagIds = c.NewMemoTagIds;
        foreach (var m in vm.MemoMessages)
            m.IsSelected = c.SelectedIds.Contains(m.Id);
        vm.IsSelectionMode = c.IsSelectionMode;
    }
}
