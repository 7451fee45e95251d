/*
 * Stand-in for the hosted backend's REST layer over PostgreSQL: /rest/v1/{table} reads and writes
 * with PostgREST-style filters (col=eq.v, neq, gt, gte, lt, lte, in.(a,b), is.null, not.…),
 * select, order, limit and offset, and /rest/v1/rpc/{fn}. Table and column names are checked
 * against the schema, values always go as parameters, and each signed-in user sees only the rows
 * whose owner column holds their id.
 */
using System.Text;
using System.Text.Json.Nodes;
using Npgsql;

namespace Backend;

public class Rest(string connectionString)
{
    private readonly NpgsqlDataSource _db = NpgsqlDataSource.Create(connectionString);
    private readonly Dictionary<string, Dictionary<string, string>> _columns = new();
    private readonly Dictionary<string, List<string>> _keys = new();
    private readonly HashSet<string> _functions = new();

    /// <summary>Raised after each write: table, event, the row's owner, new row, old row.</summary>
    public event Action<string, string, string?, JsonObject?, JsonObject?>? Changed;

    /// <summary>Applies the schema (it is safe to run again) and reads the tables' columns and keys.</summary>
    public async Task StartAsync(string schemaPath)
    {
        await using (var cmd = _db.CreateCommand(await File.ReadAllTextAsync(schemaPath)))
            await cmd.ExecuteNonQueryAsync();
        await using (var cmd = _db.CreateCommand(
            "SELECT table_name, column_name, data_type FROM information_schema.columns WHERE table_schema = 'public'"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                (_columns.TryGetValue(r.GetString(0), out var cols) ? cols : _columns[r.GetString(0)] = new())[r.GetString(1)] = r.GetString(2);
        await using (var cmd = _db.CreateCommand(
            "SELECT tc.table_name, k.column_name FROM information_schema.table_constraints tc " +
            "JOIN information_schema.key_column_usage k ON k.constraint_name = tc.constraint_name AND k.table_schema = tc.table_schema " +
            "WHERE tc.table_schema = 'public' AND tc.constraint_type = 'PRIMARY KEY'"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                (_keys.TryGetValue(r.GetString(0), out var keys) ? keys : _keys[r.GetString(0)] = new()).Add(r.GetString(1));
        await using (var cmd = _db.CreateCommand(
            "SELECT p.proname FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = 'public'"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) _functions.Add(r.GetString(0));
        _columns.Remove("auth_users");
    }

    public async Task<string?> CreateUserAsync(string email, string passwordHash) =>
        (string?)await Scalar("INSERT INTO auth_users (email, password_hash) VALUES (@e, @h) ON CONFLICT (email) DO NOTHING RETURNING id",
            new NpgsqlParameter("e", email), new NpgsqlParameter("h", passwordHash));

    public async Task<(string Id, string Hash)?> FindUserAsync(string email)
    {
        await using var cmd = _db.CreateCommand("SELECT id, password_hash FROM auth_users WHERE email = @e");
        cmd.Parameters.AddWithValue("e", email);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? (r.GetString(0), r.GetString(1)) : null;
    }

    public async Task<long> StorageBytesAsync(string userId) =>
        (long)(await Scalar("SELECT get_user_storage_bytes(@u)", new NpgsqlParameter("u", userId)))!;

    /// <summary>Calls a schema function with the body's arguments by name; a p_user_id is always the caller's.</summary>
    public async Task<string> CallAsync(string fn, JsonObject args, string userId)
    {
        if (!_functions.Contains(fn)) throw new ApiError(404, $"function {fn} not found");
        if (fn.StartsWith("get_admin_") && await Scalar("SELECT is_admin FROM profiles WHERE id = @u", new NpgsqlParameter("u", userId)) is not true)
            throw new ApiError(403, "admin only");
        if (args.ContainsKey("p_user_id")) args["p_user_id"] = userId;
        var ps = new List<NpgsqlParameter>();
        var named = args.Select(a =>
        {
            if (!a.Key.All(c => c == '_' || char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c))) throw new ApiError(400, "bad argument name");
            ps.Add(new NpgsqlParameter("a" + ps.Count, a.Value?.ToString() ?? (object)DBNull.Value));
            return $"\"{a.Key}\" => @a{ps.Count - 1}";
        }).ToList();
        return (string)(await Scalar($"SELECT to_json(\"{fn}\"({string.Join(", ", named)}))::text", ps.ToArray()))!;
    }

    public async Task<string> SelectAsync(string table, IQueryCollection query, string? userId)
    {
        var cols = Columns(table);
        // Invite codes are checked before an account exists; every other table needs a sign-in.
        if (table != "invite_codes" && userId == null) throw new ApiError(401, "not signed in");
        var ps = new List<NpgsqlParameter>();
        // Only plain column names are accepted. PostgREST's renaming (alias:col), casts
        // (col::text) and embedded tables (table(cols)) fail here as unknown columns with a 400.
        var select = query["select"].ToString() is { Length: > 0 } s && s != "*"
            ? string.Join(", ", s.Split(',').Select(c => Quote(cols, c.Trim())))
            : "*";
        var sql = new StringBuilder($"SELECT {select} FROM \"{table}\" t WHERE {Where(table, query, userId, ps)}");
        if (query["order"].ToString() is { Length: > 0 } order)
            sql.Append(" ORDER BY ").Append(string.Join(", ", order.Split(',').Select(o =>
            {
                var parts = o.Split('.');
                // Only the second dotted part is read: "desc" sorts descending and anything else
                // sorts ascending. So PostgREST's nullsfirst and nullslast are dropped, and
                // col.nullsfirst sorts ascending.
                return Quote(cols, parts[0]) + (parts.Length > 1 && parts[1] == "desc" ? " DESC" : " ASC");
            })));
        // Paging is read only from limit and offset. A Range header, which PostgREST also honours,
        // is ignored.
        if (int.TryParse(query["limit"], out var limit)) sql.Append(" LIMIT ").Append(limit);
        if (int.TryParse(query["offset"], out var offset)) sql.Append(" OFFSET ").Append(offset);
        return (string)(await Scalar($"SELECT coalesce(json_agg(x), '[]'::json)::text FROM ({sql}) x", ps.ToArray()))!;
    }

    /// <summary>Inserts the body's rows (object or array); an upsert merges on the primary key, or skips rows already there when ignore is set.</summary>
    public async Task<string> InsertAsync(string table, JsonNode? body, bool upsert, string userId, bool ignore = false)
    {
        var cols = Columns(table);
        if (table == "invite_codes") throw new ApiError(403, "read only");
        var rows = body as JsonArray ?? new JsonArray(body?.DeepClone());
        var owner = Owner(table);
        foreach (var row in rows.OfType<JsonObject>())
        {
            Protect(table, row);
            if (owner != null) row[owner] = userId;
        }
        var names = rows.OfType<JsonObject>().SelectMany(r => r.Select(p => p.Key)).Distinct().ToList();
        var list = string.Join(", ", names.Select(n => Quote(cols, n)));
        var ps = new List<NpgsqlParameter> { new("body", NpgsqlTypes.NpgsqlDbType.Json) { Value = rows.ToJsonString() } };
        var sql = $"INSERT INTO \"{table}\" AS t ({list}) SELECT {list} FROM json_populate_recordset(NULL::\"{table}\", @body) t WHERE {Scope(table, userId, ps)}";
        if (upsert || ignore)
        {
            // Conflicts are always resolved on the primary key. PostgREST's on_conflict query
            // parameter, which can name other unique columns, is not read.
            var keys = _keys[table];
            var rest = names.Where(n => !keys.Contains(n)).Select(n => $"\"{n}\" = EXCLUDED.\"{n}\"").ToList();
            sql += $" ON CONFLICT ({string.Join(", ", keys.Select(k => $"\"{k}\""))}) " +
                   (rest.Count == 0 || ignore ? "DO NOTHING" : $"DO UPDATE SET {string.Join(", ", rest)} WHERE {Scope(table, userId, ps)}");
        }
        var result = await Write($"WITH w AS ({sql} RETURNING t.*, (t.xmax = 0) AS inserted__) " +
            "SELECT json_build_object('new', coalesce(json_agg(w), '[]'::json), 'old', '[]'::json)::text FROM w", ps);
        foreach (var row in result.New)
        {
            var inserted = (bool?)row["inserted__"] ?? true;
            row.Remove("inserted__");
            Changed?.Invoke(table, inserted ? "INSERT" : "UPDATE", OwnerOf(table, row), row, null);
        }
        return new JsonArray(result.New.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString();
    }

    public async Task<string> UpdateAsync(string table, IQueryCollection query, JsonObject body, string userId)
    {
        var cols = Columns(table);
        if (table == "invite_codes") throw new ApiError(403, "read only");
        Protect(table, body);
        if (Owner(table) is { } owner) body.Remove(owner);
        var ps = new List<NpgsqlParameter> { new("body", NpgsqlTypes.NpgsqlDbType.Json) { Value = body.ToJsonString() } };
        var set = string.Join(", ", body.Select(p => $"{Quote(cols, p.Key)} = r.\"{p.Key}\""));
        if (set.Length == 0) throw new ApiError(400, "nothing to update");
        var where = Where(table, query, userId, ps);
        var result = await Write(
            $"WITH old AS (SELECT * FROM \"{table}\" t WHERE {where}), " +
            $"w AS (UPDATE \"{table}\" t SET {set} FROM json_populate_record(NULL::\"{table}\", @body) r WHERE {where} RETURNING t.*) " +
            "SELECT json_build_object('new', (SELECT coalesce(json_agg(w), '[]'::json) FROM w), " +
            "'old', (SELECT coalesce(json_agg(old), '[]'::json) FROM old))::text", ps);
        var keys = _keys[table];
        foreach (var row in result.New)
        {
            var old = result.Old.FirstOrDefault(o => keys.All(k => o[k]?.ToString() == row[k]?.ToString()));
            Changed?.Invoke(table, "UPDATE", OwnerOf(table, row), row, old);
        }
        return new JsonArray(result.New.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString();
    }

    public async Task<string> DeleteAsync(string table, IQueryCollection query, string userId)
    {
        Columns(table);
        if (table == "invite_codes") throw new ApiError(403, "read only");
        var ps = new List<NpgsqlParameter>();
        var result = await Write($"WITH w AS (DELETE FROM \"{table}\" t WHERE {Where(table, query, userId, ps)} RETURNING t.*) " +
            "SELECT json_build_object('new', '[]'::json, 'old', coalesce(json_agg(w), '[]'::json))::text FROM w", ps);
        foreach (var row in result.Old)
            Changed?.Invoke(table, "DELETE", OwnerOf(table, row), null, row);
        return new JsonArray(result.Old.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString();
    }

    private Dictionary<string, string> Columns(string table) =>
        _columns.TryGetValue(table, out var cols) ? cols : throw new ApiError(404, $"table {table} not found");

    private static string Quote(Dictionary<string, string> cols, string name) =>
        cols.ContainsKey(name) ? $"\"{name}\"" : throw new ApiError(400, $"column {name} not found");

    private string? Owner(string table) =>
        table == "profiles" ? "id" : _columns[table].ContainsKey("user_id") ? "user_id" : null;

    private string? OwnerOf(string table, JsonObject row) =>
        Owner(table) is { } owner ? row[owner]?.ToString() : null;

    /// <summary>The profile flags are set by the backend's operators, never by the app.</summary>
    private static void Protect(string table, JsonObject row)
    {
        if (table != "profiles") return;
        foreach (var flag in new[] { "is_admin", "is_tester", "tester_key" }) row.Remove(flag);
    }

    /// <summary>The condition that limits rows (alias t) to the signed-in user's own.</summary>
    private string Scope(string table, string? userId, List<NpgsqlParameter> ps)
    {
        if (table == "invite_codes") return "TRUE";
        if (ps.All(p => p.ParameterName != "uid")) ps.Add(new NpgsqlParameter("uid", userId));
        return Owner(table) is { } owner
            ? $"t.\"{owner}\" = @uid"
            : table == "notepad_contents"
                ? "t.room_id IN (SELECT id FROM thread_rooms WHERE user_id = @uid)"
                : "FALSE";
    }

    private string Where(string table, IQueryCollection query, string? userId, List<NpgsqlParameter> ps)
    {
        var cols = _columns[table];
        var conds = new List<string> { Scope(table, userId, ps) };
        foreach (var (key, values) in query)
        {
            // Only these four keys are skipped. PostgREST's or=(...) and and=(...) groups are
            // looked up as columns and fail with a 400 unless a column has that name.
            if (key is "select" or "order" or "limit" or "offset") continue;
            var col = Quote(cols, key);
            foreach (var raw in values)
            {
                var expr = raw ?? "";
                var not = expr.StartsWith("not.");
                if (not) expr = expr[4..];
                var dot = expr.IndexOf('.');
                if (dot < 0) throw new ApiError(400, $"bad filter {key}={raw}");
                var (op, value) = (expr[..dot], expr[(dot + 1)..]);
                var p = "p" + ps.Count;
                // Only is, in, eq, neq, gt, gte, lt and lte are understood. PostgREST's other
                // operators, such as like, ilike, cs and fts, give a 400 bad operator here.
                var cond = op switch
                {
                    "is" => value switch
                    {
                        "null" => $"t.{col} IS NULL",
                        "true" => $"t.{col} IS TRUE",
                        "false" => $"t.{col} IS FALSE",
                        _ => throw new ApiError(400, $"bad is value {value}"),
                    },
                    "in" => $"t.{col} = ANY(CAST(@{p} AS {cols[key]}[]))",
                    "eq" or "neq" or "gt" or "gte" or "lt" or "lte" =>
                        $"t.{col} {Sql(op)} CAST(@{p} AS {cols[key]})",
                    _ => throw new ApiError(400, $"bad operator {op}"),
                };
                if (op == "in") ps.Add(new NpgsqlParameter(p, List(value)));
                else if (op != "is") ps.Add(new NpgsqlParameter(p, value));
                conds.Add(not ? $"NOT ({cond})" : cond);
            }
        }
        return string.Join(" AND ", conds);
    }

    private static string Sql(string op) => op switch
    {
        "eq" => "=", "neq" => "<>", "gt" => ">", "gte" => ">=", "lt" => "<", _ => "<=",
    };

    /// <summary>Reads "(a,b)" or "(\"a\",\"b,c\")" into its items.</summary>
    private static string[] List(string value)
    {
        var inner = value.Trim().TrimStart('(').TrimEnd(')');
        var items = new List<string>();
        var item = new StringBuilder();
        bool quoted = false, any = false;
        for (int i = 0; i < inner.Length; i++)
        {
            var c = inner[i];
            if (c == '\\' && quoted && i + 1 < inner.Length) item.Append(inner[++i]);
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { items.Add(item.ToString()); item.Clear(); }
            else item.Append(c);
            any = true;
        }
        if (any) items.Add(item.ToString());
        return items.ToArray();
    }

    private async Task<object?> Scalar(string sql, params NpgsqlParameter[] ps)
    {
        await using var cmd = _db.CreateCommand(sql);
        cmd.Parameters.AddRange(ps);
        try { return await cmd.ExecuteScalarAsync(); }
        catch (PostgresException e) { throw new ApiError(e.SqlState.StartsWith("23") ? 409 : 400, e.MessageText); }
    }

    private async Task<(List<JsonObject> New, List<JsonObject> Old)> Write(string sql, List<NpgsqlParameter> ps)
    {
        var json = JsonNode.Parse((string)(await Scalar(sql, ps.ToArray()))!)!;
        return (json["new"]!.AsArray().OfType<JsonObject>().ToList(), json["old"]!.AsArray().OfType<JsonObject>().ToList());
    }
}
