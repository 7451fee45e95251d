/*
 * Checks that LocalSearchCache keeps each user's memos in a file at the given path. Upserts
 * replace rows by id, and the check and delete calls act on ids. A mark for each user and key
 * holds the last value set.
 */
using ElneRo.Services;
using Xunit;

namespace ElneRo.Tests;

public class SearchCacheTests
{
    /// <summary>
    /// Every memo is unchecked and in room-1, with content built from its id; the created value
    /// fills two positions.
    /// </summary>
    private static CachedMemo Memo(string id, string user, string created) =>
        new(id, user, "room-1", "sealed-" + id, created, created, false, null, false);

    [Fact]
    public void CacheKeepsEachUsersMemosAndFollowsUpsertsChecksAndDeletes()
    {
        var path = Path.Combine(Path.GetTempPath(), "elnero-cache-" + Guid.NewGuid().ToString("N") + ".db");
        var cache = new LocalSearchCache(path);

        cache.Upsert(new[] { Memo("b", "u1", "2026-01-02"), Memo("a", "u1", "2026-01-01"), Memo("c", "u2", "2026-01-01") });
        cache.Upsert(new[] { Memo("a", "u1", "2026-01-01") with { Content = "edited", TagIds = "t1" } });
        cache.SetChecked(new[] { "b" }, true);
        cache.Delete(new[] { "c" });

        // A fresh instance on the same file reads the changes back, and a comes before b although
        // b was inserted first.
        var all = new LocalSearchCache(path).All("u1");
        Assert.Equal(new[] { "a", "b" }, all.Select(m => m.Id));
        Assert.Equal(("edited", "t1"), (all[0].Content, all[0].TagIds));
        Assert.True(all[1].Checked);
        // Deleting c, the only memo for u2, leaves u2 with none.
        Assert.Empty(cache.All("u2"));

        Assert.Null(cache.GetMark("u1", "memos"));
        cache.SetMark("u1", "memos", "2026-01-02");
        cache.SetMark("u1", "memos", "2026-01-03");
        // Setting the mark twice keeps the later value.
        Assert.Equal("2026-01-03", cache.GetMark("u1", "memos"));
    }
}
