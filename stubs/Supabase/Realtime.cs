/*
 * Replacement for the outside Supabase client library: the Realtime change feed. One WebSocket to
 * the backend's /realtime/v1/websocket carries JSON messages: a channel subscribes with its table
 * and filter, and the server pushes each insert, update and delete (new and old row) to it, where
 * the registered handlers run. A lost socket reconnects every few seconds.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;

namespace Supabase.Realtime
{
    public static class Constants
    {
        public enum SocketState { Open, Close, Error }
    }

    /// <summary>The socket under the client: sends JSON messages and reads them back.</summary>
    public class RealtimeSocket(ClientWebSocket ws)
    {
        private readonly SemaphoreSlim _sendGate = new(1, 1);

        public async Task SendAsync(JObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await _sendGate.WaitAsync();
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendGate.Release(); }
        }

        public async Task<JObject?> ReceiveAsync()
        {
            var buffer = new byte[8192];
            using var ms = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }

    public class RealtimeClient : IRealtimeClient<RealtimeSocket, RealtimeChannel>
    {
        private readonly Uri _uri;
        private readonly Func<string?> _token;
        private readonly List<IRealtimeClient<RealtimeSocket, RealtimeChannel>.SocketStateChangedHandler> _stateHandlers = new();
        private readonly Dictionary<string, RealtimeChannel> _channels = new();
        private RealtimeSocket? _socket;
        private bool _connecting;

        public RealtimeClient(string url, string key, Func<string?> token)
        {
            var ws = url.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" + url[5..] : "ws" + url[4..];
            _uri = new Uri($"{ws}/realtime/v1/websocket?apikey={Uri.EscapeDataString(key)}");
            _token = token;
        }

        public void AddStateChangedHandler(IRealtimeClient<RealtimeSocket, RealtimeChannel>.SocketStateChangedHandler handler) =>
            _stateHandlers.Add(handler);

        public RealtimeChannel Channel(string name)
        {
            lock (_channels)
            {
                var channel = new RealtimeChannel(this, name);
                _channels[name] = channel;
                return channel;
            }
        }

        /// <summary>Opens the socket; a failure reports Error and keeps retrying in the background.</summary>
        public async Task ConnectAsync()
        {
            if (_connecting) return;
            _connecting = true;
            try
            {
                var ws = new ClientWebSocket();
                await ws.ConnectAsync(_uri, CancellationToken.None);
                _socket = new RealtimeSocket(ws);
                _ = ReadLoopAsync(_socket);
                Notify(Constants.SocketState.Open);
            }
            catch
            {
                Notify(Constants.SocketState.Error);
                _ = ReconnectLaterAsync();
            }
            finally { _connecting = false; }
        }

        private async Task ReconnectLaterAsync()
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            await ConnectAsync();
        }

        /// <summary>
        /// This stub never sends a heartbeat, whereas the library's Phoenix socket sends one on a
        /// timer to keep the connection alive.
        /// </summary>
        private async Task ReadLoopAsync(RealtimeSocket socket)
        {
            try
            {
                while (await socket.ReceiveAsync() is { } msg)
                {
                    RealtimeChannel? channel;
                    lock (_channels) _channels.TryGetValue((string?)msg["topic"] ?? "", out channel);
                    channel?.Receive(msg);
                }
                Notify(Constants.SocketState.Close);
            }
            catch { Notify(Constants.SocketState.Error); }
            _socket = null;
            _ = ReconnectLaterAsync();
        }

        internal async Task SendAsync(JObject message)
        {
            if (_socket == null) await ConnectAsync();
            var socket = _socket ?? throw new InvalidOperationException("Realtime socket is not connected");
            // This stub puts the current access token on every outgoing message, whereas the
            // library sends it inside the channel join payload.
            message["token"] = _token();
            await socket.SendAsync(message);
        }

        internal void Forget(RealtimeChannel channel)
        {
            lock (_channels)
                if (_channels.TryGetValue(channel.Topic, out var c) && c == channel) _channels.Remove(channel.Topic);
        }

        private void Notify(Constants.SocketState state)
        {
            foreach (var h in _stateHandlers.ToList())
                try { h(this, state); } catch { }
        }
    }

    public class RealtimeChannel : IRealtimeChannel
    {
        private readonly RealtimeClient _client;
        private readonly List<(PostgresChangesOptions.ListenType Type, IRealtimeChannel.PostgresChangesHandler Handler)> _handlers = new();
        private PostgresChangesOptions? _options;
        private TaskCompletionSource? _subscribed;

        public string Topic { get; }

        internal RealtimeChannel(RealtimeClient client, string topic)
        {
            _client = client;
            Topic = topic;
        }

        public void Register(PostgresChangesOptions options) => _options = options;

        public void AddPostgresChangeHandler(PostgresChangesOptions.ListenType listenType, IRealtimeChannel.PostgresChangesHandler handler) =>
            _handlers.Add((listenType, handler));

        public async Task<IRealtimeChannel> Subscribe(int timeoutMs = 10000)
        {
            var options = _options ?? throw new InvalidOperationException("Register the channel's table first");
            _subscribed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The subscribe message, and the subscribed and change replies handled in Receive, are
            // this stub's own JSON shapes. The Supabase Realtime server speaks the Phoenix channel
            // protocol, with a phx_join that carries the postgres_changes settings, so this stub
            // only works with a server that uses these same shapes.
            await _client.SendAsync(new JObject
            {
                ["type"] = "subscribe", ["topic"] = Topic, ["schema"] = options.Schema,
                ["table"] = options.Table, ["filter"] = options.Filter,
            });
            await _subscribed.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            return this;
        }

        public IRealtimeChannel Unsubscribe()
        {
            _client.Forget(this);
            _ = _client.SendAsync(new JObject { ["type"] = "unsubscribe", ["topic"] = Topic })
                .ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return this;
        }

        internal void Receive(JObject msg)
        {
            switch ((string?)msg["type"])
            {
                case "subscribed":
                    _subscribed?.TrySetResult();
                    break;
                case "change":
                    var change = new PostgresChangesResponse(msg);
                    var type = change.Event switch
                    {
                        "INSERT" => PostgresChangesOptions.ListenType.Inserts,
                        "UPDATE" => PostgresChangesOptions.ListenType.Updates,
                        _ => PostgresChangesOptions.ListenType.Deletes,
                    };
                    foreach (var (listen, handler) in _handlers.ToList())
                        if (listen == type || listen == PostgresChangesOptions.ListenType.All)
                            handler(this, change);
                    break;
            }
        }
    }
}

namespace Supabase.Realtime.PostgresChanges
{
    public class PostgresChangesOptions(string schema, string table, PostgresChangesOptions.ListenType eventType, string? filter = null)
    {
        public enum ListenType { All, Inserts, Updates, Deletes }

        public string Schema { get; } = schema;
        public string Table { get; } = table;
        public ListenType Event { get; } = eventType;
        public string? Filter { get; } = filter;
    }

    /// <summary>One pushed change: the event name and the new and old rows.</summary>
    public class PostgresChangesResponse(JObject message)
    {
        public string Event => (string?)message["event"] ?? "";

        /// <summary>The new row; for a delete, which has none, the old row.</summary>
        public T? Model<T>() where T : BaseModel, new() =>
            Read<T>(message["record"] is JObject { HasValues: true } r ? r : message["old_record"]);

        public T? OldModel<T>() where T : BaseModel, new() => Read<T>(message["old_record"]);

        private static T? Read<T>(JToken? row) where T : BaseModel, new() =>
            row is JObject o && o.HasValues
                ? o.ToObject<T>(JsonSerializer.Create(ColumnContractResolver.Settings()))
                : null;
    }
}

namespace Supabase.Realtime.Interfaces
{
    public interface IRealtimeClient<TSocket, TChannel>
    {
        delegate void SocketStateChangedHandler(IRealtimeClient<TSocket, TChannel> sender, Constants.SocketState state);
    }

    public interface IRealtimeChannel
    {
        delegate void PostgresChangesHandler(IRealtimeChannel sender, PostgresChangesResponse change);

        void Register(PostgresChangesOptions options);
        void AddPostgresChangeHandler(PostgresChangesOptions.ListenType listenType, PostgresChangesHandler handler);
        Task<IRealtimeChannel> Subscribe(int timeoutMs = 10000);
        IRealtimeChannel Unsubscribe();
    }
}
