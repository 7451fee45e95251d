/*
 * The local SQLite snapshot of the signed-in user's memos (content still encrypted) that memo
 * search reads without a server round trip. SupabaseService and MainViewModel mirror their writes
 * into it, and SearchCacheSyncService brings it up to date from the server after sign-in.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace ElneRo.Services;

/// <summary>
/// Each field matches one memos column. The nullable fields are exactly the columns that allow
/// NULL, and UpdatedAt is required because updated_at is NOT NULL.
/// </summary>
public record CachedMemo(string Id, string? UserId, string ThreadRoomId, string Content, string? CreatedAt,
    string UpdatedAt, bool HasAttachment, string? TagIds, bool Checked);

public class LocalSearchCache
{
    /// <summary>
    /// It is built once in the constructor, and every method opens its own short-lived connection
    /// from it.
    /// </summary>
    private readonly string _connectionString;

    public LocalSearchCache(string path)
    {
        // GetFullPath resolves a bare file name against the current directory, so GetDirectoryName
        // yields a real folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // With pooling off, disposing a connection really closes it, so no handle on the database
        // file outlives a call.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // IF NOT EXISTS makes this safe to run on every start. The memos_user index serves the
        // filter and order in All, and the sync_marks key allows one mark per user and kind, which
        // the ON CONFLICT in SetMark depends on.
        Execute("""
            CREATE TABLE IF NOT EXISTS memos (id TEXT PRIMARY KEY, user_id TEXT, thread_room_id TEXT NOT NULL,
                content TEXT NOT NULL, created_at TEXT, updated_at TEXT NOT NULL, has_attachment INTEGER NOT NULL,
                tag_ids TEXT, checked INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS memos_user ON memos(user_id, created_at);
            CREATE TABLE IF NOT EXISTS sync_marks (user_id TEXT NOT NULL, kind TEXT NOT NULL, mark TEXT NOT NULL,
                PRIMARY KEY (user_id, kind));
            """);
    }

    private SqliteConnection Open()
    {
        // The caller owns the returned open connection and must dispose it.
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    private void Execute(string sql)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Microsoft.Data.Sqlite runs several statements in one command text in order, and the
        // constructor relies on that.
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    // One statement per id in one transaction, each taking its values as parameters.
    private void ForEach<T>(IEnumerable<T> items, string sql, System.Action<SqliteParameterCollection, T> bind)
    {
        using var c = Open();
        // If any statement throws, Commit is never reached and disposing the transaction rolls it
        // back, so a batch is applied in full or not at all. An empty list commits nothing.
        using var tx = c.BeginTransaction();
        foreach (var item in items)
        {
            using var cmd = c.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction
            // unless the command is enlisted in that transaction.
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            bind(cmd.Parameters, item);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// On a repeated id every column is overwritten, so the last copy written wins, including a
    /// later item with the same id in the same batch.
    /// </summary>
    public void Upsert(IEnumerable<CachedMemo> memos) => ForEach(memos, """
        INSERT INTO memos (id, user_id, thread_room_id, content, created_at, updated_at, has_attachment, tag_ids, checked)
        VALUES ($id, $user, $room, $content, $created, $updated, $att, $tags, $checked)
        ON CONFLICT(id) DO UPDATE SET user_id = excluded.user_id, thread_room_id = excluded.thread_room_id,
            content = excluded.content, created_at = excluded.created_at, updated_at = excluded.updated_at,
            has_attachment = excluded.has_attachment, tag_ids = excluded.tag_ids, checked = excluded.checked
        """, (p, m) =>
        {
            p.AddWithValue("$id", m.Id);
            // A null value is passed as DBNull so that SQLite stores NULL.
            p.AddWithValue("$user", (object?)m.UserId ?? System.DBNull.Value);
            p.AddWithValue("$room", m.ThreadRoomId);
            p.AddWithValue("$content", m.Content);
            p.AddWithValue("$created", (object?)m.CreatedAt ?? System.DBNull.Value);
            p.AddWithValue("$updated", m.UpdatedAt);
            // Booleans are stored as 0 or 1 in the INTEGER columns and read back with GetBoolean.
            p.AddWithValue("$att", m.HasAttachment);
            p.AddWithValue("$tags", (object?)m.TagIds ?? System.DBNull.Value);
            p.AddWithValue("$checked", m.Checked);
        });

    /// <summary>
    /// An id that is not in the cache matches no row and is ignored.
    /// </summary>
    public void Delete(IEnumerable<string> ids) =>
        ForEach(ids, "DELETE FROM memos WHERE id = $id", (p, id) => p.AddWithValue("$id", id));

    /// <summary>
    /// Every id gets the same flag. Other columns, updated_at included, keep their values.
    /// </summary>
    public void SetChecked(IEnumerable<string> ids, bool isChecked) =>
        ForEach(ids, "UPDATE memos SET checked = $checked WHERE id = $id", (p, id) =>
        {
            p.AddWithValue("$id", id);
            p.AddWithValue("$checked", isChecked);
        });

    // Every cached memo of the user, oldest first.
    public List<CachedMemo> All(string userId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT id, user_id, thread_room_id, content, created_at, updated_at, has_attachment, tag_ids, checked
            FROM memos WHERE user_id = $user ORDER BY created_at, id
            """;
        cmd.Parameters.AddWithValue("$user", userId);
        using var r = cmd.ExecuteReader();
        var list = new List<CachedMemo>();
        // Columns declared NOT NULL are read with GetString directly, and the others are checked
        // with IsDBNull first. Rows with a NULL created_at sort before dated ones, and id breaks
        // ties so the order is stable.
        while (r.Read())
            list.Add(new CachedMemo(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.GetString(5), r.GetBoolean(6),
                r.IsDBNull(7) ? null : r.GetString(7), r.GetBoolean(8)));
        return list;
    }

    // The server time up to which the user's memos ("memos") or tombstones ("tombstones") are synced.
    public string? GetMark(string userId, string kind)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT mark FROM sync_marks WHERE user_id = $user AND kind = $kind";
        cmd.Parameters.AddWithValue("$user", userId);
        cmd.Parameters.AddWithValue("$kind", kind);
        // With no stored mark the query returns no row, so ExecuteScalar gives null and this
        // method returns null.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// It reuses ForEach with a single item so the upsert runs inside a transaction. Calling it
    /// again replaces the earlier mark for the same user and kind.
    /// </summary>
    public void SetMark(string userId, string kind, string mark) => ForEach(new[] { mark },
        "INSERT INTO sync_marks (user_id, kind, mark) VALUES ($user, $kind, $mark) ON CONFLICT(user_id, kind) DO UPDATE SET mark = excluded.mark",
        (p, m) =>
        {
            p.AddWithValue("$user", userId);
            p.AddWithValue("$kind", kind);
            p.AddWithValue("$mark", m);
        });
}
