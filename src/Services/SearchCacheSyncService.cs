/*
 * Brings the local search cache up to date with the server: memos changed and tombstones written
 * since the last sync, page by page, with the sync marks kept in the cache.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElneRo.Services;

public class SearchCacheSyncService(SupabaseService supabase, LocalSearchCache cache)
{
    private const int PageSize = 500;
    /// <summary>
    /// Starting mark when the cache holds none, so the first sync reads every memo and tombstone;
    /// it also stands in for UpdatedAt when a row has neither UpdatedAt nor CreatedAt.
    /// </summary>
    private const string Epoch = "1970-01-01T00:00:00Z";
    /// <summary>
    /// Lets one pass run at a time; a second call waits, then starts from the marks the first one
    /// stored.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task SyncAsync()
    {
        var userId = supabase.UserId;
        if (userId == null) return;
        await _gate.WaitAsync();
        try
        {
            var mark = cache.GetMark(userId, "memos") ?? Epoch;
            // The query mark stays fixed while offset moves: 1,200 changed memos come as 500, 500
            // and 200, and the short page ends the loop; exactly 500 costs one more, empty
            // request.
            for (int offset = 0; ; offset += PageSize)
            {
                var rows = await supabase.LoadMemosUpdatedSinceAsync(mark, PageSize, offset);
                cache.Upsert(rows.Select(r => new CachedMemo(r.Id, r.UserId, r.ThreadRoomId, r.Content, r.CreatedAt,
                    r.UpdatedAt ?? r.CreatedAt ?? Epoch, r.HasAttachment, r.TagIds ?? r.TagId, r.Checked)));
                if (rows.Count > 0) cache.SetMark(userId, "memos", rows[^1].UpdatedAt ?? mark);
                if (rows.Count < PageSize) break;
            }

            var tombMark = cache.GetMark(userId, "tombstones") ?? Epoch;
            for (int offset = 0; ; offset += PageSize)
            {
                var tombs = await supabase.LoadTombstonesSinceAsync(tombMark, PageSize, offset);
                cache.Delete(tombs.Select(t => t.Id));
                if (tombs.Count > 0) cache.SetMark(userId, "tombstones", tombs[^1].DeletedAt ?? tombMark);
                if (tombs.Count < PageSize) break;
            }
        }
        finally { _gate.Release(); }
    }
}
