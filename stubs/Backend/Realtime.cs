/*
 * Stand-in for the hosted backend's realtime change feed. A client's WebSocket sends
 * {"type":"subscribe","topic","table","filter","token"} (and "unsubscribe"); after every insert,
 * update and delete the stand-in pushes {"type":"change","topic","event","record","old_record"}
 * to the subscriptions of the row's owner whose table and "col=eq.value" filter match the row.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend;

public class Realtime(Auth auth)
{
    private record Sub(Connection Conn, string Topic, string Table, string? Filter, string UserId);

    private class Connection(WebSocket ws)
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        public WebSocket Ws { get; } = ws;

        public async Task SendAsync(JsonObject message)
        {
            await _gate.WaitAsync();
            try { await Ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { _gate.Release(); }
        }
    }

    private readonly ConcurrentDictionary<(Connection, string), Sub> _subs = new();

    public async Task ServeAsync(WebSocket ws)
    {
        var conn = new Connection(ws);
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var msg = JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray())) as JsonObject;
                ms.SetLength(0);
                var topic = (string?)msg?["topic"] ?? "";
                switch ((string?)msg?["type"])
                {
                    case "subscribe" when auth.UserOfToken((string?)msg!["token"]) is { } user:
                        _subs[(conn, topic)] = new Sub(conn, topic, (string?)msg["table"] ?? "", (string?)msg["filter"], user.Id);
                        await conn.SendAsync(new JsonObject { ["type"] = "subscribed", ["topic"] = topic });
                        break;
                    case "subscribe":
                        await conn.SendAsync(new JsonObject { ["type"] = "error", ["topic"] = topic, ["message"] = "not signed in" });
                        break;
                    case "unsubscribe":
                        _subs.TryRemove((conn, topic), out _);
                        break;
                }
            }
        }
        catch (WebSocketException) { }
        finally
        {
            foreach (var key in _subs.Keys.Where(k => k.Item1 == conn).ToList())
                _subs.TryRemove(key, out _);
        }
    }

    /// <summary>Sends one change to the matching subscriptions; a dead socket is skipped.</summary>
    public void Publish(string table, string ev, string? owner, JsonObject? record, JsonObject? old)
    {
        var row = record ?? old;
        foreach (var sub in _subs.Values)
        {
            if (sub.Table != table || sub.UserId != owner || !Matches(sub.Filter, row)) continue;
            _ = sub.Conn.SendAsync(new JsonObject
            {
                ["type"] = "change", ["topic"] = sub.Topic, ["event"] = ev,
                ["record"] = record?.DeepClone() ?? new JsonObject(), ["old_record"] = old?.DeepClone() ?? new JsonObject(),
            });
        }
    }

    private static bool Matches(string? filter, JsonObject? row)
    {
        if (string.IsNullOrEmpty(filter)) return true;
        var eq = filter.IndexOf("=eq.", StringComparison.Ordinal);
        return eq > 0 && row?[filter[..eq]]?.ToString() == filter[(eq + 4)..];
    }
}
